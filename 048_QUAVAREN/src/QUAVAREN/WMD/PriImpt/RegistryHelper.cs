/*
 * Wraps reads, writes, deletes and existence checks on registry values. Each helper opens its key
 * through OpenKey in the 64-bit view of a chosen hive, local machine by default, and disposes the
 * key after use. A missing key or a SecurityException becomes null, false or an empty array
 * instead of an exception; other exceptions reach the caller.
 */
using System.Security;
using Microsoft.Win32;

namespace QUAVAREN.WMD.PriImpt
{
    // 辅助类，简化注册表操作
    public class RegistryHelper
    {
        public static object GetValue(string keyPath, string valueName, RegistryHive hive = RegistryHive.LocalMachine)
        {
            try
            {
                using (var key = OpenKey(keyPath, hive, false))
                {
                    return key?.GetValue(valueName);
                }
            }
            catch (SecurityException)
            {
                return null;
            }
        }

        /// <summary>
        /// Opens the key writable but never creates it, so a missing key returns false.
        /// </summary>
        public static bool SetValue(string keyPath, string valueName, object value,
            RegistryValueKind valueKind, RegistryHive hive = RegistryHive.LocalMachine)
        {
            try
            {
                using (var key = OpenKey(keyPath, hive, true))
                {
                    if (key != null)
                    {
                        key.SetValue(valueName, value, valueKind);
                        return true;
                    }
                }
                return false;
            }
            catch (SecurityException)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true whenever the key exists, whether or not the value was there; the check
        /// first avoids the exception DeleteValue throws for a missing value.
        /// </summary>
        public static bool DeleteValue(string keyPath, string valueName, RegistryHive hive = RegistryHive.LocalMachine)
        {
            try
            {
                using (var key = OpenKey(keyPath, hive, true))
                {
                    if (key != null)
                    {
                        // 检查值是否存在
                        if (key.GetValue(valueName) != null)
                            key.DeleteValue(valueName);
                        return true;
                    }
                }
                return false;
            }
            catch (SecurityException)
            {
                return false;
            }
        }

        public static bool KeyExists(string keyPath, RegistryHive hive = RegistryHive.LocalMachine)
        {
            try
            {
                using (var key = OpenKey(keyPath, hive, false))
                {
                    return key != null;
                }
            }
            catch (SecurityException)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns an empty array, never null, when the key is missing or access is denied.
        /// </summary>
        public static string[] GetSubKeyNames(string keyPath, RegistryHive hive = RegistryHive.LocalMachine)
        {
            try
            {
                using (var key = OpenKey(keyPath, hive, false))
                {
                    return key?.GetSubKeyNames() ?? new string[0];
                }
            }
            catch (SecurityException)
            {
                return new string[0];
            }
        }

        private static RegistryKey OpenKey(string keyPath, RegistryHive hive, bool writable)
        {
            try
            {
                // Registry64 gives a 32-bit process the same keys a 64-bit one sees instead of the
                // redirected 32-bit view; OpenSubKey returns null for a missing path.
                var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
                return baseKey?.OpenSubKey(keyPath, writable);
            }
            catch (SecurityException)
            {
                return null;
            }
        }

    }
}
