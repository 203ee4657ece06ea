namespace Evritra.VantageService.Utilities.EventHub.EventArgs
{
    /// <summary>
    /// What a power event tells, numbered as Windows numbers its power broadcasts (PBT_*) where it has one.
    /// </summary>
    public enum PowerTrigger
    {
        EnterSuspend = 4,
        EnterStandby = 5,
        Hibernate = 0x100,
    }
}
