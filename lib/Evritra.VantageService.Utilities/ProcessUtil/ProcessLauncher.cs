using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Evritra.VantageService.Utilities.LogUtil;

namespace Evritra.VantageService.Utilities.ProcessUtil
{
    /// <summary>
    /// Starts helper programs for the service. On Windows a service runs apart from the users' sessions and finds
    /// the logged-on user through the terminal services; elsewhere the service runs in its user's own session, which
    /// is then the session programs start in. Returns null when a program cannot be started.
    /// </summary>
    public class ProcessLauncher : IDisposable
    {
        private static readonly bool OnWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;

        private bool _showWindow = true;

        public static uint GetLoggedInUserSessionId()
        {
            return OnWindows ? WTSGetActiveConsoleSessionId() : (uint)Process.GetCurrentProcess().SessionId;
        }

        /// <summary>
        /// True when a user is logged on; on Windows the token of that user's session is handed out (the caller
        /// closes it), elsewhere no token is needed to act as the session's user and the handle stays zero.
        /// </summary>
        public static bool GetUserSessionToken(ref IntPtr token, bool activeUserOnly)
        {
            if (!OnWindows)
            {
                token = IntPtr.Zero;
                return true;
            }

            try
            {
                return WTSQueryUserToken(GetLoggedInUserSessionId(), out token);
            }
            catch (Exception e)
            {
                Logger.Warn("GetUserSessionToken: " + e.Message);
                return false;
            }
        }

        public void DisableShowWindowFlags()
        {
            _showWindow = false;
        }

        public Process LaunchUserProcessOnSession(string exe, string arguments, uint sessionId, string workingDirectory,
            bool waitForExit, bool interactive)
        {
            var process = Start(exe, arguments, workingDirectory, interactive && _showWindow);
            if (waitForExit)
            {
                process?.WaitForExit();
            }

            return process;
        }

        public Process LaunchProcess(string exe, string arguments, bool waitForExit)
        {
            var process = Start(exe, arguments, null, false);
            if (waitForExit)
            {
                process?.WaitForExit();
            }

            return process;
        }

        public Process LaunchUserProcess(string exe, string arguments)
        {
            return LaunchUserProcessOnSession(exe, arguments, GetLoggedInUserSessionId(), null, false, true);
        }

        /// <summary>
        /// interactive before waitForExit: callers launch with (…, true, false) and then wait for the program themselves
        /// (025) or look for it running (013).
        /// </summary>
        public Process LaunchUserProcess(string exe, string arguments, string workingDirectory, bool interactive, bool waitForExit)
        {
            return LaunchUserProcessOnSession(exe, arguments, GetLoggedInUserSessionId(), workingDirectory, waitForExit, interactive);
        }

        public void Dispose()
        {
        }

        private static Process Start(string exe, string arguments, string workingDirectory, bool showWindow)
        {
            try
            {
                return Process.Start(new ProcessStartInfo(exe, arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = !showWindow,
                    WorkingDirectory = workingDirectory ?? string.Empty,
                });
            }
            catch (Exception e)
            {
                Logger.Warn($"Launch {exe} {arguments}: {e.Message}");
                return null;
            }
        }

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);
    }
}
