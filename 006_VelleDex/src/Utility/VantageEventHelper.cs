using System;
using System.Threading;
using Evritra.VantageService.Utilities.LogUtil;

namespace VelleDex.Utility
{
    /// <summary>
    /// Publishes whether machine fix is on through a named manual-reset event: set while on, reset while off.
    /// </summary>
    public static class VantageEventHelper
    {
        private const string EventName = @"Global\EvritraMachineFixFeatureEnabled";

        private static EventWaitHandle _event;

        public static void SetEvent(int enable)
        {
            try
            {
                var handle = LazyInitializer.EnsureInitialized(ref _event, () => new EventWaitHandle(false, EventResetMode.ManualReset, EventName));
                if (enable != 0)
                {
                    handle.Set();
                }
                else
                {
                    handle.Reset();
                }

                Logger.Info($"Machine fix event {EventName} {(enable != 0 ? "set" : "reset")}");
            }
            catch (Exception ex)
            {
                Logger.Error($"Machine fix event {EventName}: {ex.Message}");
            }
        }
    }
}
