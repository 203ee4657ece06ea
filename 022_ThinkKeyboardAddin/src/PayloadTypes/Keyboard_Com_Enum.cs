/*
 * Enumerations shared by the payloads and handlers. The handlers cast raw device integers to these
 * enums and cast error codes back to int, so member order and explicit values carry the meaning
 * sent to callers.
 */
using System;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace ThinkKeyboardAddin.PayloadTypes
{
    public enum XMLType
    {
        BOOLEAN,
        ONOFF,
        INT,
        DOUBLE,
        STRING
    }
    public enum XMLBoolean
    {
        [XmlEnum(Name = "True")]
        True,
        [XmlEnum(Name = "False")]
        False
    }

    public enum XMLOnOff
    {
        [XmlEnum(Name = "On")]
        On,
        [XmlEnum(Name = "Off")]
        Off
    }
    [Flags]
    public enum CapabilitiesType
    {
        None = 0,
        KeyboardBacklight_OneLevel = 1,
        KeyboardBacklight_TwoLevels = 2,
        FnLock = 4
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
        /// <summary>
        /// Implicit values 0 to 4 in this order; the status readers cast device integers here, so 3
        /// becomes Auto.
        /// </summary>
        Off,
        Level_1,
        Level_2,
        Auto,
        DisabledOff
    }
    public enum PrimeKeyType
    {
        Hotkey,
        Fnkey
    }
    public enum ErrorCodeType
    {
        /// <summary>
        /// Written as ints into ErrorCode: Success 0, NoCapability 1, InvalidOption 2, Unknown 3.
        /// </summary>
        Success,
        NoCapability,
        InvalidOption,
        Unknown
    }
}
