using System;
using Microsoft.Win32;

namespace Tvt.Util
{
    /// <summary>
    /// Registry reads and deletes by root key, path and value name; failures give null or false.
    /// </summary>
    public static class RegistryUtilities
    {
        public enum REGUTIL_KEYS
        {
            LocalMachine,
        }

        /// <summary>The string value, or null when the key or value is missing or unreadable.</summary>
        public static string ReadSZ(REGUTIL_KEYS root, string keyPath, string valueName)
        {
            try
            {
                using (var key = Open(root, false).OpenSubKey(keyPath))
                {
                    return key?.GetValue(valueName)?.ToString();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Deletes a value; true when it is gone afterwards. <paramref name="use32BitView"/> picks the 32-bit view.</summary>
        public static bool DeleteRegName(REGUTIL_KEYS root, string keyPath, string valueName, bool use32BitView)
        {
            try
            {
                using (var key = Open(root, use32BitView).OpenSubKey(keyPath, true))
                {
                    key?.DeleteValue(valueName, false);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static RegistryKey Open(REGUTIL_KEYS root, bool use32BitView) =>
            RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, use32BitView ? RegistryView.Registry32 : RegistryView.Default);
    }
}
