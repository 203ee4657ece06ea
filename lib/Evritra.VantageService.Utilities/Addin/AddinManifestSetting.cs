using System.Xml.Serialization;

namespace Evritra.VantageService.Utilities.Addin
{
    /// <summary>
    /// One setting of an addin's manifest; the addin reads them as AddinEnvironment.CloudSettings.
    /// </summary>
    public class AddinManifestSetting
    {
        [XmlAttribute("key")]
        public string Key { get; set; }

        [XmlText]
        public string Value { get; set; }
    }
}
