using System;
using System.Linq;
using System.Threading;
using Tvsu.Environment;

namespace GarneVel.SystemUpdateAddin
{
    /// <summary>
    /// Watches the installed companion app's version while a scheduled update runs (the app may update itself
    /// meanwhile) and keeps EnvironmentManager.CurrentUapVersion, which the run's metrics and installers read, current.
    /// </summary>
    public sealed class UAPVersionMonitor
    {
        private static readonly UAPVersionMonitor _instance = new UAPVersionMonitor();

        // The families the agent reads the version from, in its order: release, beta, enterprise.
        private static readonly string[] FamilyNames =
        {
            "E046963F.EvritraCompanion_k1h2ywk1493x8",
            "E046963F.EvritraCompanionBeta_k1h2ywk1493x8",
            "E046963F.EvritraSettingsforEnterprise_k1h2ywk1493x8",
        };

        private static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);

        private Timer _timer;

        public static UAPVersionMonitor Instance() => _instance;

        /// <summary>Starts the check (once; later calls keep the running one).</summary>
        public void Start()
        {
            if (Interlocked.CompareExchange(ref _timer, new Timer(_ => Check()), null) == null)
            {
                _timer.Change(TimeSpan.Zero, Interval);
            }
        }

        private static void Check()
        {
            try
            {
                var locator = new Tvt.DataTypes.PackageLocator();
                var version = FamilyNames.Select(name => locator.GetInstalledPackagesByFmailyName(name)?.AppVersion?.ToString())
                    .FirstOrDefault(v => !string.IsNullOrEmpty(v));
                if (version != null && version != EnvironmentManager.CurrentUapVersion)
                {
                    Logger.Info($"UAPVersionMonitor: companion app version {EnvironmentManager.CurrentUapVersion} -> {version}");
                    EnvironmentManager.CurrentUapVersion = version;
                }
            }
            catch (Exception e)
            {
                Logger.Warn("UAPVersionMonitor: " + e.Message);
            }
        }
    }
}
