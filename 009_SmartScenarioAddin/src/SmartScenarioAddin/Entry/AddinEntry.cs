/*
 * Exported through MEF as an IAddin so the host can find this addin by type. Requests go to
 * RequestDispatcher.HandleRequest with the progress callback passed on unchanged. Each event
 * override forwards its arguments to the EventDispatcher handler of the same name, and no state is
 * kept here.
 */
using GarneVel.Addin;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;

using System;
using System.ComponentModel.Composition;

using SmartScenarioAddin.Entry.Dispatcher;

namespace SmartScenarioAddin.Entry
{
    [Export(typeof(IAddin))]
    public class AddinEntry : AddinBase
    {
        public override string Name => "SmartScenarioAddin";
        public override Response HandleRequest(Request req, Action<Response> progressCallback)
        {
            // RequestDispatcher catches any exception a handler throws and returns it as an error
            // Response, so it does not leave this call.
            return RequestDispatcher.HandleRequest(req, progressCallback);
        }

        public override void OnAppxDeploymentEvent(AppxDeploymentEventArgs eventArgs) { EventDispatcher.OnAppxDeploymentEvent(eventArgs); }
        public override void OnRegistryChange(RegistryChangeEventArgs eventArgs) { EventDispatcher.OnRegistryChange(eventArgs); }
        public override void OnProcMonEvent(ProcessMonitorEventArgs eventArgs) { EventDispatcher.OnProcMonEvent(eventArgs); }
        public override void OnCustomEvents(Event e) { EventDispatcher.OnCustomEvents(e); }

        public override void OnDeviceChange(DeviceChangeEventArgs eventArgs) { EventDispatcher.OnDeviceChange(eventArgs); }
        public override void OnNetworkChange(NetworkChangeEventArgs eventArgs) { EventDispatcher.OnNetworkChange(eventArgs); }
        public override void OnPowerEvent(PowerEventArgs eventArgs) { EventDispatcher.OnPowerEvent(eventArgs); }
        public override void OnSchedulerEvent(ScheduleEventArgs eventArgs) { EventDispatcher.OnSchedulerEvent(eventArgs); }
        public override void OnSessionChange(SessionChangeEventArgs eventArgs) { EventDispatcher.OnSessionChange(eventArgs); }
        public override void OnWlanEvent(WlanEventArgs eventArgs) { EventDispatcher.OnWlanEvent(eventArgs); }
    }
}
