using System.Collections.Generic;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace MultimediaAddin.PayloadTypes.CleanSound
{
    /// <summary>
    /// Settings payloads of the contract: {"SettingList":[{"Setting":[{"key":..,"value":..}]}]}.
    /// </summary>
    public class CleanSoundSettingsRequest : Serialization<CleanSoundSettingsRequest>
    {
        [JsonProperty("SettingList")]
        public List<SettingList> SettingList { get; set; } = new List<SettingList>();
    }

    public class CleanSoundSettingsResponse : Serialization<CleanSoundSettingsResponse>
    {
        [JsonProperty("SettingList")]
        public List<SettingList> SettingList { get; set; } = new List<SettingList>();
    }
}
