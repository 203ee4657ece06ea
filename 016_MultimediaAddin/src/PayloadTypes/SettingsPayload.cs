using System.Collections.Generic;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace MultimediaAddin.PayloadTypes
{
    /// <summary>
    /// A settings request or response of the microphone and app-scenario contracts:
    /// {"SettingList":[{"Setting":[{"key":..,"value":..}]}]}.
    /// </summary>
    public class SettingsPayload : Serialization<SettingsPayload>
    {
        [JsonProperty("SettingList")]
        public List<SettingList> SettingList { get; set; } = new List<SettingList>();
    }
}
