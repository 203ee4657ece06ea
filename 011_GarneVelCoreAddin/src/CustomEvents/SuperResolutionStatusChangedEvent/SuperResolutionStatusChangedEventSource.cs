/*
 * Bridges firmware WMI events to the custom event hub. Start asks the firmware to begin monitoring
 * and then subscribes to its WMI event, and Stop undoes both in the same order. Each arriving
 * event triggers a new GetStatus query, whose result is published as a
 * SuperResolutionStatusChanged event.
 */
using System;
using System.Management;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities;

namespace GarneVel.CoreAddin.CustomEvents.SuperResolutionStatusChangedEvent
{
    public class SuperResolutionStatusChangedEventSource : ICustomEventSource
    {
        private SuperResolutionStatusChangedEventSource()
        {
        }

        private static readonly Lazy<SuperResolutionStatusChangedEventSource> InstanceLazy =
            new Lazy<SuperResolutionStatusChangedEventSource>(() => new SuperResolutionStatusChangedEventSource());

        public static SuperResolutionStatusChangedEventSource Instance => InstanceLazy.Value;

        public void Start()
        {
            // The boolean from StartEcMonitor is ignored, so the event subscription is attempted
            // even when monitoring did not start.
            EcManager.StartEcMonitor();
            EcManager.StartEvent(EcEventHandler);
        }

        public void Stop()
        {
            EcManager.StopEcMonitor();
            EcManager.StopEvent();
        }

        private void EcEventHandler(object sender, EventArrivedEventArgs e)
        {
            LogUtil.Logger.Info("SuperResolutionStatusChanged");
            // The status is read at the moment the event arrives, not taken from the event object.
            // A failed query therefore publishes -255.
            EventHelper.FireCustomEvent(new Event
            {
                Name = "SuperResolutionStatusChanged",
                EventArgs = new SuperResolutionStatusChangedEventArgs
                {
                    FirmwareStatus = EcManager.GetStatus()
                }.ToJson(),
                EventHashes = null
            });
        }
    }
}
