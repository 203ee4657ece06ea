using System;
using System.IO;

namespace RenveVel.Utilities
{
    /// <summary>
    /// The addin's own names: where its user data lives, its registry key, its toasts' ids and the pages a toast opens.
    /// </summary>
    public class PluginConstants
    {
        public static PluginConstants Get { get; } = new PluginConstants();

        public string PluginName => "RenveVel";

        public string DataFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evritra", "Vantage", "AddinData", PluginName);

        public string WiFiSecurityRegistryKey => @"Software\Evritra\VantageService\AddinData\RenveVel\WiFiSecurity";

        public string NotificationIDGreenNetworkConnected => "5C2C3B6E-2E0B-4B8F-9D0A-6E1B7C1F0A01";

        public string NotificationIDYellowNetworkConnected => "5C2C3B6E-2E0B-4B8F-9D0A-6E1B7C1F0A02";

        public string NotificationIDRedNetworkConnected => "5C2C3B6E-2E0B-4B8F-9D0A-6E1B7C1F0A03";

        public string NotificationIDPromoteToEnable => "5C2C3B6E-2E0B-4B8F-9D0A-6E1B7C1F0A04";

        public string NotificationIDPromoteToEnable2 => "5C2C3B6E-2E0B-4B8F-9D0A-6E1B7C1F0A05";

        public string NotificationIDTurnedOffAlert => "5C2C3B6E-2E0B-4B8F-9D0A-6E1B7C1F0A06";

        public string URLProtocolToChangeNetworkConnection => "ms-settings:network-wifi";

        public string URLProtocolToEnableWiFiSecurity => "evritra-vantage3:WiFiSecurity";

        /// <summary>
        /// The app whose toasts these are (the companion app).
        /// </summary>
        public string AssociatedApp => "E046963F.EvritraCompanion_k1h2ywk1493x8";
    }

    /// <summary>
    /// The keys of the contract's SettingList (Get-State / Set-State), as SmartDisplayAddin reads them.
    /// </summary>
    public class ContractConstants
    {
        public static ContractConstants Get { get; } = new ContractConstants();

        public string KeyUserPreference => "UserPreference";

        public string KeyHasEverUsed => "HasEverUsed";

        public string KeySystemPolicy => "SystemPolicy";

        public string KeyIsSupported => "IsSupported";

        public string KeyIsEnabled => "IsEnabled";

        public string KeyRequireLocationPermission => "RequireLocationPermission";

        public string KeySmartSwitch => "SmartSwitch";

        public string KeyLocationPermission => "LocationPermission";

        public string KeyLocationPermissionPerApp => "LocationPermissionPerApp";
    }

    public static class StringExtensions
    {
        /// <summary>
        /// Whether two strings name the same GUID (any case, with or without braces).
        /// </summary>
        public static bool GuidEquals(this string value, string other)
        {
            return Guid.TryParse(value, out var a) && Guid.TryParse(other, out var b) && a == b;
        }
    }

    public static class ArchitectureInfo
    {
        public static bool IsArm64()
        {
            return System.Runtime.InteropServices.RuntimeInformation.OSArchitecture == System.Runtime.InteropServices.Architecture.Arm64;
        }
    }

    /// <summary>
    /// Whether the companion app is installed (its package), which the network toasts point to.
    /// </summary>
    public static class VantageInstallationChecker
    {
        public static bool IsVantageInstalled()
        {
            return new Evritra.VantageService.Utilities.Jsonlogic.Model.VersionUtil.UapAppModel().GetAppxVersion(PluginConstants.Get.AssociatedApp) != null;
        }
    }
}
