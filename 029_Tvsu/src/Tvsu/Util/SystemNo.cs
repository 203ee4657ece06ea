using System;
using System.Diagnostics;
using System.IO;
using Evritra.VantageService.Utilities;

namespace Tvsu.Util
{
    /// <summary>
    /// Runs a helper program of the engine (&lt;name&gt;.exe in the addin's folder) with a command and waits for it.
    /// The answer is its exit code: a program that ran in time and exited with a non-zero code says "no".
    /// </summary>
    public class SystemNo
    {
        public bool LaunchSystemNoProcess(string name, string arguments, int timeoutMs)
        {
            string exe = Path.Combine(Tvsu.Environment.EnvironmentManager.InstallDirectory, name + ".exe");
            if (!ProcessLauncher.ValidateExecutable(exe))
            {
                LogUtil.Logger.Info("SystemNo: " + exe + " is missing or not trusted.");
                return false;
            }
            try
            {
                using (var process = Process.Start(new ProcessStartInfo(exe, arguments) { UseShellExecute = false, CreateNoWindow = true }))
                {
                    if (!process.WaitForExit(timeoutMs))
                    {
                        LogUtil.Logger.Info("SystemNo: " + name + " did not answer in time.");
                        return false;
                    }
                    return process.ExitCode != 0;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("SystemNo: " + ex.Message);
                return false;
            }
        }
    }
}
