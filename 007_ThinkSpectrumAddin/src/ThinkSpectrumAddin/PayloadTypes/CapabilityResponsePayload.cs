/*
 * JSON and XML shape of the capability answer: one list named CapabilityList, whose
 * BurningProtectionControl item DisplaySettingsAgent reads and writes.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;
using Evritra.Modern.Contracts.OLED;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace ThinkSpectrumAddin.PayloadTypes
{
    public class CapabilityResponsePayload : Serialization<CapabilityResponsePayload>
    {   
        [JsonProperty("CapabilityList")]
        [XmlElement("CapabilityList", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public CapabilityList List { get; set; }   

    }
}
