namespace Common.Model
{
    /// <summary>
    /// One event of a batch; its data may be JSON text or any JSON value.
    /// </summary>
    public class EventCategory
    {
        public object EData { get; set; }

        public string EventName { get; set; }

        public string EventDate { get; set; }

        public string UserLid { get; set; }

        public bool AutoTrimPii { get; set; }

        public EventType EventType { get; set; }
    }
}
