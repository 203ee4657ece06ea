/*
 * Entry point the host loads as an add-in. The class is exported for composition as IAddin and
 * reports a fixed name. It passes each request to RequestDispatcher and each host event to the
 * matching EventDispatcher method. It holds no state of its own; the work happens in the two
 * dispatchers.
 */
using System;
using System.ComponentModel.Composition;
using ThinkSpectrumAddin.Common;
using ThinkSpectrumAddin.Entry.Dispatcher;
using GarneVel.Addin;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;

namespace ThinkSpectrumAddin.Entry
{
    [Export(typeof(IAddin))]
    public class AddinEntry : AddinBase
    {
        static AddinEntry()
        {
            // Runs once, before the type is first used, so the process is set to per-monitor V2
            // DPI awareness before any request or event is handled.
            PInvokeHelper.SetPerMonitorV2DPIAwareness();
        }

        public override string Name { get { return "ThinkSpectrumAddin"; } }

        public override Response HandleRequest (Request req, Action<Response> progressCallback)
       {
            // The progress callback is passed through unchanged. The on-change display-settings
            // command uses it to send intermediate responses while it waits.
            return RequestDispatcher.HandleRequest(req, progressCallback);
        }
        
        #region event handling

        public override void OnAppxDeploymentEvent (AppxDeploymentEventArgs eventArgs)
        {
            EventDispatcher.OnAppxDeploymentEvent (eventArgs);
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
            EventDispatcher.OnNetworkChange(eventArgs);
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
            // Of the forwarded events, only session changes do any work in EventDispatcher. Logon
            // and unlock trigger the capability check that starts the monitor.
            EventDispatcher.OnSessionChange(eventArgs);
        }

        public override void OnWlanEvent(WlanEventArgs eventArgs)
        {
            EventDispatcher.OnWlanEvent(eventArgs);
        }

        #endregion
    }
}
