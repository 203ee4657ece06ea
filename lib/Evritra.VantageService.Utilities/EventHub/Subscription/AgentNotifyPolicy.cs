namespace Evritra.VantageService.Utilities.EventHub.Subscription
{
    /// <summary>
    /// Whom an event reaches: by default a subscriber whose host is not running is started for it; RunningOnly
    /// reaches only running subscribers; the OnBattery forms apply when the system runs on battery.
    /// </summary>
    public enum AgentNotifyPolicy
    {
        Default = 0,
        RunningOnly = 1,
        RunningOnlyOnBattery = 2,
    }
}
