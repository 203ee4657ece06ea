/*
 * Describes a reply that lists capabilities as key and value pairs. Each Capability keeps its key
 * in an XML attribute and its value as the element text, and all of them sit inside a
 * CapabilityList wrapper.
 */
using System.Xml.Serialization;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    [XmlRoot(ElementName = "Capability", Namespace = null)]
    public sealed class Capability
    {
        [JsonProperty("key")]
        [XmlAttribute(AttributeName = "Key")]
        public string Key { get; set; }

        /// <summary>
        /// With Key "k" and Keyvalue "v", the XML form is &lt;Capability
        /// Key="k"&gt;v&lt;/Capability&gt;, while the JSON form uses the names key and keyvalue.
        /// </summary>
        [JsonProperty("keyvalue")]
        [XmlText]
        public string Keyvalue { get; set; }
    }

    [XmlRoot(ElementName = "CapabilityResponse", Namespace = null)]
    public sealed class CapabilityResponse : Serialization<CapabilityResponse>
    {
        [JsonProperty("capabilityList")]
        [XmlArray("CapabilityList")]
        [XmlArrayItem("Capability")]
        public Capability[] CapabilityList { get; set; }
    }
}
