/*
 * Relays network change notifications from the injected service to script as a NetworkChanged
 * event. Availability queries are answered from the service's last recorded state rather than by
 * probing the network.
 */
using System.Runtime.InteropServices;
using GarneVel.Features.Network;
using GarneVel.InjectionObject.Components.Shared;

namespace GarneVel.InjectionObject.Components
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public sealed class NetworkMonitor : EventListener
    {
        private INetworkMonitorService _networkMonitorService;

        public NetworkMonitor(INetworkMonitorService networkMonitorService)
        {
            _networkMonitorService = networkMonitorService;
            // Subscribed once in the constructor; the string payload is dispatched unchanged.
            _networkMonitorService.NetworkChanged += OnNetworkChanged;
        }

        private void OnNetworkChanged(object sender, string s)
        {
            DispatchEvent("NetworkChanged", s);
        }

        public bool IsInternetAccess()
        {
            return _networkMonitorService.LastNetworkAvailable;
        }
    }
}
