using System.Collections.Generic;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace MultimediaAddin.PayloadTypes.Dolby
{
    /// <summary>
    /// Settings payloads of the contract: {"SettingList":[{"Setting":[{"key":..,"value":..}]}]}.
    /// </summary>
    public class DolbySettingsRequest : Serialization<DolbySettingsRequest>
    {
        [JsonProperty("SettingList")]
        public List<SettingList> SettingList { get; set; } = new List<SettingList>();
    }

    public class DolbySettingsResponse : Serialization<DolbySettingsResponse>
    {
        [JsonProperty("SettingList")]
        public List<SettingList> SettingList { get; set; } = new List<SettingList>();
    }
}
