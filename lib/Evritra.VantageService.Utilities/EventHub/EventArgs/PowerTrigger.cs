namespace Evritra.VantageService.Utilities.EventHub.EventArgs
{
    /// <summary>
    /// What a power event reports: a power setting (AC/DC source) change, resume, suspend, shutdown, modern standby
    /// entry and exit, the switch to low battery, and hibernation, suspend and standby being entered.
    /// </summary>
    public enum PowerTrigger
    {
        PowerSettingChange,
        SystemResume,
        SystemSuspend,
        Shutdown,
        ModernStandbyEnter,
        ModernStandbyInactive,
        SwitchToLowBattery,
        Hibernate,
        EnterSuspend,
        EnterStandby
    }
}
