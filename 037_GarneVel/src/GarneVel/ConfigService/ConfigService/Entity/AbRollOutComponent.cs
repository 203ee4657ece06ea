using System;
using System.Xml;
using System.Xml.Serialization;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Jsonlogic.Model;
using Newtonsoft.Json;

namespace GarneVel.ConfigService.ConfigService.Entity
{
    /// <summary>
    /// One version of a component (an addin, or the service itself when <see cref="IsService"/>) offered to the
    /// machines its filter matches, to the given percent of them.
    /// </summary>
    public class AbRollOutComponent : AddinManifest
    {
        [XmlAttribute("percent")]
        public int Percent { get; set; } = 100;

        [XmlAttribute("isService")]
        public bool IsService { get; set; }

        [XmlIgnore]
        [JsonIgnore]
        public FilterAbleComponent Filter { get; } = new FilterAbleComponent();

        [XmlElement("Filter")]
        [JsonIgnore]
        public XmlNode CDataFilter
        {
            get => Filter.CDataFilter;
            set => Filter.CDataFilter = value;
        }

        public bool Applicable(DefaultFilterDataDict data)
        {
            return Filter.Applicable(data);
        }
    }
}
