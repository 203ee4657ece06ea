using System.Collections.Generic;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace MultimediaAddin.PayloadTypes
{
    /// <summary>
    /// Capability payload: {"CapabilityList":[{"Capability":[{"key":..,"value":..}]}]}.
    /// </summary>
    public class CapabilityResponse : Serialization<CapabilityResponse>
    {
        [JsonProperty("CapabilityList")]
        public List<CapabilityList> CapabilityList { get; set; } = new List<CapabilityList>();
    }

    public class CapabilityList
    {
        [JsonProperty("Capability")]
        public List<Capability> Capability { get; set; } = new List<Capability>();
    }

    public class Capability
    {
        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }
}
