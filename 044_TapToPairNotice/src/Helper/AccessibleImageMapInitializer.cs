/*
 * Maps image file names to localized text for accessibility. Initialize fills a case-insensitive
 * keyword table, and GetTextForImage returns the text of the first keyword found in the file name,
 * or null when none matches.
 */
using System;
using System.Collections.Generic;

using TapToPairNotice.Helper;

namespace TapToPairNotice.Helper
{
    public static class AccessibleImageMapInitializer
    {
        private static readonly Dictionary<string, string> _keywordMap = new(StringComparer.OrdinalIgnoreCase);
        public static void Initialize()
        {
            _keywordMap.Clear();
            _keywordMap["FailIcon_"] = LanguageManager.Instance["MatchingWindow.MatchingFailed"];
        }

        public static string GetTextForImage(string imageUri)
        {
            if (string.IsNullOrEmpty(imageUri))
                return null;
            string fileNameNoExt = System.IO.Path.GetFileNameWithoutExtension(imageUri);

            foreach (var kvp in _keywordMap)
            {
                // The match is a case-insensitive substring test on the name without directory or
                // extension. For example, "Assets/FailIcon_Dark.png" becomes "FailIcon_Dark",
                // which contains "FailIcon_", so the matching-failed text is returned.
                if (fileNameNoExt.IndexOf(kvp.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return kvp.Value;
                }
            }
            return null;
        }
    }
}
