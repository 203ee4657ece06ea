using System;
using System.Collections.Generic;
using Evritra.VantageService.Utilities.SerializeUtil;
using GarneVel.Utilities.CVHelper.VantageLicense;

namespace GarneVel.ConfigService.ConfigService.Entity
{
    /// <summary>
    /// The service's settings from the cloud config (setting VantageServiceSettings, JSON); <see cref="Default"/>
    /// where the config has none.
    /// </summary>
    public class VantageServiceCloudConfig : Serialization<VantageServiceCloudConfig>
    {
        public static VantageServiceCloudConfig Default => new VantageServiceCloudConfig();

        /// <summary>
        /// Seconds after start during which delayed events wait.
        /// </summary>
        public uint? SilenceDuration { get; set; }

        /// <summary>
        /// Device tags computed from this machine's data: tag name to JsonLogic filter.
        /// </summary>
        public Dictionary<string, string> FeatureTags { get; set; } = new Dictionary<string, string>();

        public TimeSpan FeatureTagsRefreshTimeSpan { get; set; } = TimeSpan.FromDays(1);

        public OtaSetting OtaSettings { get; set; }

        /// <summary>
        /// Per host architecture and addin, a range of addin versions to run in another host (or, with Replace
        /// "Blocked", not at all).
        /// </summary>
        public Dictionary<string, Dictionary<string, ReplaceSetting>> HostRemap { get; set; } =
            new Dictionary<string, Dictionary<string, ReplaceSetting>>();

        public StoreAppSettings StoreAppSetting { get; set; }

        public ClientLicenseSetting LicenseSettings { get; set; }

        public AddinLifecycleSetting AddinLifecycleSettings { get; set; }

        public EventPumpSetting EventPumpSettings { get; set; }

        public class OtaSetting
        {
            public string SecondaryServerUrl { get; set; }
        }

        public class ReplaceSetting
        {
            public Version MinimumVersion { get; set; }

            public Version MaxVersion { get; set; }

            public string Replace { get; set; }
        }

        public class StoreAppSettings
        {
            /// <summary>
            /// Store app package family name to the lowest trusted version.
            /// </summary>
            public Dictionary<string, string> WhiteListSetting { get; set; }
        }

        public class AddinLifecycleSetting
        {
            public uint? IdleQuotaSettings { get; set; }

            public Dictionary<string, uint> IdleTimeoutSettings { get; set; }

            public Dictionary<string, uint> EfficiencyModeTimeoutSettings { get; set; }

            public Dictionary<string, string> KeepAliveSettings { get; set; }
        }

        public class EventPumpSetting
        {
            public Dictionary<string, HashSet<string>> UndelayedEventsSettings { get; set; }

            public UndelayedSessionChangeSetting UndelayedSessionChangeSettings { get; set; }

            public Dictionary<string, string> CustomSchedulerEvents { get; set; }
        }

        public class UndelayedSessionChangeSetting
        {
            public HashSet<string> AllowedAddins { get; set; }
        }
    }
}
