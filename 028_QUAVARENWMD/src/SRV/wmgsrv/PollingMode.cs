namespace QUAVAREN.WMD.SRV.wmgsrv
{
    /// <summary>How the current access point's score reaches its listener: polled at an interval, or on signal events.</summary>
    public enum PollingMode
    {
        Polling = 0,
        EventTrigger = 1
    }
}
