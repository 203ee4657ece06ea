namespace VelleDex.IssueManager
{
    /// <summary>
    /// The event types the issue manager names, as EventBase.EventTypes numbers them.
    /// </summary>
    public static class EventType
    {
        public const int Startup = ContractHandlers.EventBase.EventTypes.STARTUP_EVENT_TYPE;
    }
}
