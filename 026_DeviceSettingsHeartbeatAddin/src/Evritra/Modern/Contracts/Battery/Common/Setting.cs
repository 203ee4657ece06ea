using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Evritra.Modern.Contracts.Battery.Common
{
    /// <summary>
    /// Key is written as an XML attribute and Value as element text. Value has no JSON name
    /// attribute, so JSON uses "Value".
    /// </summary>
    public class Setting
    {
        /// <summary>
        ///     Configure key
        /// </summary>
        [XmlAttribute(AttributeName = "key")]
        [JsonProperty("key")]
        public string Key { get; set; }

        /// <summary>
        ///     Configure value
        /// </summary>
        [XmlText]
        public string Value { get; set; }

        /// <summary>
        ///     Setting
        /// </summary>
        public Setting()
        {
            // The default constructor gives empty strings rather than null.
            Key = string.Empty;
            Value = string.Empty;
        }

        /// <summary>
        ///     Setting
        /// </summary>
        /// <param name="key"></param>
        /// <param name="val"></param>
        public Setting(string key, string val)
        {
            // Arguments are stored as given, so a null stays null.
            Key = key;
            Value = val;
        }
    }
}
