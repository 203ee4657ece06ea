using System.Xml.Serialization;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.EventHub.Subscription
{
    /// <summary>
    /// A subscriber's wish to receive an event: the event's name, whether it is delivered at once (NoDelay) or
    /// when the service grants execution, whom it reaches, and the event's own arguments as JSON (which
    /// schedules, which values, ...).
    /// </summary>
    public class EventSubscription : Serialization<EventSubscription>
    {
        [XmlAttribute("name")]
        [JsonProperty("name")]
        public string Name { get; set; }

        [XmlAttribute("noDelay")]
        [JsonProperty("noDelay")]
        public bool NoDelay { get; set; }

        [XmlAttribute("notifyPolicy")]
        [JsonProperty("notifyPolicy")]
        public AgentNotifyPolicy NotifyPolicy { get; set; }

        /// <summary>
        /// Whether the subscriber asked for its own notify policy rather than taking the default.
        /// </summary>
        [XmlAttribute("adoptedNotifyPolicy")]
        [JsonProperty("adoptedNotifyPolicy")]
        public bool AdoptedNotifyPolicy { get; set; }

        [XmlElement("SubscriptionArgs")]
        [JsonProperty("subscriptionArgs")]
        public string SubscriptionArgsJson { get; set; }

        /// <summary>
        /// The arguments as the event asks for them: the schedules of a ScheduleEvent subscription, else the event
        /// by its name.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public SubArgs.EventSubArgs EventSubArgs =>
            Name == "ScheduleEvent"
                ? (SubArgs.EventSubArgs)(string.IsNullOrEmpty(SubscriptionArgsJson) ? null : JsonConvert.DeserializeObject<SubArgs.ScheduleSubArgs>(SubscriptionArgsJson)) ?? new SubArgs.ScheduleSubArgs()
                : new SubArgs.CustomEventSubArgs { EventName = Name };
    }
}
