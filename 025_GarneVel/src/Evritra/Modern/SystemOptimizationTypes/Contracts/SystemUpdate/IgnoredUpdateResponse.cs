/*
 * Returns a list of updates, each with its ignore state. Each IgnoredUpdate writes both of its
 * fields as XML attributes. The list sits in an IgnoredUpdates wrapper with one IgnoredUpdate
 * element per entry, and it starts empty.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.Modern.SystemOptimizationTypes.Contracts.SystemUpdate
{
    public sealed class IgnoredUpdate
    {
        [JsonProperty("packageName")]
        [XmlAttribute(AttributeName = "PackageName")]
        public string PackageName { get; set; }

        /// <summary>
        /// The ignore state is carried as text, and nothing in this class converts it to bool.
        /// </summary>
        [JsonProperty("isIgnored")]
        [XmlAttribute(AttributeName = "IsIgnored")]
        public string IsIgnored { get; set; }
    }

    [XmlRoot(ElementName = "IgnoredUpdateResponse", Namespace = null)]
    public sealed class IgnoredUpdateResponse : Serialization<IgnoredUpdateResponse>
    {
        [JsonProperty("ignoredUpdates")]
        [XmlArray("IgnoredUpdates")]
        [XmlArrayItem("IgnoredUpdate")]
        public List<IgnoredUpdate> IgnoredUpdates { get; set; } = new List<IgnoredUpdate>();

    }
}
