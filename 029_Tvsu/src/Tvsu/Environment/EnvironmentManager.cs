using System;
using System.IO;
using Microsoft.Win32;

namespace Tvsu.Environment
{
    /// <summary>
    /// The update engine's settings and run state. Settings are values of the registry key
    /// HKLM\SOFTWARE\Evritra\SystemUpdateAddin\Preferences (each with the default named here); the engine's data lives
    /// in the addin's data folder.
    /// </summary>
    public sealed class EnvironmentManager : IEnvironmentManager
    {
        public const string PreferencesKey = @"SOFTWARE\Evritra\SystemUpdateAddin\Preferences";

        private static readonly Lazy<EnvironmentManager> _instance = new Lazy<EnvironmentManager>(() => new EnvironmentManager());

        public static EnvironmentManager Instance => _instance.Value;

        // ---- run state shared by the addin and the engine ----
        public static string CurrentUapVersion { get; set; } = string.Empty;
        public static string IsPreloadSystem { get; set; } = "no";
        public static bool IsFirstTimeScheduler { get; set; }
        public static bool IsLIDLoggedIn { get; set; }

        public bool IsSystemSuspend { get; set; }
        public bool IsSystemResume { get; set; }
        public bool IsSuspendWhenInstall { get; set; }
        public DateTime ResumeDateTime { get; set; }
        public string MetricsEnabled { get; set; } = "NO";
        public bool IsInstallerExecuted { get; set; }
        public string InstallerName { get; set; } = string.Empty;
        public string InstallResultDesc { get; set; } = string.Empty;

        // ---- folders ----
        /// <summary>Where the addin's program files are (its dll's folder), ending in a separator.</summary>
        public static string InstallDirectory => Path.GetDirectoryName(typeof(EnvironmentManager).Assembly.Location) + Path.DirectorySeparatorChar;

        /// <summary>The addin's data folder, ending in a separator; made when missing.</summary>
        public static string GetAppDataFolder()
        {
            string folder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                "Evritra", "Vantage", "AddinData", "EvritraSystemUpdateAddin") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(folder);
            return folder;
        }

        public string GetAppProgramDataFolder()
        {
            return System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
        }

        public string GetAddinAppDataFolder()
        {
            return GetAppDataFolder();
        }

        /// <summary>The catalogue-to-package mapping file of the update server.</summary>
        public static string MappingInterfacePath => Path.Combine(GetAppDataFolder(), "MappingInterface.xml");

        // ---- settings ----
        /// <summary>The update server the catalogue is read from.</summary>
        public string SelectionServer => Read("SelectionServer", "http://127.0.0.1:8081/updates");

