namespace WidgetShared.Model
{
    /// <summary>
    /// The values ProcessUtil.GetProcessStatusByName returns.
    /// </summary>
    public enum ProcessStatus
    {
        Error = -1,
        Running = 0,
        NotRunning = 1,
    }
}
