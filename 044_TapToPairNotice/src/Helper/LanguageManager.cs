/*
 * Loads the UI strings for the user's preferred Windows display language and makes them available
 * through a string indexer that bindings can use. LoadLanguage asks GetPreferredLanguage for a
 * tag, which comes from the registry first and the Win32 MUI API second. NormalizeLanguageTag
 * reduces that tag to a file base name. LoadLanguage then reads Resources/Lang/<name>.json,
 * falling back to en.json, and FlattenJson turns the nested JSON into dotted keys. After a
 * successful load it raises PropertyChanged and the static LanguageChanged event so bound text and
 * other listeners refresh. The last loaded code is kept in a static field, so a repeat call with
 * an unchanged language does nothing.
 */
using Evritra.VantageService.Utilities;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace TapToPairNotice.Helper
{
    public class LanguageManager : INotifyPropertyChanged
    {
        private static LanguageManager _instance;
        /// <summary>
        /// Maps each flattened key to its text for the current language. It is empty until the
        /// first successful load and is replaced whole on each later one.
        /// </summary>
        private Dictionary<string, string> _currentLanguageDict = new Dictionary<string, string>();
        private const uint MUI_LANGUAGE_NAME = 8;
        /// <summary>
        /// Static, so it is shared by every instance. LoadLanguage compares it with the newly
        /// detected code to decide whether to reload.
        /// </summary>
        private static string langCode;
        /// <summary>
        /// Maps lower-case tags, or their two-letter language part, to the base name of a JSON file
        /// under Resources/Lang. The values are file names, not tags: for example "es" maps to
        /// sp.json and "ko" maps to kr.json.
        /// </summary>
        private static readonly Dictionary<string, string> LangMap = new Dictionary<string, string>()
        {
            // zh-hans
            { "zh-cn", "zh-hans" },
            { "zh-sg", "zh-hans" },
            { "zh-hans", "zh-hans" },
            // zh-hant
            { "zh-hk", "zh-hant" },
            { "zh-mo", "zh-hant" },
            { "zh-tw", "zh-hant" },
            { "zh-hant", "zh-hant" },
            // en
            { "en", "en" },
            { "en-us", "en" },
            { "ar", "ar" },
            { "he", "he" },
            { "fr", "fr" },
            { "de", "gr" },
            { "it", "it" },
            { "nl", "nl" },
            { "da", "dk" },
            { "fi", "fi" },
            { "no", "no" },
            { "nb-no", "no" },
            { "sv", "sv" },
            { "pt", "po" },
            { "pt-br", "br" },
            { "tr", "tu" },
            { "es", "sp" },
            { "pl", "pl" },
            { "ru", "ru" },
            { "el", "gk" },
            { "cs", "cz" },
            { "hu", "hu" },
            { "ro", "ro" },
            { "sr", "sh" },
            { "sk", "sk" },
            { "sl", "sl" },
            { "hr", "cr" },
            { "id", "id" },
            { "uk", "ua" },
            { "ja", "ja" },
            { "ko", "kr" },
        };
        /// <summary>
        /// Static, and raised after the dictionary has been swapped. It serves code that holds no
        /// binding to the instance.
        /// </summary>
        public static event Action LanguageChanged;
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetUserPreferredUILanguages(uint dwFlags, out uint pulNumLanguages, StringBuilder pwszLanguagesBuffer, ref uint pcchLanguagesBuffer);

        public static LanguageManager Instance
        {
            get { return _instance ?? (_instance = new LanguageManager()); }
        }
        public string this[string key]
        {
            get
            {
                // A missing key comes back wrapped in exclamation marks, so key "Title" gives
                // "!Title!". Untranslated text therefore shows on screen instead of throwing.
                if (_currentLanguageDict.TryGetValue(key, out string value))
                    return value;
                return "!" + key + "!";
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void LoadLanguage()
        {
            // On the first call langCode is null, so this guard never returns.
            // GetPreferredLanguage runs again on the next line, and that second result is the one
            // used.
            if (langCode == GetPreferredLanguage() && langCode != "" && langCode != null)
            {
                return;
            }
            langCode = GetPreferredLanguage();
            // The file name is the normalized code, so a zh-TW system loads zh-hant.json.
            string langFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "Lang", langCode + ".json");

            try
            {
                // langCode keeps the detected value even when en.json is used instead. A later
                // call with the same language therefore does not retry the missing file.
                if (!File.Exists(langFile))
                {
                    langFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "Lang", "en.json");
                }

                using (StreamReader reader = new StreamReader(langFile))
                {
                    string json = reader.ReadToEnd();
                    // The dictionary is replaced only after the file has been read and parsed. A
                    // read or parse error leaves the previous strings in place and is only logged.
                    // A PropertyChanged with a null name, raised next, tells WPF bindings that
                    // every property changed, including the indexer.
                    _currentLanguageDict = FlattenJson(json);

                    // Notifying UI Language Changes
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
                    LanguageChanged?.Invoke();
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Failed to load language file: " + ex);
            }
        }

        /// <summary>
        /// Returns a normalized file code by trying sources in order. It takes the first entry of
        /// PreferredUILanguagesPending, then the first entry of PreferredUILanguages, then the
        /// first name from GetUserPreferredUILanguages, and otherwise "en". An exception in a stage
        /// is logged and the next stage is tried.
        /// </summary>
        private string GetPreferredLanguage()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop"))
                {
                    if (key != null)
                    {
                        var pending = key.GetValue("PreferredUILanguagesPending") as string[];
                        if (pending != null && pending.Length > 0)
                            return NormalizeLanguageTag(pending[0]);

                        var preferred = key.GetValue("PreferredUILanguages") as string[];
                        if (preferred != null && preferred.Length > 0)
                            return NormalizeLanguageTag(preferred[0]);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Failed to obtain the current language setting from the system registry: " + ex);
            }

            try
            {
                uint numLanguages;
                uint bufferSize = 0;
                // This first call passes a null buffer so the API reports the required size in
                // bufferSize. The second call fills a StringBuilder of that capacity, and the
                // result is split on ';' to take the first entry.
                GetUserPreferredUILanguages(MUI_LANGUAGE_NAME, out numLanguages, null, ref bufferSize);
                var buffer = new StringBuilder((int)bufferSize);
                if (GetUserPreferredUILanguages(MUI_LANGUAGE_NAME, out numLanguages, buffer, ref bufferSize))
                {
                    string[] langs = buffer.ToString().Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    if (langs.Length > 0)
                        return NormalizeLanguageTag(langs[0]);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Failed to get preferred language via API: " + ex);
            }

            return "en";
        }

        /// <summary>
        /// Trims and lower-cases the tag, then resolves Chinese by script or region, then tries an
        /// exact LangMap hit, then tries the culture's two-letter ISO language. Blank input, a tag
        /// CultureInfo rejects, or a language with no mapping all give "en". For example "pt-PT"
        /// misses the map, CultureInfo yields "pt", and that maps to po.
        /// </summary>
        private string NormalizeLanguageTag(string langTag)
        {
            if (string.IsNullOrWhiteSpace(langTag))
                return "en";

            langTag = langTag.Trim().ToLowerInvariant();

            // Every tag starting with zh lands on one of the two Chinese files. A tag with neither
            // a simplified nor a traditional marker, such as plain "zh", gets zh-hant.
            if (langTag.StartsWith("zh"))
            {
                if (langTag.Contains("hans") || langTag.Contains("cn") || langTag.Contains("sg"))
                    return "zh-hans";
                if (langTag.Contains("hant") || langTag.Contains("tw") || langTag.Contains("hk") || langTag.Contains("mo"))
                    return "zh-hant";
                return "zh-hant";
            }

            if (LangMap.TryGetValue(langTag, out string result))
                return result;

            try
            {
                var ci = new CultureInfo(langTag);
                string two = ci.TwoLetterISOLanguageName.ToLowerInvariant();
                if (LangMap.TryGetValue(two, out string result2))
                    return result2;
                LogUtil.Logger.Info("No corresponding language file was found: " + langTag);
            }
            catch { }

            return "en";
        }

        /// <summary>
        /// JObject.Parse requires an object at the root; a top-level array or plain value throws
        /// here, and LoadLanguage catches it. Leaves are collected into a new map, so a failed
        /// parse never leaves a half-filled dictionary.
        /// </summary>
        private static Dictionary<string, string> FlattenJson(string json)
        {
            var dict = new Dictionary<string, string>();
            JToken root = JObject.Parse(json);
            FlattenToken(root, dict, null);
            return dict;
        }

        /// <summary>
        /// Builds keys by joining property names with dots and array positions with [i]. For
        /// example {"a":{"b":["x","y"]}} gives a.b[0]=x and a.b[1]=y. Empty objects and arrays add
        /// no key, and a repeated path overwrites the earlier value.
        /// </summary>
        private static void FlattenToken(JToken token, Dictionary<string, string> dict, string prefix)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    foreach (JProperty child in ((JObject)token).Properties())
                    {
                        string newPrefix = string.IsNullOrEmpty(prefix) ? child.Name : $"{prefix}.{child.Name}";
                        FlattenToken(child.Value, dict, newPrefix);
                    }
                    break;

                case JTokenType.Array:
                    int index = 0;
                    foreach (JToken item in (JArray)token)
                    {
                        string newPrefix = $"{prefix}[{index}]";
                        FlattenToken(item, dict, newPrefix);
                        index++;
                    }
                    break;

                default:
                    dict[prefix] = token.ToString();
                    break;
            }
        }
    }
}
