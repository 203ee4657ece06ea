using System.Collections.Generic;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

// The replies of the addins in the build as the heartbeat names and reads them; the wire names are those of the
// addins' own payload types (016 Multimedia, 022 keyboard, 010 KBD manager, 053 SmartSense, 015 SmartInteract,
// 005 IdeaKBDManager).

namespace Evritra.Multimedia.PayloadTypes
{
    public class Setting
    {
        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }

    public class SettingList
    {
        [JsonProperty("Setting")]
        public List<Setting> Setting { get; set; } = new List<Setting>();
    }

    public class Capability
    {
        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }

    public class CapabilityList
    {
        [JsonProperty("Capability")]
        public List<Capability> Capability { get; set; } = new List<Capability>();
    }

    /// <summary>Reply of SystemManagement.AudioProfile Get-Capability.</summary>
    public class CapabilityResponse
    {
        [JsonProperty("CapabilityList")]
        public List<CapabilityList> CapabilityList { get; set; } = new List<CapabilityList>();
    }
}

namespace Evritra.Multimedia.PayloadTypes.Dolby
{
    public class AudioProfileStateRequest
    {
        [JsonProperty("SettingList")]
        public List<SettingList> SettingList { get; set; } = new List<SettingList>();
    }

    public class AudioProfileStateResponse
    {
        [JsonProperty("SettingList")]
        public List<SettingList> SettingList { get; set; } = new List<SettingList>();
    }
}

namespace Evritra.Multimedia.PayloadTypes.Microphone
{
    public class MicrophoneSettingsResponse
    {
        [JsonProperty("SettingList")]
        public List<SettingList> SettingList { get; set; } = new List<SettingList>();
    }
}

namespace Evritra.Modern.Contracts.Keyboard
{
    public sealed class KeyboardContractConstants
    {
        public static KeyboardContractConstants Get { get; } = new KeyboardContractConstants();

        public string ContractName => "SystemManagement.Keyboard";
        public string CommandNameGetBacklight => "Get-Backlight";
        public string CommandNameGetPrimeKey => "Get-PrimeKey";
        public string CommandNameGetFnLockStatus => "Get-FnLockStatus";
        public string ValueKeyboardBacklightStatus => "KeyboardBacklightStatus";
        public string ValueKeyboardBacklightLevel => "KeyboardBacklightLevel";
        public string ValuePrimeKey => "PrimeKey";
        public string ValueFnLockStatus => "FnLock";
    }

    public enum BacklightMaxLevelType
    {
        NoCapability = 0,
        OneLevel = 1,
        TwoLevels = 2,
        TwoLevelsRedWhite = 3,
        TwoLevelsAuto = 4
    }

    public enum BacklightLevelType
    {
        Off,
        Level_1,
        Level_2,
        Auto,
        DisabledOff
    }

    public class Setting
    {
        public string key { get; set; }
        public string value { get; set; }

        /// <summary>0 for success; the keyboard addin sends the codes of its ErrorCodeType (Success 0 to Unknown 3).</summary>
        public int? errorCode { get; set; }
    }

    public class SettingList
    {
        [JsonProperty("setting")]
        public List<Setting> Items { get; set; } = new List<Setting>();
    }

    public class KeyboardSettingsResponse
    {
        [JsonProperty("settingList")]
        public SettingList List { get; set; }
    }
}

namespace HeartbeatMetrics.Model.ThinkKBDManager
{
    public sealed class KBDManagerContractConstants
    {
        public static KBDManagerContractConstants Get { get; } = new KBDManagerContractConstants();

        public string ContractName => "KBDManagerHandler";
        public string CommandNameGetCapabilities => "GetKBDCapability";
        public string CommandNameGetKBDManagerSettings => "GetKBDManagerSettings";
        public string PrimaryFunction => "PrimaryFunction";
        public string FnStickKey => "FnStickKey";
        public string FnLock => "FnLock";
        public string FnCtrlSwap => "FnCtrlSwap";
        public string UserDefinedKey => "UserDefinedKey";
        public string UserDefinedKeyType => "UserDefinedKeyType";
        public string UserDefinedKeyActionType => "UserDefinedKeyActionType";
        public string Select => "Select";
    }

    public enum UserDefinedKeyTypeEnum
    {
        USER_DEFINED_KEY = 0,
        USER_DEFINED_KEY_CTRL = 1,
        USER_DEFINED_KEY_ALT = 2,
        USER_DEFINED_KEY_SHIFT = 3,
    }

    public enum UserDefinedKeyOptionEnum
    {
        NONE = -1,
        LAUNCH_APPLICATION_FILE = 0,
        OPEN_WEB,
        SEND_KEY_SEQUENCE,
        INPUT_TEXT,
        FLIP_DISPLAY,
    }

    public class Capability
    {
        public string key { get; set; }
        public string value { get; set; }
    }

    public class CapabilityList
    {
        public List<Capability> Items { get; set; } = new List<Capability>();
    }

