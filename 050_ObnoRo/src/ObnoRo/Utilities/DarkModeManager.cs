using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.RegistryUtil;

namespace ObnoRo.Utilities
{
    /// <summary>
    /// Whether the user's apps run in the dark theme (Windows' AppsUseLightTheme set to 0).
    /// </summary>
    public static class DarkModeManager
    {
        private const string PersonalizeKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

        public static bool IsDarkMode { get; private set; }

        public static void InitDarkMode()
        {
            IsDarkMode = new RegistryHelper().QueryValue(PersonalizeKey, "AppsUseLightTheme", true) == "0";
            LogUtil.Logger.Info($"Dark mode: {IsDarkMode}");
        }
    }
}
