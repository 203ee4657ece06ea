using System.Xml.Serialization;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.Utilities.Addin
{
    /// <summary>
    /// A component the update agent can install: its package file under the packages location and the file's
    /// hash, the hash of its manifest, and delta packages from earlier versions.
    /// </summary>
    public class UpdateComponent : Serialization<UpdateComponent>
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("version")]
        public string Version { get; set; }

        [XmlAttribute("file")]
        public string File { get; set; }

        [XmlAttribute("hash")]
        public string Hash { get; set; }

        [XmlAttribute("manifestHash")]
        public string ManifestHash { get; set; }

        [XmlAttribute("isRollback")]
        public bool IsRollback { get; set; }

        [XmlElement("DeltaPackage")]
        public DeltaPackage[] DeltaPackages { get; set; }
    }
}
