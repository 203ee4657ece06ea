using Newtonsoft.Json;

namespace Common.PayloadTypes.MetricPreferences
{
    /// <summary>
    /// The payload of Get-AppMetricCollectionSetting and Set-AppMetricCollectionSettings: {"app": {...}}.
    /// </summary>
    public class AppIdentifier
    {
        [JsonProperty("app")]
        public App App { get; set; }
    }
}
