using System.Collections.Generic;
using Newtonsoft.Json;

namespace MultimediaAddin.PayloadTypes
{
    /// <summary>
    /// One group of settings of a settings request or response: {"Setting":[{"key":..,"value":..}]}.
    /// </summary>
    public class SettingList
    {
        [JsonProperty("Setting")]
        public List<Setting> Setting { get; set; } = new List<Setting>();
    }

    public class Setting
    {
        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }
}
