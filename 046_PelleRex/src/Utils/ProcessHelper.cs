using System;

namespace PelleRex.Utils
{
    public class ProcessHelper : IDisposable
    {
        public bool SwitchResult { get; set; }
        /// <summary>
        /// Impersonates the active console session's user on this thread. SwitchResult tells
        /// whether that took effect, and Dispose reverts either way.
        /// </summary>
        public ProcessHelper()
        {
            int sessionID = WindowsApiHelper.WTSGetActiveConsoleSessionId();
            IntPtr ptr = IntPtr.Zero;
            bool isSwitched = WindowsApiHelper.WTSQueryUserToken(sessionID, out ptr);
            SwitchResult = WindowsApiHelper.ImpersonateLoggedOnUser(ptr);
        }

        public void Dispose()
        {
            WindowsApiHelper.RevertToSelf();
        }
    }
}
