/*
 * Battery charge-status and capability enums whose XmlEnum attributes fix their XML text, plus
 * string constants that repeat the capability names.
 */
using System;
using System.Xml.Serialization;

namespace Evritra.Modern.Contracts.BatteryInformation
{
    public enum BatteryChargeStatusType
    {
        [XmlEnum("NoActivity")]
        NoActivity = 0,
        [XmlEnum("Charging")]
        Charging = 1,
        [XmlEnum("Discharging")]
        Discharging = 2,
        [XmlEnum("DischargingWithAC")]
        DischargingWithAc = 2,
        [XmlEnum("Detached")]
        Detached = -2,
        [XmlEnum("Online")]
        Online = -1,
        [XmlEnum("Error")]
        Error = -1
    }

    internal static class CapabilityConstString
    {
        public const string None = "None";
        public const string BatteryInformation = "BatteryInformation";
        public const string SmartBatteryV2 = "SmartBatteryV2";
    }

    /// <summary>
    /// As a Flags enum, its values combine bitwise; BatteryInformation | SmartBatteryV2 is 3, which
    /// XmlSerializer writes as both names separated by a space.
    /// </summary>
    [Flags]
    public enum CapabilityType
    {
        [XmlEnum("None")]
        None = 0,
        [XmlEnum("BatteryInformation")]
        BatteryInformation = 1,
        [XmlEnum("SmartBatteryV2")]
        SmartBatteryV2 = 2
    }
}
