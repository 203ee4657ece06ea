using System.Collections.Generic;
using Newtonsoft.Json;

namespace DeviceSettingsHeartbeatAddin.Model.SEMetrics
{
    /// <summary>
    /// Reply of SystemManagement.SEMetrics (Get-SEHeartBeatMetrics, Get-SmartFeatureMetrics, Get-BatteryBigDataMetrics):
    /// settings tagged with the metrics scope (Source) they belong to.
    /// </summary>
    public class SEMetricsResponse
    {
        [JsonProperty("settingList")]
        public List<Setting> SettingList { get; set; }
    }

    public class Setting
    {
        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }

        [JsonProperty("source")]
        public string Source { get; set; }
    }
}
