/*
 * Defines the command names of the Vantage.SmartScenarioAddin contract and the XML model that
 * Config.DeserializeDispatchConfigs loads. The DispatcherConfigs root holds DefaultOn machine-type
 * codes and Feature elements. Each feature holds child entries that tie a registry path and key to
 * a contract, a get command and value maps. Lookups match the path ignoring case but the key
 * exactly.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Linq;
using System.Windows.Forms;

namespace SmartScenarioAddin
{
    /// <summary>
    /// Every command name here is a key in RequestDispatcher.ContractHandlerMap, so requests must
    /// use these exact, case-sensitive strings.
    /// </summary>
    public class ContractConstants
    {
        public const string ContractName = "Vantage.SmartScenarioAddin";
        public const string GetAbility = "GetAbility";
        public const string GetSceneStatus = "GetSceneStatus";
        public const string SetSceneMode = "SetSceneMode";
        public const string ResetScene = "ResetScene";
        public const string RecogPause = "RecogPause";
        public const string RecogRestore = "RecogRestore";
        public const string GetCurrentProfile = "GetCurrentProfile";
        public const string AutomationTest = "AutomationTest";
        public const string UninstallReset = "UninstallReset";
        public const string CloseTips = "CloseTips";
        public const string SetDispatch = "SetDispatch";

    }
    
    [XmlRoot("DispatcherConfigs")]
    public class DispatcherConfigs
    {
        [XmlArray("DefaultOn")]
        [XmlArrayItem("MTCode")]
        public List<string> DefaultOnMTCodes { get; set; }

        /// <summary>
        /// Feature elements sit directly under the root with no wrapper; the initializer keeps the
        /// list non-null when none appear.
        /// </summary>
        [XmlElement("Feature")]
        public List<FeatureConfig> Features { get; set; } = new List<FeatureConfig>();

        /// <summary>
        /// Returns the first feature, in document order, that owns a child whose Path matches
        /// ignoring case and whose Key matches exactly, or null. Example: path "hkcu\software\x"
        /// matches a child Path "HKCU\Software\X".
        /// </summary>
        public FeatureConfig GetFeatureConfigByInfo(string path, string key)
        {
            FeatureConfig ret = null;
            foreach (var featureConfig in Features)
            {
                var childConfig = featureConfig.ChildFeatureList.FirstOrDefault(p => p.Path.ToUpper() == path.ToUpper() && p.Key == key);
                if (childConfig != null)
                {
                    ret = featureConfig;
                    break;
                }
            }
            return ret;
        }
    }

    public class FeatureConfig
    {
        [XmlAttribute("Name")]
        public string Name { get; set; }
        [XmlAttribute("SEPlugin")]
        public bool SEPlugin { get; set; }

        [XmlElement("ChildFeatureConfigs")]
        public List<ChildFeatureConfigs> ChildFeatureList { get; set; }

        /// <summary>
        /// Uses the same matching rule as GetFeatureConfigByInfo but returns the matching child
        /// itself, or null.
        /// </summary>
        public ChildFeatureConfigs GetChildFeatureConfigs(string path, string key)
        {
            return ChildFeatureList.FirstOrDefault(p => p.Path.ToUpper() == path.ToUpper() && p.Key == key);
        }
    }

    public class ChildFeatureConfigs
    {
        [XmlAttribute("Name")]
        public string Name { get; set; }
        [XmlAttribute("Contract")]
        public string Contract { get; set; }
        [XmlAttribute("Path")]
        public string Path { get; set; }
        [XmlAttribute("Key")]
        public string Key { get; set; }
        [XmlAttribute("Availability")]
        public int Availability { get; set; } = 2;

        [XmlAttribute("IgnoreDisableDispatch")]
        public string IgnoreDisableDispatch { get; set; }

        [XmlElement("AbilityCommand")]
        public string AbilityCommand { get; set; }

        [XmlElement("AbilityCondition")]
        public string AbilityCondition { get; set; }

        [XmlElement("GetCommand")]
        public Command GetCommand { get; set; }

        /// <summary>
        /// ValueMap elements repeat directly under the child, each with Value and VValue attributes
        /// and SetCommond and SetParams child elements.
        /// </summary>
        [XmlElement("ValueMap")]
        public List<SetValueMap> ValueMap { get; set; }
    }

    public class SetValueMap
    {
        [XmlAttribute("Value")]
        public string Value { get; set; }
        [XmlElement("SetCommond")]
        public string SetCommond { get; set; }
        [XmlElement("SetParams")]
        public string SetParams { get; set; }
        [XmlAttribute("VValue")]
        public string VValue { get; set; }
    }

    public class KVPair
    {
        [XmlAttribute("K")]
        public string K { get; set; }
        [XmlAttribute("V")]
        public string V { get; set; }
    }

    public class Command
    {
        [XmlAttribute("Name")]
        public string Name { get; set; }
        [XmlAttribute("Field")]
        public string Field { get; set; }
        /// <summary>
        /// With no XML attribute, this list serializes as a ValueMap wrapper of KVPair items, each
        /// with K and V attributes.
        /// </summary>
        public List<KVPair> ValueMap { get; set; } = new List<KVPair>();
    }
}
