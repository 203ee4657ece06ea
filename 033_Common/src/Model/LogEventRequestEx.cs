namespace Common.Model
{
    /// <summary>
    /// An event with what the addin decides about it: its kind, whether personal data is to be trimmed, its log
    /// tag, and for an immediate event whether it was sent before it was stored (PrePost) and with what result.
    /// </summary>
    public class LogEventRequestEx : LogEventRequest
    {
        public bool AutoTrimPii { get; set; }

        public EventType EventType { get; set; }

        public string Tag { get; set; }

        public bool PrePost { get; set; }

        public bool PrePostSuccess { get; set; }
    }
}
