/*
 * Holds the addin's shared runtime state: cloud-supplied upload settings and app whitelists, a
 * SID-to-GUID table, a geo-to-URI map, cached machine info and cached per-user privacy choices.
 * Until LoadSettings runs, the numeric settings keep their defaults, the whitelists are null and
 * no LudpSettings exist. IsMetricEnabled asks the machine-wide policy first and falls back to the
 * per-user preference. GetUserPrivacyOption caches that preference in UserOptions, and the
 * PrivacyOptionChanged event subscribed in the constructor overwrites it.
 */
using Common.ContractHandlers;
using Common.Model;
using Common.Model.AddinManifest.Ludp;
using Common.Model.Device;
using Common.Model.Sql;
using Common.Utils;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.DeviceInformation;
using static Evritra.VantageService.Utilities.DeviceInformation.Device;
using Evritra.VantageService.Utilities.Impersonate;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.RegistryUtil;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;

namespace Common
{
    public class AddinContext : IAddinContext
    {
        /// <summary>
        /// Seeded from the registry table under Helper.UserTableKey, so a SID keeps its GUID across
        /// restarts.
        /// </summary>
        public IDictionary<string, string> UidTable { get; } = Helper.LoadUidTable();

        /// <summary>
        /// Gets the security identifier of the currently logged-on user.
        /// </summary>
        public string LogonUserId
        {
            get
            {
                return Helper.GetLogonUserId();
            }
        }

        public string SystemUserId
        {
            get
            {
                return "S-1-5-18";
            }
        }

        public IDictionary<string, string> CloudSettings { get; set; } = AddinEnvironment.CloudSettings;

        /// <summary>
        /// Only added to in this class, so a geo already present keeps its first URI even if a
        /// later LoadSettings supplies another.
        /// </summary>
        public IDictionary<string, string> LudpGeoMap { get; } = new Dictionary<string, string>();
        /// <summary>
        /// In seconds: 86400, one day. TransmissionInterval below is in milliseconds instead.
        /// </summary>
        public const long DefaultDataRemainTime = 24 * 3600;
        public long DataRemainTime { get; private set; } = DefaultDataRemainTime;
        public const int DefaultPackageSize = 100;
        public int PackageSize { get; private set; } = DefaultPackageSize;
        public const int DefaultPackagesPerUpload = 5000;
        public int PackagesPerUpload { get; private set; } = DefaultPackagesPerUpload;
        public const long DefaultTransmissionInterval = 1 * 3600 * 1000;
        public long TransmissionInterval { get; private set; } = DefaultTransmissionInterval;
        public List<int> SkipError { get; private set; } = new List<int>();
        public ISet<string> AppWhiteList { get; private set; }
        public ISet<string> AppWhiteListForEnforcedApi { get; private set; }
        private LudpSettings _ludpSettings;
        private MachineInfo _machineInfo;
        /// <summary>
        /// Cached privacy choice per SID; both writers lock the dictionary itself.
        /// </summary>
        private IDictionary<string, bool> UserOptions { get; } = new Dictionary<string, bool>();

        /// <summary>
        /// Helper returns null when the policy is missing or matches neither configured value,
        /// which hands the decision to the user preference. Before LoadSettings both options are
        /// null, so the result is false unless UserOptions already holds true for the SID.
        /// </summary>
        public bool IsMetricEnabled(string sid)
        {
            var ret = Helper.IsMetricEnabled(new RegistryHelper(), _ludpSettings?.ADPolicy); // Try system
            if (ret != null)
            {
                return (bool)ret == true;
            }

            return GetUserPrivacyOption(sid); // Try user
        }
        /// <summary>
        /// A failed read leaves the previous value in place, so null comes back only if no read has
        /// ever succeeded. With fromCache true the read is skipped once a value exists.
        /// </summary>
        public MachineInfo GetMachineInfo(bool fromCache = false)
        {
            if (!fromCache || _machineInfo == null)
            {
                var machineInfo = Helper.GetDeviceInfo();
                if (machineInfo != null)
                {
                    _machineInfo = machineInfo;
                }
            }

            return _machineInfo;
        }

        /// <summary>
        /// The lookup and the insert share one lock, so concurrent calls for a new SID get the same
        /// GUID. Only a newly created pair is written to the registry, and that happens after the
        /// lock is released.
        /// </summary>
        public string GetFakeUid(string sid)
        {
            string fakeUid;
            lock (UidTable)
            {
                if (UidTable.ContainsKey(sid))
                {
                    return UidTable[sid];
                }

                fakeUid = Guid.NewGuid().ToString();
                UidTable.Add(sid, fakeUid);
            }

            Helper.SaveUserId(new RegistryHelper(), sid, fakeUid);

            return fakeUid;
        }

