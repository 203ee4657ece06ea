using System.Threading;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.Contract
{
    /// <summary>
    /// One RPC request: the contract that owns it, the command, and the command's payload (nested JSON).
    /// </summary>
    public class Request : Serialization<Request>
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("contract")]
        public string Contract { get; set; }

        [JsonProperty("command")]
        public string Command { get; set; }

        /// <summary>
        /// The calling client's name (for example "baiyingwidget"), for handlers that serve each client apart.
        /// </summary>
        [JsonProperty("clientId")]
        public string ClientId { get; set; }

        [JsonProperty("payload")]
        public string Payload { get; set; }

        /// <summary>
        /// Process id of the caller; the receiving side overwrites it with what the transport reports.
        /// </summary>
        [JsonProperty("callerPid")]
        public uint CallerPid { get; set; }

        /// <summary>
        /// Set by the addin host when the caller cancels or goes away; long calls wait on it.
        /// </summary>
        [JsonIgnore]
        public WaitHandle CancelEventHandle { get; set; }
    }
}
