/*
 * XML manifest of a package: a checksum attribute on the root plus one Name/Hash entry per listed
 * assembly, read through Serialization<PackageMetadata>.FromXml.
 */
using System.Xml.Serialization;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace GarneVel.Utilities.CVHelper;

public class PackageMetadata : Serialization<PackageMetadata>
{
    public Assembly[] Assemblies { get; set; }

    /// <summary>
    /// Single combined checksum; when absent, the per-assembly Hash values are checked instead.
    /// </summary>
    [XmlAttribute("checksum")]
    public string CheckSum { get; set; }

    public class Assembly
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string Hash { get; set; }
    }
}
