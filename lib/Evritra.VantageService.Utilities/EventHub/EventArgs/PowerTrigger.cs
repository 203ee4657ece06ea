namespace Evritra.VantageService.Utilities.EventHub.EventArgs
{
    /// <summary>
    /// What a power event reports: a power setting (AC/DC source) change, resume, suspend, shutdown, modern standby
    /// entry and exit, and the switch to low battery.
    /// </summary>
    public enum PowerTrigger
    {
        PowerSettingChange,
        SystemResume,
        SystemSuspend,
        Shutdown,
        ModernStandbyEnter,
        ModernStandbyInactive,
        SwitchToLowBattery
    }
}
