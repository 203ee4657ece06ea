/*
 * Defines the names, registry locations, integer values and JSON payload shapes for getting and
 * setting privacy protection settings through one named contract. A request or a response is a
 * list of Setting pairs, each a string key with an integer value. Both list-holding classes create
 * an empty list in their constructor, so a new object starts with an empty list rather than null.
 * CVShutterUpdateEventArgs wraps a whole response as the payload of the event named by
 * varCVShutterStatusEvent.
 */
using System.Collections.Generic;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Diagnostics.CodeAnalysis;

namespace SmartInteractAddin.PayloadTypes.PrivacyProtection
{
    /// <summary>
    /// Holds only constants and two nested enums: the contract and command names, the setting keys,
    /// the registry paths and value names, and integer values paired with them.
    /// </summary>
    public class PrivacyProtectionContractConstants
    {
        /// <summary>
        /// The contract name and the three command strings sent under it.
        /// </summary>
        public const string ContractName                                 = "SystemManagement.PrivacyProtection";
        public const string GetSettings                                  = "Get-AllSettings";
        public const string SetSettings                                  = "Set-Settings";
        public const string GetCapabilityMetrics                         = "Get-CapabilityMetrics";

        /// <summary>
        /// Per-setting keys; PRIVACY_PROTECTION_COMMAND below numbers the same six settings 1 to 6
        /// in this same order.
        /// </summary>
        public const string privacyProtectionCommandKey                  = "PrivacyProtection";
        public const string antiPeepingCommandKey                        = "AntiPeeping";
        public const string privacyAlertCommandKey                       = "PrivacyAlert";
        public const string privacyAlertSnoozeCommandKey                 = "PrivacyAlertSnooze";
        public const string screenBlurCommandKey                         = "ScreenBlur";
        public const string privateLoginCommandKey                       = "PrivateLogin";

        /// <summary>
        /// Variable names for each setting. Unlike the command keys, they also include support,
        /// IsCVDSP and CVShutterStatus entries that have no matching command.
        /// </summary>
        public const string varPrivacyProtectionSupported                = "PrivacyProtectionSupported";
        public const string varPrivacyProtectionStatus                   = "PrivacyProtectionStatus";
        public const string varAntiPeepingStatus                         = "AntiPeepingStatus";
        public const string varPrivacyAlertStatus                        = "PrivacyAlertStatus";
        public const string varPrivacyAlertSnooze                        = "PrivacyAlertSnooze";
        public const string varScreenBlurStatus                          = "ScreenBlurStatus";
        public const string varPrivateLoginStatus                        = "PrivateLoginStatus";
        public const string varIsCVDSP                                   = "IsCVDSP";
        public const string varCVShutterStatus                           = "CVShutterStatus";

        /// <summary>
        /// Per-add-in registry key and the value names under it. The status names reuse the command
        /// key strings; for example, regAntiPeepingStatus and antiPeepingCommandKey are both
        /// "AntiPeeping".
        /// </summary>
        public const string privacyProtectionRegPath                     = @"Software\Evritra\VantageService\AddinData\SmartInteractAddin\PrivacyProtection";
        public const string regPrivacyProtectionAbility                  = "PrivacyProtectionAbility";
        public const string regPrivacyProtectionStatus                   = "PrivacyProtection";
        public const string regAntiPeepingStatus                         = "AntiPeeping";
        public const string regPrivacyAlertStatus                        = "PrivacyAlert";
        public const string regPrivacyAlertSnooze                        = "PrivacyAlertSnooze";
        public const string regScreenBlurStatus                          = "ScreenBlur";
        public const string regPrivateLoginStatus                        = "PrivateLogin";
        public const string regIsCVDSP                                   = "IsCVDSP";

        /// <summary>
        /// A system registry path with the SensorType value name under it, separate from the
        /// per-add-in key above.
        /// </summary>
        public const string cvdspTypeRegPath                             = @"SYSTEM\CurrentControlSet\Services\SmartSense\Parameters\HPD";
        public const string regSensorType                                = "SensorType";

        /// <summary>
        /// Integer values paired by name with the entries above: AntiPeeping and PrivacyAlert are
        /// 1, and every other value is 0.
        /// </summary>
        public const int valPrivacyProtectionAbility                     = 0;
        public const int valPrivacyProtectionStatus                      = 0;
        public const int valAntiPeepingStatus                            = 1;
        public const int valPrivacyAlertStatus                           = 1;
        public const int valPrivacyAlertSnooze                           = 0;
        public const int valScreenBlurStatus                             = 0;
        public const int valPrivateLoginStatus                           = 0;
        public const int valIsCVDSP                                      = 0;
        public const int valCVShutterStatus                              = 0;

        /// <summary>
        /// Written out in full as the contract name plus an event suffix, so a change to
        /// ContractName does not carry over to it.
        /// </summary>
        public const string varCVShutterStatusEvent                      = "SystemManagement.PrivacyProtection.CVShutterUpdateEvent";

        /// <summary>
        /// Numbering starts at 1, so the default zero value of this enum matches no named command.
        /// </summary>
        public enum PRIVACY_PROTECTION_COMMAND
        {
            PrivacyProtection = 1,
            AntiPeeping = 2,
            PrivacyAlert = 3,
            PrivacyAlertSnooze = 4,
            ScreenBlur = 5,
            PrivateLogin = 6,
        }

        /// <summary>
        /// ALL is 3, which is the bitwise OR of POP_WND (1) and BLUR_WND (2).
        /// </summary>
        public enum PRIVACY_ALERT_LABEL
        {
            NO_ACT = 0,
            POP_WND = 1,
            BLUR_WND = 2,
            ALL = 3
        }
        /// <summary>
        /// Kept outside the enum with value 4, which matches no PRIVACY_ALERT_LABEL value and
        /// overlaps none of its bits.
        /// </summary>
        public const int CVDSPLabel                                      = 4;
    }

    [ExcludeFromCodeCoverage]
    public class PrivacyProtectionRequest : Serialization<PrivacyProtectionRequest>
    {
        /// <summary>
        /// Starting with an empty list means a new request serializes settingList as [] instead of
        /// null.
        /// </summary>
        public PrivacyProtectionRequest()
        {
            SettingList = new List<Setting>();
        }

        [JsonProperty("settingList")]
        public List<Setting> SettingList { get; set; }
    }

    [ExcludeFromCodeCoverage]
    public class Setting
    {
        [JsonProperty("Key")]
        public string Key { get; set; }

        /// <summary>
        /// Value is a plain int, so an entry can hold only a whole number; a string or null in the
        /// JSON cannot be read into it.
        /// </summary>
        [JsonProperty("Value")]
        public int Value { get; set; }
    }

    [ExcludeFromCodeCoverage]
    [JsonObject]
    public class PrivacyProtectionResponse : Serialization<PrivacyProtectionResponse>
    {
        public PrivacyProtectionResponse()
        {
            SettingList = new List<Setting>();
        }

        [JsonProperty("settingList")]
        public List<Setting> SettingList { get; set; }
    }

    /// <summary>
    /// Its lower-case property has no JsonProperty attribute, so its JSON name is exactly
    /// "updateData".
    /// </summary>
    public class CVShutterUpdateEventArgs : Serialization<CVShutterUpdateEventArgs>
    {
        public PrivacyProtectionResponse updateData { get; set; }
    }

}
