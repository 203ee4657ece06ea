using System.Diagnostics;
using System.Runtime.InteropServices;

namespace GarneVel.Utilities
{
    /// <summary>The shell's memory: its own and its WebView2 processes' working sets, and trimming them.</summary>
    public static class MemoryUsageHelper
    {
        [DllImport("psapi.dll")]
        private static extern bool EmptyWorkingSet(IntPtr hProcess);

        /// <summary>Working set of the shell and its WebView2 processes, in bytes.</summary>
        public static long GetVantageShellMemoryUsage()
        {
            long total = Process.GetCurrentProcess().WorkingSet64;
            foreach (var process in global::Utilities.ProcessUtil.GetVantageWebView2Processes())
            {
                try
                {
                    total += process.WorkingSet64;
                }
                catch (Exception)
                {
                    // The process ended meanwhile.
                }
            }
            return total;
        }

        /// <summary>Collects garbage and trims the shell's working set.</summary>
        public static void FreeVantageMemory()
        {
            try
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                EmptyWorkingSet(Process.GetCurrentProcess().Handle);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("FreeVantageMemory: " + ex.Message);
            }
        }
    }
}
