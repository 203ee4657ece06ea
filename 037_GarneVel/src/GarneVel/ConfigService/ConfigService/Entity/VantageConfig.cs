using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Evritra.VantageService.ContractHandler.DeviceFilter.Hypothesis.Roll;
using Evritra.VantageService.Utilities.Jsonlogic.Model;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace GarneVel.ConfigService.ConfigService.Entity
{
    /// <summary>
    /// The cloud config (signed XML, or the built-in one): the apps it serves, the component versions offered and
    /// to whom, and settings. Later entries for the same name win.
    /// </summary>
    [XmlRoot("VantageConfig")]
    public class VantageConfig : Serialization<VantageConfig>
    {
        [XmlAttribute("genTime")]
        public string GenTime { get; set; }

        [XmlArray("SupportedApps")]
        [XmlArrayItem("App")]
        public string[] SupportedApps { get; set; }

        [XmlArray("Components")]
        [XmlArrayItem("Component")]
        public AbRollOutComponent[] Components { get; set; } = new AbRollOutComponent[0];

        [XmlArray("Settings")]
        [XmlArrayItem("Setting")]
        public ConfigSetting[] Settings { get; set; } = new ConfigSetting[0];

        /// <summary>
        /// The addins offered to this machine.
        /// </summary>
        public string[] GetApplicableAddins(DefaultFilterDataDict data)
        {
            return Components.Where(c => !c.IsService && c.Applicable(data)).Select(c => c.Name).Distinct().ToArray();
        }

        /// <summary>
        /// Per component name, the last version offered to this machine whose roll-out draw falls within its percent.
        /// </summary>
        public Dictionary<string, AbRollOutComponent> GetOtaCandidates(DefaultFilterDataDict data)
        {
            var candidates = new Dictionary<string, AbRollOutComponent>();
            using (var random = new SecuredRandomGenerator())
            {
                foreach (var component in Components.Where(c => c.Applicable(data)))
                {
                    if (random.Next(100) < component.Percent)
                    {
                        candidates[component.Name] = component;
                    }
                }
            }

            return candidates;
        }

        /// <summary>
        /// The settings that apply to this machine, by name.
        /// </summary>
        public Dictionary<string, string> GetSettings(DefaultFilterDataDict data)
        {
            var settings = new Dictionary<string, string>();
            foreach (var setting in Settings.Where(s => s.Applicable(data)))
            {
                settings[setting.Name] = setting.Value;
            }

            return settings;
        }
    }
}
