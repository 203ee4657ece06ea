using System.Collections.Generic;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace ThinkKBDAddin.PayloadTypes
{
    /// <summary>
    /// Contract, command and capability key names of the KBD manager: the heartbeat (026) names the contract, its two
    /// commands and the keys it reads; the others are the handlers' own names (README, addin table).
    /// </summary>
    public class KBDManagerContractConstants
    {
        public string ContractName { get; private set; }
        public string AudioCueContractName { get; private set; }
        public string CommandNameGetCapabilities { get; private set; }
        public string KeyboardVersion { get; private set; }
        public string PrimaryFunction { get; private set; }
        public string FnStickKey { get; private set; }
        public string FnLock { get; private set; }
        public string FnCtrlSwap { get; private set; }
        public string FnAsCtrl { get; private set; }
        public string FnR { get; private set; }
        public string KeyboardMap { get; private set; }
        public string UserDefinedKey { get; private set; }
        public string UserDefinedKeyType { get; private set; }
        public string UserDefinedFlipDisplayCapability { get; private set; }
        public string IsCopilotKeyboard { get; private set; }
        public string KbdHiddenKeyBackLight { get; private set; }
        public string KbdHiddenKeyMagnifier { get; private set; }
        public string KbdHiddenKeyPerformanceMode { get; private set; }
        public string KbdHiddenKeyPrivacyFilter { get; private set; }
        public string KbdHiddenKeyUSBC { get; private set; }
        public string CommandNameGetKBDManagerSettings { get; private set; }
        public string Select { get; private set; }
        public string Unselect { get; private set; }
        public string UserDefinedKeyActionType { get; private set; }

        public static KBDManagerContractConstants Get { get; } = new KBDManagerContractConstants
        {
            ContractName = "KBDManagerHandler",
            AudioCueContractName = "AudioCueSettings",
            CommandNameGetCapabilities = "GetKBDCapability",
            KeyboardVersion = "KeyboardVersion",
            PrimaryFunction = "PrimaryFunction",
            FnStickKey = "FnStickKey",
            FnLock = "FnLock",
            FnCtrlSwap = "FnCtrlSwap",
            FnAsCtrl = "FnAsCtrl",
            FnR = "FnR",
            KeyboardMap = "KeyboardMap",
            UserDefinedKey = "UserDefinedKey",
            UserDefinedKeyType = "UserDefinedKeyType",
            UserDefinedFlipDisplayCapability = "UserDefinedFlipDisplayCapability",
            IsCopilotKeyboard = "IsCopilotKeyboard",
            KbdHiddenKeyBackLight = "KbdHiddenKeyBackLight",
            KbdHiddenKeyMagnifier = "KbdHiddenKeyMagnifier",
            KbdHiddenKeyPerformanceMode = "KbdHiddenKeyPerformanceMode",
            KbdHiddenKeyPrivacyFilter = "KbdHiddenKeyPrivacyFilter",
            KbdHiddenKeyUSBC = "KbdHiddenKeyUSBC",
            CommandNameGetKBDManagerSettings = "GetKBDManagerSettings",
            Select = "Select",
            Unselect = "Unselect",
            UserDefinedKeyActionType = "UserDefinedKeyActionType",
        };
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

    /// <summary>
    /// The part of VantageService.DeviceInfo's Get-DeviceInfo reply that is read: the processor type.
    /// </summary>
    public class CapabilityPayload
    {
        public CpuInfo CPU { get; set; }

        public class CpuInfo
        {
            public string Type { get; set; }
        }
    }

    public class CommonResponse : Serialization<CommonResponse>
    {
        public string ErrorCode { get; set; }
        public bool RebootRequired { get; set; }
        public string Result { get; set; }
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

    public class FileSetting
    {
        public string key { get; set; }
        public string value { get; set; }
        public string type { get; set; }
    }

    public class FileList
    {
        public List<FileSetting> Items { get; set; } = new List<FileSetting>();
    }

    public class UDKType
    {
        public List<SettingList> UDKSettingsList { get; set; } = new List<SettingList>();
        public List<FileList> UDKFileList { get; set; } = new List<FileList>();
    }

    public class UDKTypeList
    {
        public List<UDKType> Items { get; set; } = new List<UDKType>();
    }

    /// <summary>
    /// Reply of GetKBDManagerSettings.
    /// </summary>
    public class SettingsResponse
    {
        public SettingList List { get; set; }
        public UDKTypeList UDKTypeList { get; set; }
    }

    public class KBDManagerSettingsRequest
    {
        public List<UDKTypeList> UDKTypeList { get; set; } = new List<UDKTypeList>();
    }

    public class StartSpecialKeyMonitorRequest
    {
        public string Path { get; set; }
    }

    public class EndSpecialKeyMonitorRequest
    {
        public string ProcessID { get; set; }
    }

    public class SupportedApp
    {
        public string AppName { get; set; }
        public bool IsSupported { get; set; }
        public bool IsSelected { get; set; }
    }

    public class HotkeyVOIPSettingsResponse
    {
        public bool Capability { get; set; }
        public int ErrorCode { get; set; }
        public int KeyboardVersion { get; set; }
        public List<SupportedApp> Items { get; set; } = new List<SupportedApp>();
    }

    public class MicMuteSettingsResponse
    {
        public bool Result { get; set; }
        public int ErrorCode { get; set; }
    }

    public class MicMuteGettingsResponse
    {
        public bool Result { get; set; }
        public int MicMuteValue { get; set; }
    }
}
