using System.Collections.Generic;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Evritra.Modern.Contracts.APS
{
    /// <summary>
    ///     Capability Response containter class
    /// </summary>
    public class CapabilityResponse
    {
        /// <summary>
        /// The capability list.
        /// </summary>
        [JsonProperty("CapabilityList")]
        [XmlArray("CapabilityList")]
        [XmlArrayItem("Capability", typeof(Capability))]
        public List<Capability> CapabilityList { get; set; }

        /// <summary>
        /// Initializes a new instance of the CapabilityResponse class.
        /// </summary>
        public CapabilityResponse()
        {
            // Starts empty, so a response with no capabilities still serializes an empty
            // CapabilityList.
            CapabilityList = new List<Capability>();
        }   
    }

    /// <summary>
    ///     Capability response container class
    /// </summary>
    public class Capability
    {
        /// <summary>
        ///     Configure Key
        /// </summary>
        [JsonProperty("key")]
        [XmlAttribute("key")]
        public string Key { get; set; }

        /// <summary>
        ///     Configure Value.
        /// </summary>
        [JsonProperty("value")]
        [XmlText]
        public string Value { get; set; }

        /// <summary>
        ///     Capability
        /// </summary>
        public Capability()
        {
            Key = string.Empty;
            // A capability defaults to off. false.ToString() yields "False" with a capital F, so a
            // lower-case "false" comparison would not match it.
            Value = false.ToString();
        }
    }
}
