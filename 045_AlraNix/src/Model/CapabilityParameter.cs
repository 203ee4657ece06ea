/*
 * Serializable request payload holding one string, mapped to the JSON property "Entry".
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace AlraNix.Model
{
    public class CapabilityParameter : Serialization<CapabilityParameter>
    {
        [JsonProperty("Entry")]
        public string Entry { get; set; }
    }
}
