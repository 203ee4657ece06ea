namespace Evritra.VantageService.Utilities.EventHub.EventArgs
{
    /// <summary>
    /// What a ProcessMonitorEvent tells of its process: it started or it ended.
    /// </summary>
    public enum ProcMonitorTrigger
    {
        Arrival,
        Exit,
    }
}
