using System.Windows;
using ElbeVo.Interfaces.Models;
using Microsoft.Win32;

namespace GarneVel.Utilities
{
    /// <summary>
    /// The app's theme: the user's choice (Default follows Windows' AppsUseLightTheme), high contrast from the system;
    /// OnThemeChanged tells the effective change.
    /// </summary>
    public sealed class ThemeManager
    {
        private const string PersonalizeKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
        private ThemeMode _themeMode = ThemeMode.Default;

        public static ThemeManager Instance { get; } = new ThemeManager();

        public event Action<ThemeMode> OnThemeChanged;

        public ThemeMode ThemeMode
        {
            get => _themeMode;
            set
            {
                _themeMode = value;
                ApplyTheme();
            }
        }

        public bool IsHighContrast => SystemParameters.HighContrast;

        public bool IsLightTheme => _themeMode == ThemeMode.Light
                                    || (_themeMode == ThemeMode.Default && !(Registry.GetValue(PersonalizeKey, "AppsUseLightTheme", 1) is int light && light == 0));

        public void Initialize()
        {
            SystemEvents.UserPreferenceChanged += (_, e) =>
            {
                if (e.Category == UserPreferenceCategory.General || e.Category == UserPreferenceCategory.Accessibility)
                {
                    ApplyTheme();
                }
            };
        }

        public void ApplyTheme()
        {
            OnThemeChanged?.Invoke(IsLightTheme ? ThemeMode.Light : ThemeMode.Dark);
        }
    }
}
