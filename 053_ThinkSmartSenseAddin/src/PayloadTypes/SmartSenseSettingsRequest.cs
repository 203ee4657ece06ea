/*
 * Request payload types: a SmartSenseSettingsRequest holds a list of SettingList groups, each
 * holding key/value Setting entries, giving JSON such as
 * {"SettingList":[{"Setting":[{"key":"NeverMode","value":"true"}]}]}.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace ThinkSmartSenseAddin.PayloadTypes
{
    /// <summary>
    /// Serialized class of the SmartSenseSettingsRequest object
    /// </summary>
    public class SmartSenseSettingsRequest : Serialization<SmartSenseSettingsRequest>
    {
        private List<SettingList> itemsField;
        /// <summary>
        /// The list is created here so a freshly built request has an empty list rather than null;
        /// the setter accepts any list, null included.
        /// </summary>
        public SmartSenseSettingsRequest()
        {
            itemsField = new List<SettingList>();
        }

        /// <summary>
        /// JsonProperty pins the JSON name, so renaming the C# property leaves the wire format
        /// unchanged.
        /// </summary>
        [JsonProperty("SettingList")]
        public List<SettingList> SettingList
        {
            get
            {
                return this.itemsField;
            }
            set
            {
                this.itemsField = value;
            }
        }
    }

    public class SettingList
    {
        private List<Setting> settingField;
        public SettingList()
        {
            settingField = new List<Setting>();
        }

        [JsonProperty("Setting")]
        public List<Setting> Setting
        {
            get
            {
                return this.settingField;
            }
            set
            {
                this.settingField = value;
            }
        }
    }

    public class Setting
    {
        private string keyField;

        private string valueField;

        /// <summary>
        /// Lower-case JSON names "key" and "value", unlike the capitalized names on the two list
        /// properties.
        /// </summary>
        [JsonProperty("key")]
        public string Key
        {
            get
            {
                return this.keyField;
            }
            set
            {
                this.keyField = value;
            }
        }

        [JsonProperty("value")]
        public string Value
        {
            get
            {
                return this.valueField;
            }
            set
            {
                this.valueField = value;
            }
        }
    }
}