        /// <summary>Local (or UNC) repositories searched besides the server, separated by ';'.</summary>
        public string[] AryStrLocalRepositories => Read("LocalRepositories", string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

        public string SimulatedUapVersion => Read("SimulatedUapVersion", string.Empty);
        /// <summary>Minutes an installer may run before its result is given up.</summary>
        public string InstallerTimeout => Read("InstallerTimeout", "60");
        public string KeepInstallerFile => Read("KeepInstallerFile", "NO");
        public bool IsShowRealResultSupported => ReadBool("ShowRealResult", true);
        public bool IsReadmeHtmlSupported => ReadBool("ReadmeHtmlSupported", true);
        public bool IsAutoUdpateCancelSupported => ReadBool("AutoUpdateCancelSupported", true);
        public bool IsDownloadFailedStatusSupported => ReadBool("DownloadFailedStatusSupported", true);

        /// <summary>Whether the package-type policy (the *Checked settings) filters the updates.</summary>
        /// <summary>YES when the administrator disabled the engine.</summary>
        public string Disable => Read("Disable", "NO");

        /// <summary>Whether readme and licence files are taken without checking their hash and size.</summary>
        public bool IgnoreRMLicCRCSize => ReadBool("IgnoreRMLicCRCSize", false);

        /// <summary>This machine's operating system, its language and its machine type-model.</summary>
        public string QOS => System.Environment.OSVersion.VersionString;

        public string QOSLang => System.Globalization.CultureInfo.InstalledUICulture.Name;

        public string MTM => Evritra.VantageService.Utilities.DeviceInformation.Device.Smbios.Mtm;

        /// <summary>The machine type of the dock whose firmware a dock search looks for.</summary>
        public string DockMachineType { get; set; } = string.Empty;

        /// <summary>The vendor the engine serves ("UNDEFINED": the update server is not asked).</summary>
        public string Vendor => Read("Vendor", "Evritra");

        /// <summary>The server the package files are on (relative package locations of the catalogue are under it).</summary>
        public string HTTPSPackageServerName => Read("HTTPSPackageServerName", SelectionServer);

        /// <summary>The user agent of the engine's requests.</summary>
        public string HTTPCustomHeader => Read("HTTPCustomHeader", "EvritraSystemUpdateAddin");

        public string ClientLevel => Read("ClientLevel", string.Empty);

        /// <summary>The certificate domains the catalogue's packages may be signed for.</summary>
        public string[] Domains => Read("Domains", string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>Package descriptors must carry a valid signature to be loaded: always, no setting turns this off.</summary>
        public bool PackageSignature => true;

        /// <summary>The proxy (host or host:port) the engine's requests go through; empty: none.</summary>
        public string Proxy => Read("Proxy", string.Empty);

        /// <summary>Ends the engine's use of its settings (they are read anew on each access, so nothing is held).</summary>
        public void closeEM()
        {
        }

        public bool PackageTypeFilterEnabled => ReadBool("PackageTypeFilterEnabled", false);

        /// <summary>The package-type policy of automatic updates: on, off, or not set (null).</summary>
        public bool? AutoPackageTypeFilterValue
        {
            get
            {
                string value = Read("AutoPackageTypeFilter", string.Empty);
                return value.Length == 0 ? (bool?)null : IsYes(value);
            }
        }

        /// <summary>Whether a device manager (LDM) controls updates on this machine (then the addin does not).</summary>
        public bool IsControlledByLDM()
        {
            return ReadBool("ControlledByLDM", false);
        }

        /// <summary>Whether the offer (store app) part of the catalogue is searched.</summary>
        public static bool IsOfferEnabled()
        {
            return Instance.ReadBool("OfferEnabled", false);
        }

        // The package-type policy: each severity of each package type, for manual and for automatic runs.
        public bool CriticalApplicationChecked(bool isAuto) => Checked("Critical", "Application", isAuto);
        public bool RecommendedApplicationChecked(bool isAuto) => Checked("Recommended", "Application", isAuto);
        public bool OptionalApplicationChecked(bool isAuto) => Checked("Optional", "Application", isAuto);
        public bool CriticalBIOSChecked(bool isAuto) => Checked("Critical", "BIOS", isAuto);
        public bool RecommendedBIOSChecked(bool isAuto) => Checked("Recommended", "BIOS", isAuto);
        public bool OptionalBIOSChecked(bool isAuto) => Checked("Optional", "BIOS", isAuto);
        public bool CriticalDriverChecked(bool isAuto) => Checked("Critical", "Driver", isAuto);
        public bool RecommendedDriverChecked(bool isAuto) => Checked("Recommended", "Driver", isAuto);
        public bool OptionalDriverChecked(bool isAuto) => Checked("Optional", "Driver", isAuto);
        public bool CriticalFirmwareChecked(bool isAuto) => Checked("Critical", "Firmware", isAuto);
        public bool RecommendedFirmwareChecked(bool isAuto) => Checked("Recommended", "Firmware", isAuto);
        public bool OptionalFirmwareChecked(bool isAuto) => Checked("Optional", "Firmware", isAuto);
        public bool CriticalOthersChecked(bool isAuto) => Checked("Critical", "Others", isAuto);
        public bool RecommendedOthersChecked(bool isAuto) => Checked("Recommended", "Others", isAuto);
        public bool OptionalOthersChecked(bool isAuto) => Checked("Optional", "Others", isAuto);

        private bool Checked(string severity, string type, bool isAuto)
        {
            return ReadBool((isAuto ? "Auto" : string.Empty) + severity + type, true);
        }

        private string Read(string name, string defaultValue)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(PreferencesKey))
                {
                    return key?.GetValue(name)?.ToString() ?? defaultValue;
                }
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        private bool ReadBool(string name, bool defaultValue)
        {
            string value = Read(name, string.Empty);
            return value.Length == 0 ? defaultValue : IsYes(value);
        }

        private static bool IsYes(string value)
        {
            return value.Equals("YES", StringComparison.OrdinalIgnoreCase) || value.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || value == "1";
        }
    }
}
