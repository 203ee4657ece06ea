namespace Common.MetricsUploader
{
    /// <summary>
    /// Watches the network for the uploader; no caller asks it anything yet.
    /// </summary>
    public interface INetworkStatusMonitor
    {
    }
}
