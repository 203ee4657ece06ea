namespace Common.Model
{
    /// <summary>
    /// One event as a client sends it (the payload of LogEvent and the other single-event commands). SID is
    /// the user the event belongs to; EData the event's data as JSON text.
    /// </summary>
    public class LogEventRequest
    {
        public string SID { get; set; }

        public string UserLid { get; set; }

        public string AppKey { get; set; }

        public string AppName { get; set; }

        public string AppVersion { get; set; }

        public string EventName { get; set; }

        public string EData { get; set; }

        public string EventDate { get; set; }
    }
}
