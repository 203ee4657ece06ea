using System.Collections.Generic;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Evritra.Modern.Contracts.APS
{
    /// <summary>
    /// XmlArray puts all settings inside one SettingList wrapper, unlike the request, where
    /// SettingList repeats.
    /// </summary>
    public class APSSettingsResponse
    {
        /// <summary>
        /// The setting list.
        /// </summary>
        [JsonProperty("SettingList")]
        [XmlArray("SettingList")]
        [XmlArrayItem("Setting", typeof(Setting))]
        public List<Setting> SettingList { get; set; }
        /// <summary>
        /// Initializes a new instance of the APSSettingsResponse class.
        /// </summary>
        public APSSettingsResponse()
        {
            // Inside this class, Setting refers to the nested type below, not the APS namespace
            // Setting.
            this.SettingList = new List<Setting>();
        }
        /// <summary>
        ///     Setting
        /// </summary>
        public class Setting
        {
            /// <summary>
            ///     Configure Key
            /// </summary>
            [JsonProperty("key")]
            [XmlAttribute("key")]
            public string Key { get; set; }

            /// <summary>
            ///     Configure Value
            /// </summary>
            [JsonProperty("value")]
            [XmlText]
            public string Value { get; set; }

            /// <summary>
            ///     Setting
            /// </summary>
            public Setting()
            {
                Key = string.Empty;
                // Defaults to "False", as Capability does, so an unset setting reads as off.
                Value = false.ToString();
            }
        }
    }
}
