using System;
using Evritra.VantageService.Utilities.ProcessUtil;

namespace GarneVel.SystemUpdateAddin
{
    /// <summary>
    /// Starts a program in the logged-on user's session (not waiting for it).
    /// </summary>
    public static class InteropsHelper
    {
        public static bool CreateProcess(string exePath, string workingDirectory, string arguments)
        {
            try
            {
                using (var launcher = new ProcessLauncher())
                {
                    return launcher.LaunchUserProcess(exePath, arguments, workingDirectory, true, false) != null;
                }
            }
            catch (Exception e)
            {
                Logger.Warn($"CreateProcess {exePath}: {e.Message}");
                return false;
            }
        }
    }
}
