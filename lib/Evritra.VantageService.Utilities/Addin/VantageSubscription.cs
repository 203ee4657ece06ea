using System.Xml.Serialization;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.Utilities.Addin
{
    /// <summary>
    /// subscription.xml: the addins a developer machine subscribes to besides the config's.
    /// </summary>
    [XmlRoot("VantageSubscription")]
    public class VantageSubscription : Serialization<VantageSubscription>
    {
        [XmlArray("Addins")]
        [XmlArrayItem("Addin")]
        public UpdateComponent[] Addins { get; set; } = new UpdateComponent[0];
    }
}
