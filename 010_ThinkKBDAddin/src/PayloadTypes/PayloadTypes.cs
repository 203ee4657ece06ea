/*
 * Declares enums used in add-in payloads: mic-mute options, user-defined key kinds and actions,
 * machine types and supported layouts.
 */
using Newtonsoft.Json;

namespace ThinkKBDAddin.PayloadTypes
{
    public enum MicMuteOptionEnum
    {
        DEFAULT = 0,
        ALL = 0x01,
    }

    /// <summary>
    /// Types for User-defined Special Key
    /// </summary>
    public enum UserDefinedKeyTypeEnum
    {
        USER_DEFINED_KEY = 0,
        USER_DEFINED_KEY_CTRL = 1,
        USER_DEFINED_KEY_ALT = 2,
        USER_DEFINED_KEY_SHIFT = 3,
        /// <summary>
        /// MAX is 4, one past the last key type.
        /// </summary>
        MAX = 4
    }

    /// <summary>
    /// The Options For User-defined Special Key
    /// </summary>
    public enum UserDefinedKeyOptionEnum
    {
        /// <summary>
        /// NONE is -1 so the actions count from 0, and MAX becomes 5, the number of real actions.
        /// </summary>
        NONE = -1,
        LAUNCH_APPLICATION_FILE = 0,
        OPEN_WEB,
        SEND_KEY_SEQUENCE,
        INPUT_TEXT,
        FLIP_DISPLAY,
        MAX
    }

    public enum KBDMachineType
    {
        GrafEvo,
        Lark,
        Valkyrie,
        CS16Standard,
        CS20Standard,
        Retro,
        Mulan,
        Other
    }

    public enum SupportedKeyboardLayout
    {
        Standered = 0,
        Belgium = 1,
        French = 2,
        French_Canadian = 3,
        German = 4,
        Italian = 5,
        Spanish = 6,
        /// <summary>
        /// Turkish_F takes the next value, 7.
        /// </summary>
        Turkish_F
    }
}
