using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;
using Evritra.VantageService.Utilities;

namespace TapToPairNotice.Helper
{
    public static class ThemeManager
    {
        /// <summary>
        /// DetectSystemTheme never returns Undefined, so the first ApplyTheme call always goes on
        /// to load a dictionary.
        /// </summary>
        private static ProgramTheme _currentTheme = ProgramTheme.Undefined;

        private static readonly Dictionary<ProgramTheme, string> ThemeFileMap = new Dictionary<ProgramTheme, string>
        {
            { ProgramTheme.Light,  "Themes/Light.xaml" },
            { ProgramTheme.Dark,  "Themes/Dark.xaml" },
            { ProgramTheme.ContrastNight,  "Themes/HighContrast.Night.xaml" },
            { ProgramTheme.ContrastAquatic,  "Themes/HighContrast.Aquatic.xaml" },
            { ProgramTheme.ContrastDesert,  "Themes/HighContrast.Desert.xaml" },
            { ProgramTheme.ContrastDusk,  "Themes/HighContrast.Dusk.xaml" },
        };

        /// <summary>
        /// Each key is tested as a substring of the lower-cased CurrentTheme path. Both the named
        /// themes and the hc-prefixed names are listed. The case-insensitive comparer affects only
        /// key lookup, not that Contains test.
        /// </summary>
        private static readonly Dictionary<string, ProgramTheme> HighContrastKeywordMap = new Dictionary<string, ProgramTheme>(StringComparer.OrdinalIgnoreCase)
        {
            { "nightsky", ProgramTheme.ContrastNight },
            { "aquatic",  ProgramTheme.ContrastAquatic },
            { "desert",   ProgramTheme.ContrastDesert },
            { "dusk",     ProgramTheme.ContrastDusk },

            { "hc2", ProgramTheme.ContrastNight },
            { "hcblack",  ProgramTheme.ContrastAquatic },
            { "hcwhite",  ProgramTheme.ContrastDesert },
            { "hc1",      ProgramTheme.ContrastDusk },
        };

        public static ProgramTheme CurrentTheme => _currentTheme;
        public static event Action<ProgramTheme> ThemeChanged;

        private const string RegistryPersonalizePath = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
        private const string RegistryAppsUseLightTheme = "AppsUseLightTheme";
        private const string RegistryThemeCurrent = @"Software\Microsoft\Windows\CurrentVersion\Themes";

        public static ProgramTheme DetectSystemTheme()
        {
            // In high contrast mode the light or dark app setting is ignored. A missing key, or a
            // path that matches no keyword, gives ContrastNight.
            if (SystemParameters.HighContrast)
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryThemeCurrent))
                {
                    var rawTheme = key?.GetValue("CurrentTheme") as string ?? "";
                    var lower = rawTheme.ToLowerInvariant();

                    foreach (var kv in HighContrastKeywordMap)
                    {
                        if (lower.Contains(kv.Key))
                            return kv.Value;
                    }
                }

                return ProgramTheme.ContrastNight;
            }
            else
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryPersonalizePath))
                {
                    var value = key?.GetValue(RegistryAppsUseLightTheme);
                    // An AppsUseLightTheme of 0 means dark, and any other integer, such as 1,
                    // means light. A missing or non-integer value falls through to Light.
                    if (value is int intValue)
                        return intValue == 0 ? ProgramTheme.Dark : ProgramTheme.Light;
                }
            }

            return ProgramTheme.Light;
        }

        public static void ApplyTheme()
        {
            var newTheme = DetectSystemTheme();
            if (newTheme == CurrentTheme) return;

            // The cache is updated before loading. If the load fails, the catch overwrites it with
            // Light.
            _currentTheme = newTheme;

            if (!ThemeFileMap.TryGetValue(newTheme, out var themeFile))
                return;

            var appResource = Application.Current.Resources;

            // Walks backwards so that RemoveAt does not shift entries not yet visited. Every known
            // theme dictionary is removed, not only the current one, so repeated calls do not
            // stack themes.
            for (int i = appResource.MergedDictionaries.Count - 1; i >= 0; i--)
            {
                var dict = appResource.MergedDictionaries[i];
                if (dict.Source != null && ThemeFileMap.Values.Any(p =>
                        dict.Source.OriginalString.EndsWith(p, StringComparison.OrdinalIgnoreCase)))
                {
                    appResource.MergedDictionaries.RemoveAt(i);
                }
            }

            try
            {
                // Setting Source loads the XAML at once, so a missing or broken file throws here
                // and is handled below.
                var themeDict = new ResourceDictionary { Source = new Uri(themeFile, UriKind.Relative) };
                appResource.MergedDictionaries.Add(themeDict);
            }
            catch (Exception ex)
            {
                // Falls back to Light.xaml and logs the file that failed.
                _currentTheme = ProgramTheme.Light;
                ThemeFileMap.TryGetValue(_currentTheme, out var defaultThemeFile);
                appResource.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri(defaultThemeFile, UriKind.Relative) });

                LogUtil.Logger.Error($"ThemeApplicationFailed: {themeFile} {ex.Message}");
            }

            // This is also raised after a fallback, with Light as the theme.
            ThemeChanged?.Invoke(CurrentTheme);
        }
    }
}
