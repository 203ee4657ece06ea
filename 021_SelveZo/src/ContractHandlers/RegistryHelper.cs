/*
 * Reads and writes 32-bit DWORD values in the Windows registry from one full path string whose
 * first segment names the hive. Both public methods split the path at the first backslash and map
 * the hive name through GetRootKey. Reading then opens the subkey, and writing opens or creates
 * it. Every failure is reported as -1 or false instead of being thrown: a path with no backslash,
 * an unknown hive, a missing key or value, a value of another kind, or any exception.
 */
using Microsoft.Win32;
using System;

namespace SelveZo.ContractHandlers
{
    internal class RegistryHelper
    {
        public static int ReadRegistryDWordValue(string registryPath, string valueName)
        {
            try
            {
                // A split limited to two parts keeps the rest of the path intact, so
                // "HKEY_LOCAL_MACHINE\A\B" gives "HKEY_LOCAL_MACHINE" and "A\B". A bare hive name
                // gives one part and is rejected.
                string[] parts = registryPath.Split(new[] { '\\' }, 2);
                if (parts.Length < 2)
                {
                    return -1;
                }

                string rootKeyName = parts[0];
                string subKeyPath = parts[1];

                RegistryKey rootKey = GetRootKey(rootKeyName);
                if (rootKey == null)
                {
                    return -1;
                }

                // Opened read-only and disposed by the using block; the static root key itself is
                // not disposed.
                using (RegistryKey key = rootKey.OpenSubKey(subKeyPath))
                {
                    if (key == null)
                    {
                        return -1;
                    }

                    object value = key.GetValue(valueName);
                    if (value == null)
                    {
                        return -1;
                    }

                    // Kind is checked after existence, so a string or QWORD value under this name
                    // is rejected rather than converted.
                    if (key.GetValueKind(valueName) != RegistryValueKind.DWord)
                    {
                        return -1;
                    }

                    return Convert.ToInt32(value);
                }
            }
            catch
            {
                // Also covers a null path, whose Split throws, and access-denied errors.
                return -1;
            }
        }

        public static bool WriteRegistryDWordValue(string registryPath, string valueName, int value)
        {
            try
            {
                string[] parts = registryPath.Split(new[] { '\\' }, 2);
                if (parts.Length < 2)
                {
                    return false;
                }

                string rootKeyName = parts[0];
                string subKeyPath = parts[1];

                RegistryKey rootKey = GetRootKey(rootKeyName);
                if (rootKey == null)
                {
                    return false;
                }

                // CreateSubKey returns an existing key or creates any missing keys along the path,
                // opened for writing.
                using (RegistryKey key = rootKey.CreateSubKey(subKeyPath))
                {
                    if (key == null)
                    {
                        return false;
                    }

                    key.SetValue(valueName, value, RegistryValueKind.DWord);
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        private static RegistryKey GetRootKey(string rootKeyName)
        {
            // ToUpper makes the hive match case-insensitive. Short forms such as "HKCU" match no
            // case and yield null.
            switch (rootKeyName.ToUpper())
            {
                case "HKEY_CLASSES_ROOT":
                    return Registry.ClassesRoot;
                case "HKEY_CURRENT_USER":
                    return Registry.CurrentUser;
                case "HKEY_LOCAL_MACHINE":
                    return Registry.LocalMachine;
                case "HKEY_USERS":
                    return Registry.Users;
                case "HKEY_CURRENT_CONFIG":
                    return Registry.CurrentConfig;
                default:
                    return null;
            }
        }

    }
}
