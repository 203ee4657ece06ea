namespace UsageReminder.Strings
{
    using System;
    using System.Globalization;
    using System.Resources;
    using System.Threading;
    using Evritra.VantageService.Utilities.LogUtil;

    /// <summary>
    /// String Loader
    /// </summary>
    public class StringLoader
    {
        /// <summary>
        /// Gets resource manager and fallback to English on failed
        /// </summary>
        public static ResourceManager CurrentResourceManager
        {
            get
            {
                return Resources.ResourceManager;
            }
        }

        /// <summary>
        /// Set locale
        /// </summary>
        public static void SetCulture()
        {
            try
            {
                // GetCountryAndLanguage can return an empty string; new CultureInfo("") gives the
                // invariant culture rather than throwing.
                var locale = GetCountryAndLanguage();
                CultureInfo targetLoc = new CultureInfo(locale);
                // Both the formatting culture and the UI culture are set, and only on the calling
                // thread.
                Thread.CurrentThread.CurrentCulture = targetLoc;
                Thread.CurrentThread.CurrentUICulture = targetLoc;
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.Level.Warning, "Recommneded Notifications StringLoader: Unable to load locale. Error message: " + ex.Message);
            }
        }

        /// <summary>
        /// Gets string based on key
        /// </summary>
        /// <param name="key">string key</param>
        /// <returns>string value</returns>
        public static string GetString(string key)
        {
            try
            {
                // Lookups use the thread UI culture set by SetCulture; a missing key returns null,
                // not an empty string.
                var value = CurrentResourceManager.GetString(key);
                return value;
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.Level.Warning, "Recommneded Notifications StringLoader: Unable to load resource manager. Error message: " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Compute the application language & locale from two letter country and language codes.
        /// Format: [languageCode]-[countryCode]
        /// </summary>
        /// <returns>language code</returns>
        internal static string GetCountryAndLanguage()
        {
            string retVal = string.Empty;
            try
            {
                // Reads the current thread culture, so calling this after SetCulture sees the
                // already mapped value.
                string locale = CultureInfo.CurrentCulture.Name;

                // locale is in the form of [languageCode]-[countryCode]
                if (!string.IsNullOrWhiteSpace(locale))
                {
                    // RFC 5646: special handling for simplified & traditional for zh, shd map zh-CN, zh-HK and zh-TW to correct comps language code
                    // chs = zh-Hans
                    // int = zh-Hans
                    // cht = zh-Hant
                    if (locale.StartsWith("zh-", StringComparison.OrdinalIgnoreCase))
                    {
                        // Prefix matching, so "zh-CN" and any longer tag that starts with it both
                        // map to "zh-hans".
                        if (locale.StartsWith("zh-cn", StringComparison.OrdinalIgnoreCase))
                        {
                            retVal = "zh-hans";
                        }
                        else if (locale.StartsWith("zh-tw", StringComparison.OrdinalIgnoreCase) || locale.StartsWith("zh-hk", StringComparison.OrdinalIgnoreCase))
                        {
                            retVal = "zh-hant";
                        }
                        else
                        {
                            retVal = locale;
                        }
                    }
                    else if (locale.Equals("pt-br", StringComparison.OrdinalIgnoreCase))
                    {
                        retVal = locale;
                    }
                    else if (locale.StartsWith("no", StringComparison.OrdinalIgnoreCase))
                    {
                        retVal = "nb";
                    }
                    else
                    {
                        string[] parts = locale.Split('-');
                        if (parts != null && parts.Length >= 1)
                        {
                            // Split always returns at least one element, so parts[0] is never null
                            // here.
                            retVal = parts[0] ?? locale;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.Level.Warning, "Recommended Notifications : Exception while getting country and language. Error message: " + ex.Message);
            }

            return retVal;
        }
    }
}
