/*
 * JSON shapes for UDC calls: UdcRequest is parsed from the incoming payload, and UdcResponse is
 * serialized into the payload of a successful reply.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarneVel.CoreAddin.ContractHandlers.UdcContract.Entity
{
    [JsonObject]
    public class UdcRequest : Serialization<UdcRequest>
    {
        [JsonProperty("targetId")]
        public string TargetId { get; set; }

        [JsonProperty("targetName")]
        public string TargetName { get; set; }

        [JsonProperty("command")]
        public string Command { get; set; }

        /// <summary>
        /// If "data" is absent, this holds a JToken wrapping an empty string rather than null.
        /// </summary>
        [JsonProperty("data")]
        public JToken Data { get; set; } = string.Empty;

        /// <summary>
        /// If "timeout" is absent, 60000 is used, and the value is passed unchanged to
        /// UdcClient.MakeRequest.
        /// </summary>
        [JsonProperty("timeout")]
        public int Timeout { get; set; } = 60000;
    }

    [JsonObject]
    public class UdcResponse
    {
        [JsonProperty("messageId")]
        public string MessageId { get; set; }

        [JsonProperty("responseData")]
        public string ResponseData { get; set; }
    }
}
