/*
 * Groups the `App` entries of one `Apps` element under a numeric level that callers can select on.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config.Entity
{
    [XmlRoot("Apps")]
    public class AppGroup
    {
        [XmlAttribute("level")]
        public int Level { get; set; }

        [XmlElement("App")]
        public List<AppComponent> Apps { get; set; }
    }
}
