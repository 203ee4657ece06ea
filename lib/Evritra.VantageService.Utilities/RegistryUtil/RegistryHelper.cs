using System;
using System.Collections.Generic;
using Evritra.VantageService.Utilities.LogUtil;
using Microsoft.Win32;

namespace Evritra.VantageService.Utilities.RegistryUtil
{
    /// <summary>
    /// Reads and writes registry values through Microsoft.Win32.Registry (under Mono: its registry files).
    /// Failures are logged and answered with null or false.
    /// </summary>
    public class RegistryHelper : IRegistryQuery
    {
        public string QueryValue(string keyPath, string valueName, bool resolveKey = false)
        {
            try
            {
                using (var key = OpenKey(keyPath, resolveKey, false))
                {
                    return key?.GetValue(valueName)?.ToString();
                }
            }
            catch (Exception e)
            {
                Logger.Warn($"QueryValue {keyPath}\\{valueName}: {e.Message}");
                return null;
            }
        }

        public Dictionary<string, string> QueryAll(string keyPath, bool resolveKey = false)
        {
            try
            {
                using (var key = OpenKey(keyPath, resolveKey, false))
                {
                    if (key == null)
                    {
                        return null;
                    }

                    var values = new Dictionary<string, string>();
                    foreach (var name in key.GetValueNames())
                    {
                        values[name] = key.GetValue(name)?.ToString();
                    }

                    return values;
                }
            }
            catch (Exception e)
            {
                Logger.Warn($"QueryAll {keyPath}: {e.Message}");
                return null;
            }
        }

        public bool WriteValue(string keyPath, string valueName, object value, bool resolveKey = false,
            RegistryValueType valueType = RegistryValueType.REG_SZ)
        {
            try
            {
                using (var key = OpenKey(keyPath, resolveKey, true))
                {
                    key.SetValue(valueName, valueType == RegistryValueType.REG_SZ ? Convert.ToString(value) : value, ToKind(valueType));
                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.Warn($"WriteValue {keyPath}\\{valueName}: {e.Message}");
                return false;
            }
        }

        public bool DeleteValue(string keyPath, string valueName, bool resolveKey = false)
        {
            try
            {
                using (var key = OpenKey(keyPath, resolveKey, false, true))
                {
                    key?.DeleteValue(valueName, false);
                    return key != null;
                }
            }
            catch (Exception e)
            {
                Logger.Warn($"DeleteValue {keyPath}\\{valueName}: {e.Message}");
                return false;
            }
        }

        public string[] QuerySubKeys(string keyPath, bool resolveKey = false)
        {
            try
            {
                using (var key = OpenKey(keyPath, resolveKey, false))
                {
                    return key?.GetSubKeyNames();
                }
            }
            catch (Exception e)
            {
                Logger.Warn($"QuerySubKeys {keyPath}: {e.Message}");
                return null;
            }
        }

        private static RegistryKey OpenKey(string keyPath, bool resolveKey, bool create, bool writable = false)
        {
            var separator = keyPath.IndexOf('\\');
            var hiveName = separator < 0 ? keyPath : keyPath.Substring(0, separator);
            var subKey = separator < 0 ? string.Empty : keyPath.Substring(separator + 1);
            var view = resolveKey ? RegistryView.Registry32 : RegistryView.Default;
            using (var hive = RegistryKey.OpenBaseKey(ToHive(hiveName), view))
            {
                return create ? hive.CreateSubKey(subKey, true) : hive.OpenSubKey(subKey, writable);
            }
        }

        private static RegistryHive ToHive(string name)
        {
            switch (name.ToUpperInvariant())
            {
                case "HKLM":
                case "HKEY_LOCAL_MACHINE":
                    return RegistryHive.LocalMachine;
                case "HKCU":
                case "HKEY_CURRENT_USER":
                    return RegistryHive.CurrentUser;
                case "HKU":
                case "HKEY_USERS":
                    return RegistryHive.Users;
                case "HKCR":
                case "HKEY_CLASSES_ROOT":
                    return RegistryHive.ClassesRoot;
                default:
                    throw new ArgumentException("Unknown registry hive " + name);
            }
        }

        private static RegistryValueKind ToKind(RegistryValueType type)
        {
            switch (type)
            {
                case RegistryValueType.REG_DWORD:
                    return RegistryValueKind.DWord;
                case RegistryValueType.REG_QWORD:
                    return RegistryValueKind.QWord;
                default:
                    return RegistryValueKind.String;
            }
        }
    }
}
