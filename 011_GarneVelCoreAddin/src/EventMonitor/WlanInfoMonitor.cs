using System;
using Evritra.VantageService.Utilities.LogUtil;
using Vanara.PInvoke;

namespace GarneVel.CoreAddin.EventMonitor
{
    /// <summary>
    /// Holds a WLAN service client session while Wi-Fi is connected (started on connect, stopped on disconnect),
    /// for the BSS list requests. Where the WLAN service does not run, no session opens and that is logged.
    /// </summary>
    public static class WlanInfoMonitor
    {
        private static readonly object Sync = new object();

        public static WlanApi.SafeHWLANSESSION Session { get; private set; }

        public static void Start()
        {
            lock (Sync)
            {
                if (Session != null)
                {
                    return;
                }

                var error = WlanApi.WlanOpenHandle(2, IntPtr.Zero, out _, out var session);
                if (error.Failed)
                {
                    Logger.Warn("WlanInfoMonitor: no WLAN session, error " + (uint)error);
                    session.Dispose();
                    return;
                }

                Session = session;
            }
        }

        public static void Stop()
        {
            lock (Sync)
            {
                Session?.Dispose();
                Session = null;
            }
        }
    }
}
