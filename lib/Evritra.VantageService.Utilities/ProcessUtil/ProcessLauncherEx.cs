using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Evritra.VantageService.Utilities.ProcessUtil
{
    /// <summary>
    /// ProcessLauncher that can also start a program as the owner of a running process (its token). Like
    /// ProcessLauncher, off Windows there is no token: the program starts as the service's own user.
    /// </summary>
    public sealed class ProcessLauncherEx : IDisposable
    {
        private const uint TokenAssignPrimary = 0x0001, TokenDuplicate = 0x0002, TokenQuery = 0x0008;

        private readonly ProcessLauncher _launcher = new ProcessLauncher();

        /// <summary>
        /// The token of the process's owner (the caller closes it), or zero when there is none to be had.
        /// </summary>
        public static IntPtr GetAssignProcessToken(Process process)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return IntPtr.Zero;
            }

            return OpenProcessToken(process.Handle, TokenAssignPrimary | TokenDuplicate | TokenQuery, out var token) ? token : IntPtr.Zero;
        }

        public Process LaunchUserProcess(string exe, string arguments, string workingDirectory, bool interactive, bool waitForExit)
        {
            return _launcher.LaunchUserProcess(exe, arguments, workingDirectory, interactive, waitForExit);
        }

        public Process LauncProcessOnUserToken(string exe, string arguments, IntPtr token, string workingDirectory, bool interactive, bool waitForExit)
        {
            return _launcher.LaunchUserProcess(exe, arguments, workingDirectory, interactive, waitForExit);
        }

        public void Dispose()
        {
            _launcher.Dispose();
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);
    }
}
