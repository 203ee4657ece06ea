using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Evritra.VantageService.Utilities.EventHub.Subscription;
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.Addin
{
    /// <summary>
    /// AddinManifest.xml of an installed addin (&lt;AddinRootFolder&gt;\&lt;Name&gt;\AddinManifest.xml, its files in
    /// &lt;Name&gt;\&lt;Version&gt;): the contracts it serves, how its host runs, the events it subscribes to, and
    /// the settings the cloud gives it.
    /// </summary>
    [XmlRoot("AddinManifest")]
    public class AddinManifest : UpdateComponent
    {
        [XmlArray("Contracts")]
        [XmlArrayItem("Contract")]
        public AddinContract[] Contracts { get; set; } = new AddinContract[0];

        [XmlAttribute("isElevatedAddin")]
        public bool IsElevatedAddin { get; set; }

        [XmlAttribute("interactive")]
        public bool Interactive { get; set; }

        [XmlAttribute("runAs")]
        public RunAs RunAs { get; set; }

        [XmlAttribute("noShowWindowFlags")]
        public bool NoShowWindowFlags { get; set; }

        [XmlAttribute("armReady")]
        public bool ArmReady { get; set; }

        [XmlAttribute("prefer32Bit")]
        public bool Prefer32Bit { get; set; }

        [XmlAttribute("fromSecondaryServer")]
        public bool FromSecondaryServer { get; set; }

        [XmlArray("EventSubscriptions")]
        [XmlArrayItem("EventSubscription")]
        public EventSubscription[] EventSubscriptions { get; set; }

        [XmlArray("EventUnSubscriptions")]
        [XmlArrayItem("EventSubscription")]
        public EventSubscription[] EventUnSubscriptions { get; set; }

        [XmlArray("Settings")]
        [XmlArrayItem("Setting")]
        public AddinManifestSetting[] Settings { get; set; }

        /// <summary>
        /// The settings as key and value (a later duplicate key wins).
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public Dictionary<string, string> SettingsMap =>
            (Settings ?? new AddinManifestSetting[0]).GroupBy(s => s.Key).ToDictionary(g => g.Key, g => g.Last().Value);

        public new static AddinManifest FromXml(string xml)
        {
            return SerializeUtil.Serialization<AddinManifest>.FromXml(xml);
        }
    }
}
