using Newtonsoft.Json;

namespace Common.PayloadTypes.MetricPreferences
{
    /// <summary>
    /// An app's metric collection setting: "on"/"off" ("On"/"Off" for LDI), and whether changing it needs an
    /// administrator ("true"/"false").
    /// </summary>
    public class App
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("metricCollectionState", NullValueHandling = NullValueHandling.Ignore)]
        public string MetricCollectionState { get; set; }

        [JsonProperty("requireAdmin", NullValueHandling = NullValueHandling.Ignore)]
        public string RequireAdmin { get; set; }
    }
}
