using System.Collections.Generic;

namespace Common.Model
{
    /// <summary>
    /// The payload of LogCompositedEvent: one app's events of any kind, for one user.
    /// </summary>
    public class LogEventByBatchRequest
    {
        public string SID { get; set; }

        public string AppKey { get; set; }

        public string AppName { get; set; }

        public string AppVersion { get; set; }

        public List<EventCategory> EventData { get; set; }
    }
}
