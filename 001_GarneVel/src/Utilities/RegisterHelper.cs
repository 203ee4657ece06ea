using Microsoft.Win32;

namespace GarneVel.Utilities
{
    /// <summary>
    /// The main window's auto-hide settings under HKCU\Software\Evritra\Baiying: AlwaysShowApp (1 keeps the window),
    /// AutoHideTime (minutes before it hides itself).
    /// </summary>
    public static class RegisterHelper
    {
        private const string Key = @"HKEY_CURRENT_USER\Software\Evritra\Baiying";
        private const int DefaultAutoHideMinutes = 30;

        /// <summary>On the first start, the window is set to stay (auto-hide off) unless a setting exists.</summary>
        public static void DisableAutoHideInDefault()
        {
            if (Registry.GetValue(Key, "AlwaysShowApp", null) == null)
            {
                Registry.SetValue(Key, "AlwaysShowApp", 1, RegistryValueKind.DWord);
            }
        }

        public static bool GetAlwaysShowAppSetting()
        {
            return Registry.GetValue(Key, "AlwaysShowApp", 0) is int value && value == 1;
        }

        public static double GetAutoHideTimeSetting()
        {
            return Registry.GetValue(Key, "AutoHideTime", DefaultAutoHideMinutes) is int minutes && minutes > 0 ? minutes : DefaultAutoHideMinutes;
        }
    }
}
