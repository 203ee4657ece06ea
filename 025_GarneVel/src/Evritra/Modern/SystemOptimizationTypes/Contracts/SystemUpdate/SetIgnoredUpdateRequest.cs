/*
 * Sends an app's chosen ignore states for updates under the XML root IgnoredUpdateRequest. Because
 * the list uses XmlElement rather than XmlArray, each entry is written as its own IgnoredUpdates
 * element, with no wrapper around them.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.Modern.SystemOptimizationTypes.Contracts.SystemUpdate
{
    [XmlRoot(ElementName = "IgnoredUpdateRequest", Namespace = null)]
    public sealed class SetIgnoredUpdateRequest : Serialization<SetIgnoredUpdateRequest>
    {
        [JsonProperty("appName")]
        [XmlElement("AppName")]
        public string AppName { get; set; }

        [JsonProperty("ignoredUpdates")]
        [XmlElement(ElementName = "IgnoredUpdates")]
        public List<IgnoredUpdate> IgnoredUpdates { get; set; } = new List<IgnoredUpdate>();
    }
}
