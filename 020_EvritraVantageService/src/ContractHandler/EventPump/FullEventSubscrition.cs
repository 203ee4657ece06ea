using System.Xml.Serialization;
using Evritra.VantageService.Utilities.EventHub.Subscription;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.ContractHandler.EventPump
{
    /// <summary>
    /// All subscriptions of one subscriber, as kept in &lt;ServiceConfigRoot&gt;\EventPump\&lt;addin&gt;.xml.
    /// </summary>
    public class FullEventSubscrition : Serialization<FullEventSubscrition>
    {
        [XmlArray("EventSubscriptions")]
        [XmlArrayItem("EventSubscription")]
        public EventSubscription[] EventSubscriptions { get; set; }
    }
}
