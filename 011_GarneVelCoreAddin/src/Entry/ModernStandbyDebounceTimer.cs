/*
 * Delays a resume action until modern standby has stayed exited for a configurable time, and drops
 * it if standby is re-entered first. A single timer starts disarmed; exiting arms it as one-shot
 * and entering disarms it.
 */
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.LogUtil;
using System;
using System.Threading;

namespace GarneVel.CoreAddin.Entry
{

    public class ModernStandbyDebounceTimer : IDisposable
    {
        private readonly Timer _timer;

        public ModernStandbyDebounceTimer(Action onExitMsb)
        {
            _timer = new Timer(_ => { onExitMsb(); }, null, Timeout.Infinite, Timeout.Infinite);
        }

        public void OnExitModernStandby()
        {
            // Every exit restarts the countdown, so several quick exits fire the action once,
            // measured from the last exit.
            _timer.Change(GetDebounceMs(), Timeout.Infinite);
        }

        public void OnEnterModernStandby()
        {
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        public void Dispose()
        {
            _timer.Dispose();
        }

        /// <summary>
        /// A missing setting, or a value that int.Parse rejects, falls back to 2000 ms.
        /// </summary>
        private static int GetDebounceMs()
        {
            try
            {
                if (AddinEnvironment.CloudSettings.TryGetValue("ExitModernStandbyDebounceMs", out var debounceStr))
                    return int.Parse(debounceStr);
            }
            catch (Exception e)
            {
                Logger.Warn(e.Message);
            }

            return 2000;
        }
    }
}
