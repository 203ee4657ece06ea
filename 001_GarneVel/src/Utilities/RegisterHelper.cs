using Microsoft.Win32;

namespace GarneVel.Utilities
{
    /// <summary>
    /// The main window's auto-hide settings beside the app's other values under HKCU\Software\Evritra\Baiying (text
    /// values, as the others): "always-show-app" ("1" keeps the window up), "auto-hide-time" (minutes before it hides).
    /// </summary>
    public static class RegisterHelper
    {
        private const string Key = @"HKEY_CURRENT_USER\Software\Evritra\Baiying";
        private const int DefaultAutoHideMinutes = 30;

        /// <summary>Until the user sets it, the window stays up: auto-hide is off by default.</summary>
        public static void DisableAutoHideInDefault()
        {
            if (Registry.GetValue(Key, "always-show-app", null) == null)
            {
                Registry.SetValue(Key, "always-show-app", "1");
            }
        }

        public static bool GetAlwaysShowAppSetting()
        {
            return Registry.GetValue(Key, "always-show-app", null)?.ToString() == "1";
        }

        public static double GetAutoHideTimeSetting()
        {
            return int.TryParse(Registry.GetValue(Key, "auto-hide-time", null)?.ToString(), out var minutes) && minutes > 0
                ? minutes
                : DefaultAutoHideMinutes;
        }
    }
}
