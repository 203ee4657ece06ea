using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace Evritra.VantageService.Utilities.WinRTHelper
{
    /// <summary>
    /// Store-app facts of this system: the package family of a process (null for a process that is not a packaged
    /// app, or where the system has no packages) and whether Windows runs in S mode.
    /// </summary>
    public static class WinRtUtil
    {
        private const int AppModelErrorNoPackage = 15700;

        public static string GetPackageFamilyName(uint pid)
        {
            try
            {
                using (var process = Process.GetProcessById((int)pid))
                {
                    var length = 0u;
                    if (GetPackageFamilyName(process.Handle, ref length, null) == AppModelErrorNoPackage)
                    {
                        return null;
                    }

                    var name = new StringBuilder((int)length);
                    return GetPackageFamilyName(process.Handle, ref length, name) == 0 ? name.ToString() : null;
                }
            }
            catch (Exception)
            {
                // No such process, or no package support on this system.
                return null;
            }
        }

        /// <summary>
        /// S mode is on when the code integrity policy requires signed store apps.
        /// </summary>
        public static bool IsSmode()
        {
            try
            {
                return Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\CI\Policy", "SkuPolicyRequired", 0) is int value
                       && value == 1;
            }
            catch (Exception)
            {
                return false;
            }
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetPackageFamilyName(IntPtr process, ref uint length, StringBuilder name);
    }
}
