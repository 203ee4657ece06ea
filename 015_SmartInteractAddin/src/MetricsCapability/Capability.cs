/*
 * Holds one metrics entry as a key/value pair. It serializes to JSON as "key"/"value" and to XML
 * as a Capability element with a key attribute and the value as text.
 */
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace SmartInteractAddin.MetricsCapability
{
    [XmlRoot("Capability")]
    public sealed class Capability
    {
        public Capability()
        {
            // Both strings start empty, so an unset entry serializes as empty text.
            this.Key = string.Empty;
            this.Value = string.Empty;
        }

        [JsonProperty("key")]
        [XmlAttribute("key")]
        public string Key { get; set; }

        [JsonProperty("value")]
        [XmlText]
        public string Value { get; set; }
    }
}
