using System.Xml.Serialization;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace ThinkKeyboardAddin.PayloadTypes
{
    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class KeyboardSettingsResponse : Serialization<KeyboardSettingsResponse>
    {
        /// <summary>
        /// ReservedInformation field for response.
        /// </summary>
        [XmlElement("ReservedInformation")]
        [JsonProperty("reservedInformation")]
        public ReservedInformation ReservedInformation { get; set; }

        /// <remarks/>
        [XmlElement("SettingList", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [JsonProperty("settingList")]
        public SettingList List { get; set; }
    }
}
