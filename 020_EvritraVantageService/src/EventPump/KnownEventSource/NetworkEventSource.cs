using System;
using System.Net.NetworkInformation;
using Evritra.VantageService.Utilities.EventHub.EventArgs;

namespace Evritra.VantageService.EventPump.KnownEventSource
{
    /// <summary>
    /// Fires NetworkChangeEvent when this machine's network addresses or availability change.
    /// </summary>
    internal class NetworkEventSource : IKnownEventSource
    {
        private static readonly Lazy<NetworkEventSource> InstanceLazy = new Lazy<NetworkEventSource>(() => new NetworkEventSource());

        public static NetworkEventSource Instance => InstanceLazy.Value;

        public void Start()
        {
            NetworkChange.NetworkAddressChanged += OnChanged;
            NetworkChange.NetworkAvailabilityChanged += OnChanged;
        }

        public void Stop()
        {
            NetworkChange.NetworkAddressChanged -= OnChanged;
            NetworkChange.NetworkAvailabilityChanged -= OnChanged;
        }

        private static void OnChanged(object sender, EventArgs e)
        {
            EventPump.Instance.FireEvent(new Event { Name = "NetworkChangeEvent", EventArgs = new NetworkChangeEventArgs().ToJson() });
        }
    }
}
