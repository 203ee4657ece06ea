/*
 * Static helpers shared by the addin: registry access for the SID-to-GUID table, privacy options
 * and stored dates, reads of the logon user and device details, and small extensions for chunking,
 * event tags and JSON. Registry locations come from HomeKey and UserTableKey or from a
 * PrivacyOption supplied by AddinContext. Most readers turn failures into null, false or a default
 * value instead of throwing; GetStoredDateByKey throws only when no registry helper is given.
 */
using Common.Model;
using Common.Model.AddinManifest.Ludp;
using Common.Model.Device;
using Common.Model.Sql;
using static Evritra.VantageService.Utilities.DeviceInformation.Device;
using Evritra.VantageService.Utilities.Impersonate;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.RegistryUtil;
using Evritra.VantageService.Utilities.StringUtil;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;

namespace Common.Utils
{
    public static class Helper
    {
        public const string HomeKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Evritra\VantageService\VantageTelemetryAddin";
        public const string UserTableKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Evritra\VantageService\VantageTelemetryAddin\UserTable";
        public const string LastTransmissionDate = "LastTransmissionDate";

        /// <summary>
        /// Returns the list for the key, adding an empty one first if it is absent, so callers can
        /// append without checking.
        /// </summary>
        public static List<MetricDataRecord> CreateIfNoExist(this Dictionary<string, List<MetricDataRecord>> dic, string key)
        {
            if (!dic.ContainsKey(key))
            {
                dic[key] = new List<MetricDataRecord>();
            }

            return dic[key];
        }

        /// <summary>
        /// The identity is read while an ImpersonateHelper scope is open, and the scope is disposed
        /// afterwards. Any failure is logged and gives null, which AddinContext treats as no
        /// logged-on user.
        /// </summary>
        public static string GetLogonUserId()
        {
            using (new ImpersonateHelper())
            {
                try
                {
                    return WindowsIdentity.GetCurrent().User?.ToString();
                }
                catch (Exception ex)
                {
                    Logger.Warn("failed to get current user " + ex.Message);
                    return null;
                }
            }
        }

        /// <summary>
        /// Any exception while reading SMBIOS or OS details discards the whole record and returns
        /// null.
        /// </summary>
        public static MachineInfo GetDeviceInfo()
        {
            try
            {
                return new MachineInfo
                {
                    BiosInfo = new Biosinfo
                    {
                        Mtm = Smbios.Mtm,
                        Family = Smbios.Family,
                        Brand = Smbios.Brand.ToString().ToLowerInvariant(),
                        SubBrand = Smbios.SubBrand,
                        SerialNumber = Smbios.EvritraSerialNumber
                    },
                    OSInfo = new OSInfo()
                    {
                        Locale = Os.CurrentLocale,
                        Geo = Os.CurrentGeo,
                        Name = Os.OsName,
                        Version = Os.OsFullVersion,
                    },
                    DeviceId = Smbios.EvritraDeviceId
                };
            }
            catch {  Logger.Error("Failed to get device info"); }

            return null;
        }

        /// <summary>
        /// Never returns null, so AddinContext.UidTable can always be locked and queried.
        /// </summary>
        public static Dictionary<string, string> LoadUidTable()
        {
            return new RegistryHelper().QueryAll(UserTableKey, false) ?? new Dictionary<string, string>();
        }

        public static bool SaveUserId(RegistryHelper registryHelper, string sid, string uid)
        {
            if (registryHelper == null)
            {
                return false;
            }

            return registryHelper.WriteValue(UserTableKey, sid, uid, false, RegistryValueType.REG_SZ);
        }

