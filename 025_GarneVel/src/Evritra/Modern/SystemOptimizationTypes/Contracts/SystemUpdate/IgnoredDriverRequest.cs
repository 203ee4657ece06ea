/*
 * Names a driver package to ignore by its package id, its version and a list of PnP ids. In XML
 * the ids sit in a pnpIds wrapper as pnpId items. The list starts empty, so ids can be added
 * without a null check.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.Modern.SystemOptimizationTypes.Contracts.SystemUpdate
{
    [XmlRoot(ElementName = "IgnoredDriverRequest", Namespace = null)]
    public sealed class IgnoredDriverRequest : Serialization<IgnoredDriverRequest>
    {
        [JsonProperty("packageId")]
        [XmlElement("packageId")]
        public string PackageID { get; set; }

        [JsonProperty("version")]
        [XmlElement("version")]
        public string Version { get; set; }

        [JsonProperty("pnpIds")]
        [XmlArray("pnpIds")]
        [XmlArrayItem("pnpId")]
        public List<string> PnpIds { get; set; } = new List<string>();
    }
}
