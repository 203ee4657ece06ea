namespace Common.Model
{
    /// <summary>
    /// How an event is handled: normal and immediate events need the user's opt-in, the enforced kinds use
    /// the enforced allow-list instead; an immediate event is sent at once as well as stored.
    /// </summary>
    public enum EventType
    {
        NormalEvent,
        ImmediateEvent,
        EnforcedEvent,
        EnforcedAutoTrimPiiEvent,
        FullPackageEvent,
    }
}
