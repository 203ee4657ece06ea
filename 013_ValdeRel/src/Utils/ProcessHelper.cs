using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace ValdeRel.Utils
{
    /// <summary>
    /// A scope in which this thread acts as the owner of the named running process (so per-user folders are that
    /// user's); Dispose reverts. Without such a process, or off Windows (where the addin runs as its user), the
    /// thread stays as it is.
    /// </summary>
    public class ProcessHelper : IDisposable
    {
        private const uint TokenQuery = 0x0008, TokenDuplicate = 0x0002, TokenImpersonate = 0x0004;

        private readonly WindowsImpersonationContext _context;

        public ProcessHelper(string processName)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return;
            }

            var process = Process.GetProcessesByName(processName).FirstOrDefault();
            if (process != null && OpenProcessToken(process.Handle, TokenQuery | TokenDuplicate | TokenImpersonate, out var token))
            {
                try
                {
                    _context = WindowsIdentity.Impersonate(token);
                }
                finally
                {
                    CloseHandle(token);
                }
            }
        }

        public void Dispose()
        {
            _context?.Undo();
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
