using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.EventHub.EventArgs
{
    /// <summary>
    /// An event as the event hub carries it: its name and its arguments as JSON.
    /// </summary>
    public class Event : Serialization<Event>
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("eventArgs")]
        public string EventArgs { get; set; }

        /// <summary>
        /// What subscriptions this event reaches (<see cref="Subscription.SubArgs.EventSubArgs.GetEventHashes"/>): a
        /// scheduled task's run by its task name, any other event by its name.
        /// </summary>
        public string[] GetEventHashes()
        {
            return EventHashes ?? (Name == "ScheduleEvent"
                ? new[] { Subscription.SubArgs.ScheduleSubArgs.HashOf(ScheduleEventArgs.FromJson(EventArgs)?.TaskName) }
                : new[] { Name });
        }

        /// <summary>
        /// The subscriptions the event reaches when its sender names them; null for those of its name.
        /// </summary>
        [JsonProperty("eventHashes")]
        public string[] EventHashes { get; set; }
    }
}
