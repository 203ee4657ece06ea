/*
 * Request payload holding an optional reservation GUID and zero or more SettingList blocks. Unlike
 * KeyboardSettingsResponse, which has a single SettingList, it carries a list of them.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace ThinkKeyboardAddin.PayloadTypes
{
    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class KeyboardSettingsRequest : Serialization<KeyboardSettingsRequest>
    {
        /// <summary>
        /// Starting with an empty list means a request built in code, or one with no SettingList
        /// elements, exposes an empty List rather than null.
        /// </summary>
        public KeyboardSettingsRequest()
        {
            List = new List<SettingList>();
        }

        /// <summary>
        /// ReservedInformation field for KeyboardSettingsRequest.
        /// </summary>
        [JsonProperty("reservedInformation")]
        [XmlElement("ReservedInformation")]
        public ReservedInformation ReservedInformation { get; set; }

        /// <remarks/>
        [JsonProperty("settingList")]
        [XmlElement("SettingList", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public List<SettingList> List { get; set; }
    }
}
