using System.Collections.Generic;
using Newtonsoft.Json;

namespace VisionProtectionContract
{
    /// <summary>
    /// The eye-care (colour temperature) settings of SystemManagement.VisionProtection as the heartbeat reads them,
    /// with the 5.x settings (ECM switch, colour effects, custom-mode temperature, schedule mode); the same wire
    /// format as SmartInteractAddin's CTemp payloads, whose types lack the 5.x keys.
    /// </summary>
    public sealed class CTempContractConstants
    {
        public static CTempContractConstants Get { get; } = new CTempContractConstants();

        public string ContractName => "SystemManagement.VisionProtection";
        public string CommandNameGetSettings => "Get-CTempSettings";
        public string VarEyeModeState => "EyeModeState";
        public string VarColorTemperature => "ColorTemperature";
        public string VarOsVersion => "OsVersion";
        public string VarECMSwitch => "ECMSwitch";
        public string VarColorEffects => "ColorEffects";
        public string VarCustomModeCT => "CustomModeCT";
        public string VarScheduleMode => "ScheduleMode";
    }

    public class Setting
    {
        public string key { get; set; }
        public string value { get; set; }
    }

    public class SettingList
    {
        [JsonProperty("settings")]
        public List<Setting> Items { get; set; }
    }

    public class CTempSettingsRequest
    {
        [JsonProperty("ctempSettings")]
        public SettingList List { get; set; }
    }

    public class CTempSettingsResponse
    {
        [JsonProperty("ctempSettings")]
        public SettingList List { get; set; }
    }
}
