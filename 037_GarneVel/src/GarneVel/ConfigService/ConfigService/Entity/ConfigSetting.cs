using System.Xml.Serialization;

namespace GarneVel.ConfigService.ConfigService.Entity
{
    /// <summary>
    /// A named setting (its text, usually JSON) for the machines its filter matches, e.g. VantageServiceSettings.
    /// </summary>
    public class ConfigSetting : FilterAbleComponent
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlElement("Value")]
        public string Value { get; set; }
    }
}
