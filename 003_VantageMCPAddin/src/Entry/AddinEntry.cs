/*
 * Add-in entry point that the host discovers through MEF as an IAddin. Requests are passed to
 * RequestDispatcher together with their progress callback, and each system event callback forwards
 * its arguments one-to-one to the method of the same name on EventDispatcher. The class keeps no
 * state of its own, so behaviour changes belong in the two dispatchers.
 */
using System;
using GarneVel.Addin;
using Evritra.VantageService.Utilities;
using VantageMCPAddin.Entry.Dispatcher;
using Evritra.VantageService.Utilities.Contract;
using System.ComponentModel.Composition;
using Evritra.VantageService.Utilities.Addin;
using VantageMCPAddin.Entry;

namespace VantageMCPAddin.Entry
{
    /// <summary>
    /// The Export attribute is what lets MEF composition find and create this class as an IAddin
    /// implementation.
    /// </summary>
    [Export(typeof(IAddin))]
    public class AddinEntry : AddinBase
    {
        static AddinEntry()
        {
        }

        /// <summary>
        /// Identity string the add-in reports to the host.
        /// </summary>
        public override string Name => "VantageMCPAddin";

        /// <summary>
        /// The request and callback are passed on unchanged; RequestDispatcher turns unknown
        /// commands and exceptions into responses.
        /// </summary>
        public override Response HandleRequest(Request req,System.Action<Response> progressCallback)
        {
            return RequestDispatcher.HandleRequest(req,progressCallback);
        }

        /// <summary>
        /// This and each following override only forwards its event arguments to EventDispatcher.
        /// </summary>
        public override void OnAppxDeploymentEvent(EventHub.EventArgs.AppxDeploymentEventArgs eventArgs)
        {
            EventDispatcher.OnAppxDeploymentEvent(eventArgs);
        }

        public override void OnRegistryChange(EventHub.EventArgs.RegistryChangeEventArgs eventArgs)
        {
            EventDispatcher.OnRegistryChange(eventArgs);
        }

        public override void OnProcMonEvent(EventHub.EventArgs.ProcessMonitorEventArgs eventArgs)
        {
            EventDispatcher.OnProcMonEvent(eventArgs);
        }

        public override void OnCustomEvents(EventHub.EventArgs.Event e)
        {
            EventDispatcher.OnCustomEvents(e);
        }

        public override void OnDeviceChange(EventHub.EventArgs.DeviceChangeEventArgs eventArgs)
        {
            EventDispatcher.OnDeviceChange(eventArgs);
        }

        public override void OnNetworkChange(EventHub.EventArgs.NetworkChangeEventArgs eventArgs)
        {
            EventDispatcher.OnNetworkChange(eventArgs);
        }

        public override void OnPowerEvent(EventHub.EventArgs.PowerEventArgs eventArgs)
        {
            EventDispatcher.OnPowerEvent(eventArgs);
        }

        public override void OnSchedulerEvent(EventHub.EventArgs.ScheduleEventArgs eventArgs)
        {
            EventDispatcher.OnSchedulerEvent(eventArgs);
        }

        public override void OnSessionChange(EventHub.EventArgs.SessionChangeEventArgs eventArgs)
        {
            EventDispatcher.OnSessionChange(eventArgs);
        }

        public override void OnWlanEvent(EventHub.EventArgs.WlanEventArgs eventArgs)
        {
            // WLAN events follow the same forwarding pattern as the other events.
            EventDispatcher.OnWlanEvent(eventArgs);
        }

    }
}
