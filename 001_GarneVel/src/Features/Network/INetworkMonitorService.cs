using System;

namespace GarneVel.Features.Network
{
    /// <summary>Network availability as NetworkMonitorService reports it.</summary>
    public interface INetworkMonitorService
    {
        event EventHandler<string> NetworkChanged;

        bool LastNetworkAvailable { get; }
    }
}
