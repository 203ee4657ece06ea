using Newtonsoft.Json;

namespace Evritra.Modern.Contracts.Battery.Common
{
    public class Capability
    {
        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }
}
