/*
 * Exports a single add-in to the host through MEF as an IAddin and keeps no state of its own:
 * every request and every host event is handed straight to the static RequestDispatcher or
 * EventDispatcher. The static constructor runs before the class is first used and asks the add-in
 * environment to keep the add-in alive. Network changes are routed to
 * EventDispatcher.OnNetworkChangeHandle, the method that holds the connectivity logic, not to the
 * empty OnNetworkChange.
 */
using System;
using System.ComponentModel.Composition;
using GarneVel.Addin;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using ValdeRel.Entry.Dispatcher;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.LogUtil;

namespace ValdeRel.Entry
{
    /// <summary>
    /// MEF finds the add-in by this export contract, so removing or retyping the attribute stops
    /// the host from loading the class.
    /// </summary>
    [Export(typeof(IAddin))]
    public class AddinEntry : AddinBase
    {
        /// <summary>
        /// Runs once per process before any instance or static member is used, so the keep-alive
        /// request is made before the first request or event arrives.
        /// </summary>
        static AddinEntry()
        {
            AddinEnvironment.RequestKeepAlive();
        }

        public override string Name
        {
            // A fixed name; every instance reports the same value.
            get { return "ValdeRel"; }
        }

        public override Response HandleRequest(Request req, Action<Response> progressCallback)
        {
            // The dispatcher's response is returned unchanged, and progressCallback is passed
            // through so progress reports come from the dispatcher's handlers.
            return RequestDispatcher.HandleRequest(req, progressCallback);
        }

        public override void OnAppxDeploymentEvent(AppxDeploymentEventArgs eventArgs)
        {
            EventDispatcher.OnAppxDeploymentEvent(eventArgs);
        }

        public override void OnRegistryChange(RegistryChangeEventArgs eventArgs)
        {
            EventDispatcher.OnRegistryChange(eventArgs);
        }

        public override void OnProcMonEvent(ProcessMonitorEventArgs eventArgs)
        {
            EventDispatcher.OnProcMonEvent(eventArgs);
        }

        public override void OnCustomEvents(Event e)
        {
            EventDispatcher.OnCustomEvents(e);
        }

        public override void OnDeviceChange(DeviceChangeEventArgs eventArgs)
        {
            EventDispatcher.OnDeviceChange(eventArgs);
        }

        public override void OnNetworkChange(NetworkChangeEventArgs eventArgs)
        {
            EventDispatcher.OnNetworkChangeHandle(eventArgs);
        }

        public override void OnPowerEvent(PowerEventArgs eventArgs)
        {
            EventDispatcher.OnPowerEvent(eventArgs);
        }

        public override void OnSchedulerEvent(ScheduleEventArgs eventArgs)
        {
            EventDispatcher.OnSchedulerEvent(eventArgs);
        }

        public override void OnSessionChange(SessionChangeEventArgs eventArgs)
        {
            EventDispatcher.OnSessionChange(eventArgs);
        }

        public override void OnWlanEvent(WlanEventArgs eventArgs)
        {
            EventDispatcher.OnWlanEvent(eventArgs);
        }
    }
}