    public class CapabilityResponse
    {
        public CapabilityList List { get; set; }
    }

    public class Setting
    {
        public string key { get; set; }
        public string value { get; set; }
    }

    public class SettingList
    {
        public List<Setting> Items { get; set; } = new List<Setting>();
    }

    public class UDKType
    {
        public List<SettingList> UDKSettingsList { get; set; } = new List<SettingList>();
    }

    public class UDKTypeList
    {
        public List<UDKType> Items { get; set; } = new List<UDKType>();
    }

    /// <summary>Reply of GetKBDManagerSettings.</summary>
    public class SettingsResponse
    {
        public SettingList List { get; set; }
        public UDKTypeList UDKTypeList { get; set; }
    }
}

namespace Evritra.Modern.Contracts.SmartSense
{
    public sealed class SmartSenseContractConstants
    {
        public static SmartSenseContractConstants Get { get; } = new SmartSenseContractConstants();

        public string ContractName => "SystemManagement.SmartSense";
        public string CommnadGetCapabilityes => "Get-Capability";
        public string CommandNameGetSmartSenseSetting => "Get-SmartSenseSetting";
        public string szWalkingMode => "WalkingMode";
        public string szBrowsingMode => "BrowsingMode";
        public string szBrowsingModeTime => "BrowsingModeTime";
    }

    public class Capability
    {
        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }

    public class CapabilityResponse
    {
        [JsonProperty("CapabilityList")]
        public List<Capability> CapabilityList { get; set; } = new List<Capability>();
    }

    public class Setting
    {
        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }

    public class SmartSenseSettingsResponse
    {
        [JsonProperty("SettingList")]
        public List<Setting> SettingList { get; set; } = new List<Setting>();
    }
}

namespace DeviceSettingsHeartbeatAddin.Model
{
    /// <summary>Reply of Utilities.DeviceFilter calc.</summary>
    public class DevFilterResponse : Serialization<DevFilterResponse>
    {
        [JsonProperty("result")]
        public object Result { get; set; }
    }
}

namespace DeviceSettingsHeartbeatAddin.Model.BatteryMgmt
{
    /// <summary>The Get-CapabilityMetrics replies (AudioProfile, BatteryMgmt, VisionProtection, PrivacyProtection, ZeroTouch) and the capability event.</summary>
    public class MetricsCapabilityList
    {
        [JsonProperty("CapabilityList")]
        public List<HeartbeatMetrics.Model.Power.Capability> CapabilityList { get; set; } = new List<HeartbeatMetrics.Model.Power.Capability>();
    }
}

namespace DeviceSettingsHeartbeatAddin.Model.PrivacyProtection
{
    public class Setting
    {
        [JsonProperty("Key")]
        public string Key { get; set; }

        [JsonProperty("Value")]
        public int Value { get; set; }
    }

    /// <summary>Reply of SystemManagement.PrivacyProtection Get-AllSettings.</summary>
    public class PrivacyProtectionResponse
    {
        [JsonProperty("settingList")]
        public List<Setting> SettingList { get; set; } = new List<Setting>();
    }
}

namespace DeviceSettingsHeartbeatAddin.Model.ZeroTouch
{
    /// <summary>A request of the human presence detection client.</summary>
    public class InternalRequest : Serialization<InternalRequest>
    {
        [JsonProperty("Command")]
        public string Command;

        [JsonProperty("Payload")]
        public string Payload;
    }

    public class InternalResponse
    {
        [JsonProperty("Payload")]
        public string Payload;
    }
}

namespace DeviceSettingsHeartbeatAddin.Model.PrecisionTouchPad
{
    /// <summary>Reply of SystemManagement.PrecisionTouchPad Get-PrecisionTouchPad.</summary>
    public class TouchPadResponse
    {
        [JsonProperty("support")]
        public bool Support { get; set; }

        [JsonProperty("status")]
        public int Status { get; set; }
    }
}

namespace HeartbeatMetrics.Model.SmartGesture
{
    public class Setting
    {
        [JsonProperty("Key")]
        public string Key { get; set; }

        [JsonProperty("Value")]
        public int Value { get; set; }
    }

    /// <summary>Reply of SystemManagement.SmartGesture Get-AllSettings.</summary>
    public class SGSettingsResponse
    {
        [JsonProperty("settingList")]
        public List<Setting> SettingList { get; set; } = new List<Setting>();
    }
}

namespace HeartbeatMetrics.Model.IdeaKBDManager
{
    public class UserDefinedKeySetting
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class UserDefinedKeySettings
    {
        public List<UserDefinedKeySetting> Settings { get; set; } = new List<UserDefinedKeySetting>();
    }

    /// <summary>Reply of SystemUtilities.IdeaKBDManager.UserDefinedKey Get-UserDefinedKey.</summary>
    public class UserDefinedKeyResponse
    {
        public string Support { get; set; }
        public List<UserDefinedKeySettings> SettingList { get; set; } = new List<UserDefinedKeySettings>();
    }
}
