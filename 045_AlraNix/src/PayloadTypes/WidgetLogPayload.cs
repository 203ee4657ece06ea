/*
 * Serializable log entry that pairs message text with a type string, both under JSON names equal
 * to their property names.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace AlraNix.PayloadTypes
{
    public class WidgetLogPayload : Serialization<WidgetLogPayload>
    {
        [JsonProperty("Message")]
        public string Message { get; set; }
        [JsonProperty("Type")]
        public string Type { get; set; }
    }
}
