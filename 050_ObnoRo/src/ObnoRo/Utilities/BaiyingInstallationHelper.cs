using System.Diagnostics;
using System.IO;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.RegistryUtil;
using WidgetShared.Utilities;

namespace ObnoRo.Utilities
{
    /// <summary>
    /// Starts the Baiying client (ElbeVo.exe, as its auto-start entry names it) when it is not running; the
    /// start goes through ProcessUtil, so an untrusted file is not started.
    /// </summary>
    public static class BaiyingInstallationHelper
    {
        private const string RunKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run";
        private const string BaiyingName = "ElbeVo";

        public static void StartBaiyingIfNotRunning()
        {
            if (Process.GetProcessesByName(BaiyingName).Length != 0)
            {
                return;
            }

            var exePath = new RegistryHelper().QueryValue(RunKey, BaiyingName, true)?.Trim('"');
            if (string.IsNullOrWhiteSpace(exePath))
            {
                LogUtil.Logger.Info("Baiying is not installed for this user.");
                return;
            }

            ProcessUtil.StartProcess(Path.GetDirectoryName(exePath), exePath);
        }
    }
}
