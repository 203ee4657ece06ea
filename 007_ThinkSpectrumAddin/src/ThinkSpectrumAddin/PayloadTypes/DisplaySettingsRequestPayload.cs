/*
 * Request body for display-settings commands, parsed from JSON. SetDisplaySettings copies both
 * lists into the core request, and the on-change command reads its IntermediateResponseDuration
 * item from SettingList.
 */
using System.Xml.Serialization;
using Evritra.Modern.Contracts.OLED;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace ThinkSpectrumAddin.PayloadTypes
{
    [XmlType(AnonymousType = true)]
    [XmlRoot(Namespace = "", IsNullable = false)]
    public class DisplaySettingsRequestPayload : Serialization<DisplaySettingsRequestPayload>
    {
        [JsonProperty("SettingList")]
        [XmlElement("SettingList", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public SettingList List { get; set; }

        [JsonProperty("ModeList")]
        [XmlElement("ModeList", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public DisplayModeList ModeList { get; set; }

    }
}
