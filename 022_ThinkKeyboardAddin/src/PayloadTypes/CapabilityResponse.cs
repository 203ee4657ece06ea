using System.Collections.Generic;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace ThinkKeyboardAddin.PayloadTypes
{
    public class CapabilityResponse : Serialization<CapabilityResponse>
    {
        /// <summary>
        /// ReservedInformation field for response.
        /// </summary>
        [JsonProperty("reservedInformation")]
        [XmlElement("ReservedInformation")]
        public ReservedInformation ReservedInformation { get; set; }

        [JsonProperty("capabilityList")]
        [XmlElement("CapabilityList", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public CapabilityList List { get; set; }
    }

    internal class CapabilityXMLConstant
    {
        public const string TagCapabilityList = "CapabilityList";

        public const string TagCapability = "Capability";
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.18020")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]

    public partial class CapabilityList
    {
        public CapabilityList()
        {
            this.Items = new List<Capability>();
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("Capability", Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = true)]
        public List<Capability> Items { get; set; }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.18020")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]

    public partial class Capability
    {
        /// <remarks/>
        [JsonProperty("key")]
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string key { get; set; }

        /// <remarks/>
        [JsonProperty("value")]
        [System.Xml.Serialization.XmlTextAttribute()]
        public string value { get; set; }
    }
}
