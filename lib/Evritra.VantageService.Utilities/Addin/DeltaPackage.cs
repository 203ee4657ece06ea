using System.Xml.Serialization;

namespace Evritra.VantageService.Utilities.Addin
{
    /// <summary>
    /// A patch package that turns the installed <see cref="BaseVersion"/> into the component's version.
    /// </summary>
    public class DeltaPackage
    {
        [XmlAttribute("baseVersion")]
        public string BaseVersion { get; set; }

        [XmlAttribute("fileName")]
        public string FileName { get; set; }

        [XmlAttribute("hash")]
        public string Hash { get; set; }
    }
}
