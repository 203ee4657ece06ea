using System.Diagnostics;

namespace Tvsu.Util
{
    /// <summary>
    /// Restarts or shuts down the machine (through the system's shutdown command) after installs that need it.
    /// </summary>
    public static class ExitWindows
    {
        /// <summary>Whether an install asked for a restart.</summary>
        public static bool BNeedReboot { get; set; }

        public static void RestartSystem()
        {
            Run("/r /t 0");
        }

        public static void ShutdownSystem()
        {
            Run("/s /t 0");
        }

        private static void Run(string arguments)
        {
            using (Process.Start(new ProcessStartInfo("shutdown.exe", arguments) { UseShellExecute = false, CreateNoWindow = true }))
            {
            }
        }
    }
}
