/*
 * Singleton that owns a fixed list of custom event sources and starts or stops them together.
 * Start runs the loop on a thread-pool task and returns at once, while Stop runs synchronously on
 * the caller's thread.
 */
using System;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities;

namespace GarneVel.CoreAddin.CustomEvents
{
    public class CustomEvents
    {
        private static readonly Lazy<CustomEvents> InstanceLazy = new Lazy<CustomEvents>(() => new CustomEvents());

        public static CustomEvents Instance => InstanceLazy.Value;

        /// <summary>
        /// Sources start and stop in this order. The array is built when this singleton is created,
        /// which also creates each source's own singleton.
        /// </summary>
        private readonly ICustomEventSource[] _customEventSources =
        {
            SuperResolutionStatusChangedEvent.SuperResolutionStatusChangedEventSource.Instance,
            Win32AppDeployEventSource.Instance,
            BtDevicesWatcher.Instance,
            AudioMonitorEvent.AudioMonitor.Instance
        };

        private CustomEvents()
        {
        }

        public void Start()
        {
            LogUtil.Logger.Info("CustomEvents Subscribe");
            Task.Run(() =>
            {
                try
                {
                    // One try wraps the whole loop, so a source that throws keeps the sources
                    // after it from starting. The exception is only logged.
                    foreach (var eventSource in _customEventSources)
                    {
                        eventSource.Start();
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"CustomEvents:Subscribe: {ex.Message}");
                }
            });
        }

        public void Stop()
        {
            // There is no catch here, so an exception from one source's Stop reaches the caller
            // and skips the remaining sources.
            foreach (var eventSource in _customEventSources)
            {
                eventSource.Stop();
            }
        }
    }
}
