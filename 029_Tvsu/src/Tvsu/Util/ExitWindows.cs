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

        /// <summary>Starts the restart; true when the shutdown command started.</summary>
        public static bool RestartSystem()
        {
            return Run("/r /t 0");
        }

        public static bool ShutdownSystem()
        {
            return Run("/s /t 0");
        }

        private static bool Run(string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo("shutdown.exe", arguments) { UseShellExecute = false, CreateNoWindow = true }))
            {
                return process != null;
            }
        }
    }
}
