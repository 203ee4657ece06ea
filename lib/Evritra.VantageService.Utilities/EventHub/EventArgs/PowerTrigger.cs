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
        EnterStandby,
        // The system's resume notifications (critical, after suspend, automatic) are all the one resume.
        PBT_APMRESUMECRITICAL = SystemResume,
        PBT_APMRESUMESUSPEND = SystemResume,
        PBT_APMRESUMEAUTOMATIC = SystemResume
    }
}
