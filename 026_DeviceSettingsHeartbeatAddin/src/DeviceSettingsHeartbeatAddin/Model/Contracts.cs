using System.Collections.Generic;
using Evritra.Modern.Contracts.Battery.Common;
using Newtonsoft.Json;

namespace Evritra.Modern.Contracts.SystemManagement.BatteryManagement
{
    /// <summary>Reply of SystemManagement.BatteryMgmt: its settings as key/value pairs.</summary>
    public class BatteryMgmtResponse : GenericSettingsList
    {
    }

    public enum BatteryChargeMode
    {
        Normal,
        Quick,
        Storage,
    }

    public enum BatteryTemporaryModeType
    {
        None,
        Permanent,
        PlugIn,
        DynamicLifeSpan,
    }
}

namespace Evritra.Modern.Contracts.BatteryManagement
{
    public enum BatteryNightChargeModeType
    {
        NotSupported,
        On,
        Off,
    }

    /// <summary>Reply of SystemManagement.BatteryMgmt for the night charge mode.</summary>
    public class BatteryMgmtResponse
    {
        public BatteryNightChargeModeType? BatteryNightChargeMode { get; set; }
    }
}

namespace DeviceSettingsHeartbeatAddin.Model.Power
{
    public enum DgpuMode
    {
        DGPU_NONE,
        DGPU_IGPU_PRIORITY,
        DGPU_AUTO_IGPU_ON_BATTERY,
        DGPU_HYBRID,
    }
}

namespace Evritra.Modern.Contracts.Power
{
    /// <summary>Reply of SystemManagement.DynamicGpu (Get-Mode).</summary>
    public class DynamicGpuGetResponse
    {
        public int Support { get; set; }
        public DeviceSettingsHeartbeatAddin.Model.Power.DgpuMode DgpuMode { get; set; }
    }
}

namespace Evritra.Modern.Contracts.WiFiSecurity
{
    public sealed class ContractConstants
    {
        public static ContractConstants Get { get; } = new ContractConstants();

        public string ContractName => "SystemManagement.WiFiSecurity";
        public string CommandNameGetState => "Get-State";
    }

    public class WiFiSecurityState
    {
        public bool UserPreference { get; set; }
        public bool? IsEnabled { get; set; }
        public bool? IsSupported { get; set; }
        public bool? SystemPolicy { get; set; }
    }

    public class WiFiSecurityStateResponse
    {
        public WiFiSecurityState State { get; set; }
    }
}

namespace Evritra.Modern.Contracts.PowerProfile
{
    public sealed class ContractConstants
    {
        public static ContractConstants Get { get; } = new ContractConstants();

        public string ContractName => "SystemManagement.PowerProfile";
        public string CommandNameGetUSBChargingMode => "Get-USBChargingMode";
        public string CommandNameGetPowerAgenda => "Get-PowerAgenda";
        public string CommandNameGetAllPowerPlans => "Get-AllPowerPlans";
    }

    public enum USBChargingModeStatusType
    {
        AlwaysOnDisabled,
        AlwaysOnEnabled,
    }

    public enum USBChargingInBatteryModeStatusType
    {
        ChargingInBatteryModeDisabled,
        ChargingInBatteryModeEnabled,
    }

    public enum YesNoType
    {
        No,
        Yes,
    }

    public enum PowerAgendaStatusType
    {
        Disabled,
        Enabled,
    }

    public class PowerProfileResponse
    {
        public USBChargingModeStatusType? USBChargingModeStatus { get; set; }
        public USBChargingInBatteryModeStatusType? USBChargingInBatteryModeStatus { get; set; }
        public USBChargingModeStatusType? USBRapidChargingModeStatus { get; set; }
        public YesNoType? DBConLockEvent { get; set; }
    }

    public class PowerAgenda
    {
        public string Name { get; set; }
        public PowerAgendaStatusType Enabled { get; set; }
    }

    public class AllPowerAgendaResponse
    {
        public List<PowerAgenda> AllPowerAgendas { get; set; }
    }
}

namespace Evritra.Modern.Contracts.Display
{
    public sealed class DisplayContractConstants
    {
        public static DisplayContractConstants Get { get; } = new DisplayContractConstants();

        public string ContractName => "SystemManagement.Display";
        public string CommnadGetCapabilityes => "Get-Capabilities";
        public string CommandNameGetSettings => "Get-Settings";
        public string ValBrightnessLevelOnLockScreen => "BrightnessLevelOnLockScreen";
        public string ValDisplayPortSwitch => "DisplayPortSwitch";
    }

    public class Setting
    {
        public string key { get; set; }
        public string value { get; set; }
        public string enabled { get; set; }
    }

    public class SettingList
    {
        public List<Setting> Items { get; set; }
    }

    public class CapabilityResponse
    {
        public SettingList List { get; set; }
    }

    public class DisplaySettingsResponse
    {
        public SettingList List { get; set; }
    }
}

namespace Evritra.Modern.Contracts.PicoProjectorPluginContracts
{
    public sealed class ContractConstants
    {
        public static ContractConstants Get { get; } = new ContractConstants();

        public string ContractName => "SystemManagement.PicoProjector";
        public string CommandNameGetPicoProjectorAllSettings => "Get-PicoProjectorAllSettings";
    }
}

namespace Evritra.Modern.Plugins.Core.PicoProjectorPlugin
{
    public class PicoPJStatus
    {
        public List<KeyValuePair<string, string>> Item { get; set; }
    }

    /// <summary>Reply of the projector module's settings, grouped.</summary>
    public class PicoPJStatusDictionary
    {
        public List<PicoPJStatus> Items { get; set; }
    }
}

namespace VelleDex.ContractHandlers
{
    public class FeatureSetInfo
    {
        [JsonProperty("enable")]
        public int Enable { get; set; }
    }

    public class NoticePolicy
    {
        public string Name { get; set; }
        public string Category { get; set; }
        public int NotifyLevel { get; set; }
    }

    public class FeatureStatusInfo
    {
        public string FeatureName { get; set; }
        public string FeatureValue { get; set; }
    }
}

namespace DeviceSettingsHeartbeatAddin.Model
{
    /// <summary>Reply of the Baiying shell's version query: the version text.</summary>
    public class BaiyingShellVersionResponse
    {
        public object Result { get; set; }
    }
}

namespace Evritra.Modern.Plugins.Core.PointingDeviceContracts
{
    public class Capability
    {
        public string key { get; set; }
        public string value { get; set; }
    }
}

namespace SmartInteractAddin.ContractHandlers.EyeCareMode.Utils
{
    /// <summary>The Win32 error codes the package queries answer with.</summary>
    internal enum Win32Error
    {
        Success = 0,
        InsufficientBuffer = 122,
    }
}

namespace Evritra.Modern.Contracts.OLED
{
    public sealed class OLEDContractConstants
    {
        public static OLEDContractConstants Get { get; } = new OLEDContractConstants();

        public string ContractName => "SystemManagement.Spectrum";
        public string CommandNameGetDisplaySettings => "Get-DisplaySettings";
    }

    /// <summary>The colour profiles of the display (the SelectedColorProfile setting of SystemManagement.Spectrum).</summary>
    public enum ModeID
    {
        NONE,
        STANDARD,
        PHOTOPRO,
        CINEMA,
        OFFICE,
        EREADER,
        CUSTOM,
    }
}