        /// <summary>
        /// All keys except skipError are read with the indexer and so must exist; skipError keeps
        /// the previous list when absent. An unparsable packageSize or packagesPerUpload falls back
        /// to the default, while an unparsable time span keeps the current value.
        /// </summary>
        public void LoadSettings()
        {
            AppWhiteList = CloudSettings["appWhiteList"].Split('|').Select(item => item.Trim().ToLowerInvariant()).ToHashSet();
            AppWhiteListForEnforcedApi = CloudSettings["appWhiteListForEnforcedApi"].Split('|').Select(item => item.Trim().ToLowerInvariant()).ToHashSet();
            PackageSize = int.TryParse(CloudSettings["packageSize"], out int intVal) ? intVal : DefaultPackageSize;
            PackagesPerUpload = int.TryParse(CloudSettings["packagesPerUpload"], out int intVal2) ? intVal2 : DefaultPackagesPerUpload;
            if (CloudSettings.TryGetValue("skipError", out string skipCode))
            {
                // Each token must be an integer; otherwise int.Parse throws and the later settings
                // are not applied.
                SkipError = skipCode.Split('|').Select(int.Parse).ToList();
            }

            // Example: "1.00:00:00" gives 86400 seconds, and for the interval below "01:00:00"
            // gives 3,600,000 milliseconds.
            if (TimeSpan.TryParse(CloudSettings["dataRemainTime"], out TimeSpan span))
            {
                DataRemainTime = Convert.ToInt64(span.TotalSeconds);
            }

            if (TimeSpan.TryParse(CloudSettings["transmissionInterval"], out TimeSpan span2))
            {
                TransmissionInterval = Convert.ToInt64(span2.TotalMilliseconds);
            }

            UpdateGeoMap();
            UpdateLudpSettings();
        }

        /// <summary>
        /// geoMap holds '|'-separated "geo,uri" pairs with each part trimmed; pairs failing Valid
        /// are only logged.
        /// </summary>
        private void UpdateGeoMap()
        {
            foreach (var item in CloudSettings["geoMap"].Split('|').Select(pair =>
            {
                var tokens = pair.Split(',').Select(part => part.Trim()).ToList();
                return new GeoMap { Geo = tokens[0], Uri = tokens[1] };
            }))
            {
                if (item.Valid())
                {
                    if (!string.IsNullOrEmpty(item.Geo) && !LudpGeoMap.ContainsKey(item.Geo))
                    {
                        LudpGeoMap.Add(item.Geo, item.Uri);
                    }
                }
                else
                {
                    Evritra.VantageService.Utilities.LogUtil.Logger.Warn($"found invalid geo setting: {item.ToJson()}");
                }
            }
        }

        private void UpdateLudpSettings()
        {
            // The settings are replaced whole, so the next privacy checks use the new registry
            // locations. SIDs already in UserOptions keep their cached value.
            _ludpSettings = new LudpSettings
            {
                ADPolicy = new PrivacyOption
                {
                    Container = CloudSettings["adPolicy-container"],
                    DisabledValue = CloudSettings["adPolicy-disabledValue"],
                    EnabledValue = CloudSettings["adPolicy-enabledValue"],
                    Item = CloudSettings["adPolicy-item"]
                },
                UserPreference = new PrivacyOption
                {
                    Container = CloudSettings["userPreference-container"],
                    DisabledValue = CloudSettings["userPreference-disabledValue"],
                    EnabledValue = CloudSettings["userPreference-enabledValue"],
                    Item = CloudSettings["userPreference-item"]
                }
            };
        }

        public AddinContext()
        {
            MetricsPreferenceResponder.PrivacyOptionChanged += OnPrivacyOptionChanged;
        }

        /// <summary>
        /// The event carries no SID, so the value is stored for the currently logged-on user and
        /// dropped when no user resolves.
        /// </summary>
        private void OnPrivacyOptionChanged(object sender, bool e)
        {
            Evritra.VantageService.Utilities.LogUtil.Logger.Trace($"Receive privacy changed event - value: {e}");
            var sid = Helper.GetLogonUserId();
            if (sid == null)
            {
                return;
            }

            Evritra.VantageService.Utilities.LogUtil.Logger.Trace($"Cache privacy option for {sid}, value: {e}");
            lock (UserOptions)
            {
                UserOptions[sid] = e;
            }
        }

        /// <summary>
        /// A null SID counts as disabled. On a cache miss the registry is read with the SID, so an
        /// HKEY_CURRENT_USER location maps to that user's hive. Anything but an explicit enabled
        /// match is cached as false.
        /// </summary>
        private bool GetUserPrivacyOption(string sid)
        {
            if (sid == null)
            {
                return false;
            }

            lock (UserOptions)
            {
                if (UserOptions.ContainsKey(sid))
                {
                    return UserOptions[sid];
                }
            }

            var ret = Helper.IsMetricEnabled(new RegistryHelper(), _ludpSettings?.UserPreference, sid);
            var option = ret == true;

            Evritra.VantageService.Utilities.LogUtil.Logger.Trace($"Load privacy option for {sid}, value: {option}");
            lock (UserOptions)
            {
                UserOptions[sid] = option;
            }

            return option;
        }
    }
}
