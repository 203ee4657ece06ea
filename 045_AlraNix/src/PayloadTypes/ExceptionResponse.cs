/*
 * Sealed serializable payload carrying only message text, under the JSON name "Message".
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace AlraNix.PayloadTypes
{
    public sealed class ExceptionResponse : Serialization<ExceptionResponse>
    {
        [JsonProperty("Message")]
        public string Message { get; set; }
    }
}
