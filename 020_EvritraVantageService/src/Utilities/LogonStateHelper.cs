/*
 * Keeps a manual-reset event that blocks WaitForUserLogon until a user session exists. If OOBE is
 * not complete when the class is first used, a background thread polls every three seconds until
 * OOBE is done and a session token can be obtained, then sets the event. Later, UserLoggedOn sets
 * the event when both conditions hold, and UserLoggedOut or WaitForUserLogon reset it when no
 * session token is available. If OOBE was already complete at startup, no thread runs, so only
 * UserLoggedOn can release waiters.
 */
namespace Evritra.VantageService.Utilities
{
    using System;
    using System.Runtime.InteropServices;
    using System.Threading;
    using Evritra.VantageService.Utilities.ProcessUtil;

    public static class LogonStateHelper
    {
        /// <summary>
        /// Manual reset: once set, every waiter passes until something resets it.
        /// </summary>
        private static readonly ManualResetEvent UserLogonEvent;

        static LogonStateHelper()
        {
            UserLogonEvent = new ManualResetEvent(initialState: false);
            if (!IsOobeCompleted())
            {
                UserLogonEvent.Reset();
                LogUtil.Logger.Warn("OOBE NOT COMPLETED YET, starting the OOBE monitor Thread");
                // As a background thread, the monitor does not keep the process alive if the user
                // never logs on.
                var monitorThread = new Thread(MonitorOobeCompleteThread)
                {
                    Name = "MonitorOOBECompleteThread",
                    IsBackground = true
                };
                monitorThread.Start();
            }
        }

        public static void WaitForUserLogon()
        {
            if (!IsUserLoggedOn())
            {
                // The reset makes sure a set state left from an earlier session cannot let the
                // caller through while no one is logged on.
                UserLogonEvent.Reset();
            }

            // This blocks with no timeout until UserLoggedOn or the monitor thread sets the event.
            UserLogonEvent.WaitOne();
        }

        public static void UserLoggedOut()
        {
            if (!IsUserLoggedOn())
            {
                UserLogonEvent.Reset();
            }
        }

        public static bool UserLoggedOn()
        {
            // The event is set only when both hold; a false result leaves the event unchanged.
            if (IsOobeCompleted() && IsUserLoggedOn())
            {
                UserLogonEvent.Set();
                return true;
            }

            return false;
        }

        private static void MonitorOobeCompleteThread()
        {
            while (true)
            {
                try
                {
                    if (IsOobeCompleted() && IsUserLoggedOn())
                    {
                        LogUtil.Logger.Trace("OOBE Completed! firing UserLogonEvent.");
                        UserLogonEvent.Set();
                        break;
                    }

                    Thread.Sleep(3000);
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Error(e.Message);
                }
            }
        }

        private static bool IsOobeCompleted()
        {
            var res = NativeMethods.OOBEComplete(out var isOobeComplete);
            // True only if the API call succeeded and it reported OOBE as complete.
            return res && isOobeComplete;
        }

        private static bool IsUserLoggedOn()
        {
            var sessionTokenHandle = IntPtr.Zero;
            // Only whether a token can be obtained matters, so a token that is obtained is closed
            // right away.
            var result = ProcessLauncher.GetUserSessionToken(ref sessionTokenHandle, activeUserOnly: false);
            if (result == true)
            {
                NativeMethods.CloseHandle(sessionTokenHandle);
                return true;
            }

            return false;
        }

        private static class NativeMethods
        {
            [DllImport("Kernel32.dll", SetLastError = false, CallingConvention = CallingConvention.StdCall)]
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            public static extern bool OOBEComplete(out bool isOobeComplete);

            [DllImport("kernel32.dll", SetLastError = true)]
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            public static extern bool CloseHandle(IntPtr handle);
        }
    }
}
