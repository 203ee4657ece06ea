using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.EventHub.Contract
{
    /// <summary>
    /// A notice an event led to: its kind and the event's trigger. Kept (as JSON) where a policy records the notice it
    /// showed, so the same notice is not shown twice.
    /// </summary>
    public class Notification
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("eventData")]
        public NotificationEventData EventData { get; set; }

        /// <summary>The kind of notice the system-update policy shows.</summary>
        public static string ASU_Policy() => "ASU_Policy";

        /// <summary>Whether two notices are of one kind and event trigger (false when either is absent).</summary>
        public static bool Compare(Notification first, Notification second)
        {
            return first != null && second != null && first.Type == second.Type && first.EventData?.Trigger == second.EventData?.Trigger;
        }
    }

    /// <summary>The event a notice came from.</summary>
    public class NotificationEventData
    {
        [JsonProperty("trigger")]
        public string Trigger { get; set; }
    }
}
