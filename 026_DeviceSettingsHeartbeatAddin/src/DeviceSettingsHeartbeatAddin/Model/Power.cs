using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace HeartbeatMetrics.Model.Power
{
    /// <summary>
    /// Contract of the intelligent thermal solution (ITS) settings the heartbeat reads.
    /// </summary>
    public sealed class ContractConstants
    {
        public static ContractConstants Get { get; } = new ContractConstants();

        public string ContractName => "SystemManagement.IntelligentCooling";
        public string CommandNameGetCapability => "Get-Capability";
        public string CommandNameGetITSMode => "Get-ITSMode";
    }

    [Flags]
    public enum CapabilityType
    {
        None = 0,
        ITS3 = 1,
        ITS4 = 2,
        ITS5 = 4,
        DispatcherV2 = 8,
        DispatcherV3 = 16,
        DispatcherV4 = 32,
    }

    public class CapabilityResponse
    {
        public CapabilityType Capabilities { get; set; }
    }

    /// <summary>One entry of the capability event and of the Get-CapabilityMetrics replies.</summary>
    public class Capability
    {
        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }

    public class PowerSettingsResponse
    {
        public int? ITSMode { get; set; }
        public bool? IsAutoTransitionEnabled { get; set; }
        public bool? ShowBsmAsQuietBsm { get; set; }
        public bool? ShowGeekAsCreator { get; set; }
        public int ErrorCode { get; set; }
    }
}

namespace HeartbeatMetrics.Model.HotkeyOSD
{
    public enum OSDType
    {
        CapsLk,
        NumLk,
    }

    public enum OSDStatusType
    {
        NotSupported,
        On,
        Off,
    }

    public class OSDStatus
    {
        public OSDType Type { get; set; }
        public OSDStatusType Status { get; set; }
    }

    /// <summary>Reply of SystemUtilities.IdeaKBDManager.HotkeyOSD.</summary>
    public class OSDStatusResponse
    {
        public List<OSDStatus> OSDList { get; set; }
    }
}

namespace HeartbeatMetrics.Model.IdeaKBDManager
{
    /// <summary>Metric values for the action a user-defined key runs.</summary>
    public static class UserDefinedKeyConstants
    {
        public const string UDKApplicationFileName = "ApplicationFileName";
        public const string UDKWebURL = "WebURL";
        public const string UDKKeySequence = "KeySequence";
        public const string UDKText = "Text";
    }
}

namespace HeartbeatMetrics.Model.BatteryInformation
{
    public class BatteryInformation
    {
        public string ManufactureName { get; set; }
        public int DesignCapacity { get; set; }
        public int FullChargeCapacity { get; set; }
        public int CycleCount { get; set; }
    }

    /// <summary>Reply of SystemInformation.Battery.</summary>
    public class BatteryInformationResponse
    {
        public BatteryInformation[] BatteryInformationList { get; set; }
    }
}

namespace DeviceSettingsHeartbeatAddin.Model.IdeaFnCtrlSwap
{
    /// <summary>
    /// The reply of SystemManagement.FnCtrlSwap Get-FnCtrlSwap (SelveZo's BiosSettings): supported when the BIOS
    /// answered the function, swapped (a boolean) when Fn and Ctrl are swapped; Status counts it as 1 or 0.
    /// </summary>
    public class FnCtrlResponse
    {
        [JsonProperty("CommandStatus")]
        public bool Support { get; set; }

        [JsonProperty("FnCtrlSwaped")]
        public bool Swaped { get; set; }

        [JsonIgnore]
        public int Status => Swaped ? 1 : 0;
    }
}
