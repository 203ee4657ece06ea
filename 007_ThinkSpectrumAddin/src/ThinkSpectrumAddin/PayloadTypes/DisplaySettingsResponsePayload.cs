/*
 * Response body for get and reset display settings: a single SettingList, filled from the core's
 * response and serialized to JSON by the command handlers.
 */
using System.Xml.Serialization;
using Evritra.Modern.Contracts.OLED;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace ThinkSpectrumAddin.PayloadTypes
{
    [XmlType(AnonymousType = true)]
    [XmlRoot(Namespace = "", IsNullable = false)]
    public class DisplaySettingsResponsePayload : Serialization<DisplaySettingsResponsePayload>
    {
        [JsonProperty("SettingList")]
        [XmlElement("SettingList", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public SettingList List { get; set; }

    }
}
