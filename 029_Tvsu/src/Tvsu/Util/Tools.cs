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
