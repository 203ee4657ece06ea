/*
 * A named deployment zone that carries its own filter and one group of apps.
 */
using System.Xml.Serialization;

namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config.Entity
{
    public class UpdateSubscription : FilterAble
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlElement("Apps")]
        public AppGroup AppGroup { get; set; }
    }
}