        /// <summary>
        /// Returns true or false only when the stored value exactly matches EnabledValue or
        /// DisabledValue. A null or invalid option, no registry helper, a missing value or any
        /// other value gives null.
        /// </summary>
        public static bool? IsMetricEnabled(IRegistryQuery registryHelper, PrivacyOption option, string sid = null)
        {
            if (option == null || registryHelper == null || !option.Valid())
            {
                return null;
            }

            var container = option.Container;
            // Example: container "HKEY_CURRENT_USER\Software\X" with sid "S-1-5-21-1" becomes
            // "HKEY_USERS\S-1-5-21-1\Software\X".
            if (option.Container.StartsWith("HKEY_CURRENT_USER") && !string.IsNullOrEmpty(sid))
            {
                container = option.Container.Replace("HKEY_CURRENT_USER", @"HKEY_USERS\" + sid);
            }

            // When the first query returns null, the same value is queried again with the extra
            // flag set.
            var value = registryHelper.QueryValue(container, option.Item) ?? registryHelper.QueryValue(container, option.Item, true);

            bool? enabled = null;
            if (value == option.EnabledValue)
            {
                enabled = true;
            } 
            else if (value == option.DisabledValue)
            {
                enabled = false;
            }

            return enabled;
        }

        /// <summary>
        /// A missing or unparsable value returns defaultVal, because DateTime.Parse throws on both
        /// and the exception is swallowed.
        /// </summary>
        public static DateTime GetStoredDateByKey(IRegistryQuery registryHelper, string key, DateTime defaultVal)
        {
            if (registryHelper == null)
            {
                throw new Exception("[GetStoredDateByKey]invalid parameter");
            }

            var timeStr = registryHelper.QueryValue(HomeKey, key);
            try
            {
                return DateTime.Parse(timeStr);
            }
            catch { }

            return defaultVal;
        }

        public static bool SetStoredDateByKey(IRegistryQuery registryHelper, string key, DateTime date)
        {
            if (registryHelper == null)
            {
                Logger.Error("[SetStoredDateByKey]invalid parameter");
                return false;
            }

            // The date is written with the current culture's ToString and read back with
            // DateTime.Parse in the current culture, so a round trip relies on the culture staying
            // the same. The default format also drops fractions of a second.
            return registryHelper.WriteValue(HomeKey, key, date.ToString(), false, RegistryValueType.REG_SZ);
        }

        /// <summary>
        /// With nothing stored, DateTime.MinValue is returned.
        /// </summary>
        public static DateTime GetLastTransmissionDate(IRegistryQuery registryHelper)
        {
            return GetStoredDateByKey(registryHelper, LastTransmissionDate, DateTime.MinValue);
        }

        public static bool SetLastTransmissionDate(IRegistryQuery registryHelper, DateTime transmissionDate)
        {
            return SetStoredDateByKey(registryHelper, LastTransmissionDate, transmissionDate);
        }

        /// <summary>
        /// Lazy chunking: a chunkSize of 0 or below is treated as 1, and 5 items with chunkSize 2
        /// yield [1,2], [3,4], [5]. Each chunk is a deferred Take and the remainder a chained Skip,
        /// so the source is enumerated again for every chunk.
        /// </summary>
        public static IEnumerable<IEnumerable<T>> Split<T>(this IEnumerable<T> source, int chunkSize)
        {
            if (chunkSize <= 0)
            {
                chunkSize = 1;
            }

            while (source != null && source.Any())
            {
                yield return source.Take(chunkSize);
                source = source.Skip(chunkSize);
            }
        }

        /// <summary>
        /// sequencely increasing id
        /// </summary>
        private static long iDCounter;

        /// <summary>
        /// logging tag to mark each event in log file
        /// </summary>
        public static string CreateEventTag(this object anyTarget)
        {
            // Tags have the form process id, dash, counter value before the increment, e.g.
            // "4120-0" then "4120-1".
            lock (StringLocker.GetLockObject("CreateEventTag"))
            {
                return $@"{Process.GetCurrentProcess().Id}-{iDCounter++}";
            }
        }

        /// <summary>
        /// Only Tag and AutoTrimPii are carried into the JSON. AutoTrimPii is set only when true,
        /// so a false request keeps ExtensionSetting's own default.
        /// </summary>
        public static string PickExtension(this LogEventRequestEx requestEx)
        {
            var extensionSetting = new ExtensionSetting
            {
                Tag = requestEx.Tag,
            };

            if (requestEx.AutoTrimPii)
            {
                extensionSetting.AutoTrimPii = true;
            }

            return extensionSetting.ToJson();
        }

        /// <summary>
        /// Never throws: empty input, or JSON that fails to deserialize, gives default(T).
        /// </summary>
        public static T To<T>(this string @extension)
        {
            if (string.IsNullOrEmpty(@extension))
            {
                return default(T);
            }

            try
            {
                return JsonConvert.DeserializeObject<T>(@extension);
            }
            catch
            {
                return default(T);
            }
        }
    }
}
