using System.Xml.Serialization;

namespace Evritra.VantageService.Utilities.Addin
{
    /// <summary>
    /// A contract an addin serves (requests whose "contract" is this name go to the addin).
    /// </summary>
    public class AddinContract
    {
        [XmlAttribute("name")]
        public string Name { get; set; }
    }
}
