using System;
using Evritra.VantageService.Utilities;
using Microsoft.Win32;

namespace DeviceSettingsHeartbeatAddin.Entry
{
    /// <summary>
    /// The daily menu refresh: the device filter's hypothesis group SmartFeatureMetricsAndMenuUpdate decides whether
    /// the smart-feature menu item is shown (per-user value MenuItem, 1 or 0, beside the heartbeat's day stamps).
    /// The refresh stamps the day it ran, which AddinEntry's gate reads.
    /// </summary>
    public static class MenuUpdate
    {
        internal const string RegValMenuItem = "MenuItem";

        public static void CheckMenuStatus()
        {
            bool? show = Hypothesis.Query("SmartFeatureMetricsAndMenuUpdate");
            LogUtil.Logger.Info($"CheckMenuStatus: {show?.ToString() ?? "no answer"}");
            using (var key = Registry.CurrentUser.CreateSubKey(Helper.REGKEY_HEARTBEAT_ADDIN))
            {
                if (show.HasValue)
                {
                    key.SetValue(RegValMenuItem, show.Value ? 1 : 0, RegistryValueKind.DWord);
                }

                key.SetValue(Helper.REGVAL_LAST_MENU_UPDATE_TIME, (DateTime.Now - new DateTime(1970, 1, 1)).Ticks / TimeSpan.TicksPerSecond, RegistryValueKind.QWord);
                key.Flush();
            }
        }
    }
}
