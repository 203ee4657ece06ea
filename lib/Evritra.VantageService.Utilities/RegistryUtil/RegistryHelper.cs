using System;
using System.Collections.Generic;
using System.Linq;
using Evritra.VantageService.Utilities.LogUtil;
using Microsoft.Win32;

namespace Evritra.VantageService.Utilities.RegistryUtil
{
    /// <summary>
    /// Reads and writes the registry through Microsoft.Win32 (under Mono, its emulated registry). A missing key or
    /// value reads as null; a failed write returns false.
    /// </summary>
    public class RegistryHelper : IRegistryQuery
    {
        private static readonly Dictionary<string, RegistryHive> Hives = new Dictionary<string, RegistryHive>(StringComparer.OrdinalIgnoreCase)
        {
            { "HKEY_LOCAL_MACHINE", RegistryHive.LocalMachine },
            { "HKLM", RegistryHive.LocalMachine },
            { "HKEY_CURRENT_USER", RegistryHive.CurrentUser },
            { "HKCU", RegistryHive.CurrentUser },
            { "HKEY_USERS", RegistryHive.Users },
            { "HKU", RegistryHive.Users },
            { "HKEY_CLASSES_ROOT", RegistryHive.ClassesRoot },
            { "HKCR", RegistryHive.ClassesRoot },
        };

        public string QueryValue(string key, string name, bool is64Bit = false)
        {
            try
            {
                using (var subKey = Open(key, is64Bit, false))
                {
                    return subKey?.GetValue(name)?.ToString();
                }
            }
            catch (Exception e)
            {
                Logger.Warn($"failed to read {key}\\{name}: {e.Message}");
                return null;
            }
        }

        public Dictionary<string, string> QueryAll(string key, bool is64Bit = false)
        {
            try
            {
                using (var subKey = Open(key, is64Bit, false))
                {
                    return subKey?.GetValueNames().ToDictionary(name => name, name => subKey.GetValue(name)?.ToString());
                }
            }
            catch (Exception e)
            {
                Logger.Warn($"failed to read {key}: {e.Message}");
                return null;
            }
        }

        public bool WriteValue(string key, string name, string value, bool is64Bit = false, RegistryValueType type = RegistryValueType.REG_SZ)
        {
            try
            {
                using (var subKey = Open(key, is64Bit, true))
                {
                    subKey.SetValue(name, value, RegistryValueKind.String);
                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.Warn($"failed to write {key}\\{name}: {e.Message}");
                return false;
            }
        }

        private static RegistryKey Open(string key, bool is64Bit, bool create)
        {
            var separator = key.IndexOf('\\');
            var hive = Hives[separator < 0 ? key : key.Substring(0, separator)];
            var path = separator < 0 ? string.Empty : key.Substring(separator + 1).Trim('\\');
            using (var root = RegistryKey.OpenBaseKey(hive, is64Bit ? RegistryView.Registry64 : RegistryView.Default))
            {
                return create ? root.CreateSubKey(path) : root.OpenSubKey(path);
            }
        }
    }
}
