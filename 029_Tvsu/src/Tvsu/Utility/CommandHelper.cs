using System;
using System.Diagnostics;
using System.IO;
using Evritra.VantageService.Utilities;

namespace Tvsu.Utility
{
    /// <summary>Starts the update agent program (SUAgent.exe in the addin's folder) with a command.</summary>
    public static class CommandHelper
    {
        public static bool StartSUAgent(string command)
        {
            string exe = Path.Combine(Tvsu.Environment.EnvironmentManager.InstallDirectory, "SUAgent.exe");
            if (!Tvsu.Util.ProcessLauncher.ValidateExecutable(exe))
            {
                LogUtil.Logger.Info("StartSUAgent: not started, " + exe + " is missing or not trusted.");
                return false;
            }
            try
            {
                Process.Start(new ProcessStartInfo(exe, command) { UseShellExecute = false })?.Dispose();
                return true;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("StartSUAgent: " + ex.Message);
                return false;
            }
        }
    }
}
