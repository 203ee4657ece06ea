/*
 * Serializable reply with one boolean, IsAvailable, which stays false when it is never set.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace AlraNix.PayloadTypes
{
    public class GetBaiyingWidgetCapabilityResponse : Serialization<GetBaiyingWidgetCapabilityResponse>
    {
        [JsonProperty("IsAvailable")]
        public bool IsAvailable { get; set; }
    }
}
