using System;
using System.Runtime.InteropServices;

namespace PelleRex
{
    public class WindowsApiHelper
    {
        /// <summary>
        /// Matches by title only, since a null class matches any class. Returns IntPtr.Zero when no
        /// window matches.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "FindWindow")]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// The return value tells whether the window was previously disabled, not whether the call
        /// succeeded.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "EnableWindow")]
        public static extern bool EnableWindow(IntPtr hWnd, bool enable);

        /// <summary>
        /// 获取当前处于Session状态的用户的Token
        /// </summary>
        [DllImport("wtsapi32.dll", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = false)]
        public static extern bool WTSQueryUserToken(int sessionId, out IntPtr Token);

        /// <summary>
        /// 获取当前Session的ID
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = false)]
        public static extern int WTSGetActiveConsoleSessionId();

        /// <summary>
        /// Impersonation applies only to the calling thread, so RevertToSelf must run on that same
        /// thread.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = false)]
        public static extern bool ImpersonateLoggedOnUser(IntPtr hToken);

        [DllImport("advapi32.dll", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = false)]
        public static extern bool RevertToSelf();
    }
}
