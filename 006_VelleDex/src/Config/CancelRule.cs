namespace VelleDex.Config
{
    /// <summary>
    /// Scans of a policy are matched by the event metadata value MatchCondition names (e.g. AppExeName); an event
    /// CancelEventSource (e.g. AppExit) with the same value cancels them.
    /// </summary>
    public class CancelRule
    {
        public string MatchCondition { get; set; }

        public string CancelEventSource { get; set; }
    }
}
