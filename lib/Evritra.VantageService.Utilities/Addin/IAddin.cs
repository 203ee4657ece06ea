using System;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;

namespace GarneVel.Addin
{
    /// <summary>
    /// What the addin host finds through MEF (<c>[Export(typeof(IAddin))]</c>) and calls.
    /// </summary>
    public interface IAddin
    {
        string Name { get; }

        Response HandleRequest(Request req, Action<Response> progressCallback);

        void OnSessionChange(SessionChangeEventArgs eventArgs);

        void OnUnDelayedSessionChangeEvent(SessionChangeEventArgs eventArgs);

        void OnPowerEvent(PowerEventArgs eventArgs);

        void OnAppxDeploymentEvent(AppxDeploymentEventArgs eventArgs);

        void OnRegistryChange(RegistryChangeEventArgs eventArgs);

        void OnProcMonEvent(ProcessMonitorEventArgs eventArgs);

        void OnCustomEvents(Event e);

        void OnDeviceChange(DeviceChangeEventArgs eventArgs);

        void OnNetworkChange(NetworkChangeEventArgs eventArgs);

        void OnSchedulerEvent(ScheduleEventArgs eventArgs);

        void OnWlanEvent(WlanEventArgs eventArgs);

        void OnExiting();
    }
}
