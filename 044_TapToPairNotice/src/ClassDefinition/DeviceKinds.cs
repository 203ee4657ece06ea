/*
 * Maps Bluetooth device type codes to category names and back, with "btdevices" (code "100") as
 * the fallback in both directions, and checks a name against the allowed categories.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TapToPairNotice.ClassDefinition
{
    public static class DeviceKinds
    {
        public static readonly string[] EquipmentTypeWhitelist =
        {
            "Mouse","Headphone","btdevices"
        };

        public static bool IsInWhitelist(string deviceType)
        {
            // The match is exact and case-sensitive, so "mouse" is not in the list.
            return EquipmentTypeWhitelist.Contains(deviceType);
        }

        public static string EquipmentTypeMatching(string btDeviceType)
        {
            var btDeviceTypeMap = new Dictionary<string, string>
            {
                { "1" , "Headphone" },
                { "2" , "Mouse" },
                { "100" ,"btdevices"}
            };

            // Unknown codes such as "3" fall back to "btdevices".
            if (btDeviceTypeMap.TryGetValue(btDeviceType, out var category))
            {
                return category;
            }
            else
            {
                return "btdevices";
            }
        }
        /// <summary>
        /// 蓝牙设备分类
        /// </summary>
        public static string TypeAnalysis(string deviceName)
        {
            var btDeviceTypeMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "1" , "Headphone" },
                { "2" , "Mouse" },
                { "100" ,"btdevices"}
            };

            // This searches values, not keys, ignoring case, so the key comparer above plays no
            // part. No match gives a default pair whose Key is null, so "headphone" yields "1" and
            // "Keyboard" yields "100".
            var type = btDeviceTypeMap.FirstOrDefault(kv => string.Equals(kv.Value, deviceName, StringComparison.OrdinalIgnoreCase)).Key;

            return type ?? "100";
        }
    }
}
