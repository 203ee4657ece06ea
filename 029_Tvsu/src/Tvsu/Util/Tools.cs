using System;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using Evritra.VantageService.Utilities;
using Tvsu.Beans;

namespace Tvsu.Util
{
    /// <summary>Small helpers of the engine.</summary>
    public static class Tools
    {
        public static Update[] JoinLists(Update[] first, Update[] second)
        {
            return (first ?? new Update[0]).Concat(second ?? new Update[0]).ToArray();
        }

        /// <summary>Whether this is Windows 8 or 8.1 (NT 6.2 or 6.3).</summary>
        public static bool IsWin8()
        {
            var os = System.Environment.OSVersion;
            return os.Platform == PlatformID.Win32NT && os.Version.Major == 6 && (os.Version.Minor == 2 || os.Version.Minor == 3);
        }

        public static bool IsNetworkAvailable()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }

        /// <summary>Whether the companion app (process Vantage or EvritraVantage) runs.</summary>
        public static bool IsVantage3Running()
        {
            return Process.GetProcessesByName("Vantage").Concat(Process.GetProcessesByName("EvritraVantage")).Any();
        }

        /// <summary>Ends the engine's environment: the application is disabled, so the process leaves.</summary>
        public static void SUExitEnvironment()
        {
            LogUtil.Logger.Info("SUExitEnvironment: the engine exits.");
            Evritra.VantageService.Utilities.Addin.AddinEnvironment.Exit();
        }
    }
}
