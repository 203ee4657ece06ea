/*
 * Defines the JSON payload shapes and command-name strings for a precision touchpad contract. Set
 * requests carry an integer status, system-change requests carry a duration, and responses carry a
 * support flag plus a status. ResponseSupportPayload wraps a key/value setting list and derives a
 * support flag from it, while ContractConstants supplies the contract and command names that go
 * with these payloads in requests.
 */
using System;
using System.Collections.Generic;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Diagnostics.CodeAnalysis;

namespace Evritra.ImController.Contracts.SystemManagement.PrecisionTouchpad
{
    [ExcludeFromCodeCoverage]
    public class SetRequestPayload : Serialization<SetRequestPayload>
    {
        [JsonProperty("status")]
        public int Status { get; set; }

        public SetRequestPayload()
        {
        }
    }

    [ExcludeFromCodeCoverage]
    public class GetSystemChangePayload : Serialization<GetSystemChangePayload>
    {
        [JsonProperty("duration")]
        public int Duration { get; set; }

        public GetSystemChangePayload()
        {

        }
    }

    [ExcludeFromCodeCoverage]
    public class ResponsePayload : Serialization<ResponsePayload>
    {
        [JsonProperty("support")]
        public bool Support { get; set; }

        [JsonProperty("status")]
        public int Status { get; set; }

        /// <summary>
        /// Json.NET has no parameterless constructor to call here, so it builds this type through
        /// this one, matching the support and status parameters to the JSON properties by name.
        /// </summary>
        public ResponsePayload(bool support, int status)
        {
            this.Support = support;
            this.Status = status;

        }
    }

    [ExcludeFromCodeCoverage]
    [JsonObject]
    public class ResponseSupportPayload : Serialization<ResponseSupportPayload>
    {
        [JsonProperty("settingList")]
        public List<Setting> SettingList { get; set; }

        public ResponseSupportPayload()
        {
            // Starting with an empty list means Support() returns false rather than throwing when
            // no settings have been added.
            this.SettingList = new List<PrecisionTouchpad.Setting>();
        }

        /// <summary>
        /// Returns true only when some entry has Key exactly "Supported" and Value exactly "1",
        /// compared case-sensitively, so a value of "true" or a key of "supported" gives false.
        /// </summary>
        public bool Support()
        {
            bool support = false;
            if (this.SettingList.Find(setting => setting.Key == "Supported" && setting.Value == "1") != null)
            {
                support = true;
            }
            return support;
        }
    }

    [ExcludeFromCodeCoverage]

    public class Setting
    {

        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }

    }

    /// <summary>
    /// Two contract names and four command strings, passed as plain text alongside the payloads
    /// above.
    /// </summary>
    public class ContractConstants
    {
        public const String ContractName = "SystemManagement.PrecisionTouchPad";
        public const String GetSettings = "Get-PrecisionTouchPad";
        public const String SetSettings = "Set-PrecisionTouchPad";
        public const String GetSettingsSystemChange = "Get-PrecisionTouchPadOnSystemChange";
        public const String ContractNameSupport = "SystemManagement.WMI";
        public const String GetSupport = "Get-PrecisionTouchPadSupport";
    }
}
