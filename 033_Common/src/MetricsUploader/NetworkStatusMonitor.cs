namespace Common.MetricsUploader
{
    public class NetworkStatusMonitor : INetworkStatusMonitor
    {
    }
}
