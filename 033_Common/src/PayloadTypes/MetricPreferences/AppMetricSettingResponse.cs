using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Common.PayloadTypes.MetricPreferences
{
    /// <summary>
    /// The reply payload of Get-AppMetricCollectionSetting.
    /// </summary>
    public class AppMetricSettingResponse : Serialization<AppMetricSettingResponse>
    {
        [JsonProperty("app")]
        public App App { get; set; }
    }
}
