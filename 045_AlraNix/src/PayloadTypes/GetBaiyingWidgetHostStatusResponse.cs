/*
 * Sealed serializable reply whose IsRunning value is a string, not a bool, so it is written to
 * JSON as text.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace AlraNix.PayloadTypes
{
    public sealed class GetBaiyingWidgetHostStatusResponse : Serialization<GetBaiyingWidgetHostStatusResponse>
    {
        [JsonProperty("IsRunning")]
        public string IsRunning { get; set; }
    }
}
