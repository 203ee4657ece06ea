/*
 * Declares the serializable request and response types for a smart gesture settings contract, both
 * carrying a list of key/value settings. It also declares plain classes whose public list fields
 * of Filter/Set items can be filled from JSON by field name.
 */
using System;
using System.Collections.Generic;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Diagnostics.CodeAnalysis;

namespace Evritra.ImController.Contracts.SystemManagement.SmartGesture
{

    public class ContractConstants
    {
        public const String ContractName = "SystemManagement.SmartGesture";
        public const String GetSettings = "Get-AllSettings";
        public const String SetSettings = "Set-Settings";
    }

    [ExcludeFromCodeCoverage]
    public class SGSettingsRequest : Serialization<SGSettingsRequest>
    {
        public SGSettingsRequest()
        {
            this.SettingList = new List<SmartGesture.Setting>();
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
        /// Value is an int here, unlike the string Value of the precision touchpad Setting type.
        /// </summary>
        [JsonProperty("Value")]
        public int Value { get; set; }

    }
    [ExcludeFromCodeCoverage]
    [JsonObject]
    public class SGSettingsResponse : Serialization<SGSettingsResponse>
    {
        public SGSettingsResponse()
        {
            this.SettingList = new List<SmartGesture.Setting>();
        }

        [JsonProperty("settingList")]
        public List<Setting> SettingList { get; set; }

    }

    /// <summary>
    /// These public fields have no JsonProperty attributes, so their JSON names are the field names
    /// themselves, and any list absent from the input stays null.
    /// </summary>
    public class SGWhiteList {
        public List<Item> TouchCommonList;
        public List<Item> TouchpadOnlyList;
        public List<Item> TouchscreenOnlyList;
        public List<Item> TofWhiteList;
    }

    public class PrivacyProtectionList
    {
        public List<Item> PrivacyProtectionBlackList;
    }

    /// <summary>
    /// Each entry pairs a Filter string with a Set of strings, and nothing shown here interprets
    /// either one.
    /// </summary>
    public class Item
    {
        public string Filter;
        public List<String> Set;
    }
}
