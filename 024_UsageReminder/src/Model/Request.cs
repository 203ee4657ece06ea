using Newtonsoft.Json;

namespace UsageReminder.Model
{
    /// <summary>
    /// JSON request envelope. Contract and Command route it, and Payload holds nested, serialised
    /// JSON.
    /// </summary>
    [JsonObject("request")]
    public class Request : Serialization<Request>
    {


        /// <summary>
        /// Identify where the request should go.
        /// </summary>
        [JsonProperty("contract")]
        public string Contract { get; set; }

        /// <summary>
        /// Identifies the Command to be Executed.
        /// </summary>
        [JsonProperty("command")]
        public string Command { get; set; }

        /// <summary>
        /// Payload data, it is expected to be a serialized Object on Json.
        /// </summary>
        [JsonProperty("payload")]
        public string Payload { get; set; }


    }
}
