using System.Net.NetworkInformation;

namespace ObnoRo.Features.Network
{
    public interface INetworkMonitorService
    {
        bool LastNetworkState { get; }

        bool IsNetworkAvailable();
    }

    /// <summary>
    /// Whether this machine has a network connection, as the system reports it, kept up to date on changes.
    /// </summary>
    public sealed class NetworkMonitorService : INetworkMonitorService
    {
        private NetworkMonitorService()
        {
            LastNetworkState = IsNetworkAvailable();
            NetworkChange.NetworkAvailabilityChanged += (sender, args) => LastNetworkState = args.IsAvailable;
        }

        public static NetworkMonitorService Instance { get; } = new NetworkMonitorService();

        public bool LastNetworkState { get; private set; }

        public bool IsNetworkAvailable()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }
    }
}
