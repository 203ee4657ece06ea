/*
 * Serializable capability reply carrying an availability flag, a support mode, the add-in version
 * and an IsAMO flag. The constructor sets IsAvailable to false and SupportMode to -1, so an
 * unfilled reply carries those values; AddinVersion stays null and IsAMO stays false.
 */
using AlraNix.Util;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace AlraNix.PayloadTypes
{
    public class CapabilityResponse : Serialization<CapabilityResponse>
    {
        [JsonProperty("IsAvailable")]
        public bool IsAvailable { get; set; }
        [JsonProperty("SupportMode")]
        public int SupportMode { get; set; }
        [JsonProperty("AddinVersion")]
        public string AddinVersion { get; set; }
        [JsonProperty("IsAMO")]
        public bool IsAMO { get; set; }

        public CapabilityResponse()
        {
            IsAvailable = false;
            SupportMode = -1;
        }
    }
}
