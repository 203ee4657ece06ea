using Microsoft.Win32;
using System;

namespace SmartInteractAddin.ContractHandlers.EyeCareMode.Utils
{
    /// <summary>
    /// Reads the location consent store: the device switch (HKLM), the service switch and the three shell
    /// packages' entries (HKCU); each key's "Value" is "Allow" or "Deny", null when absent.
    /// </summary>
    public static class LocationPermissionCheck
    {
        public enum LocationPermission
        {
            Allow,
            Deny,
        }

        private const string ConsentStore = @"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\location";
        public static readonly string strDeviceRS = ConsentStore;
        public static readonly string strServiceRS = ConsentStore;
        public static readonly string strCompanionRS = ConsentStore + @"\E046963F.EvritraCompanion_k1h2ywk1493x8";
        public static readonly string strCompanionBetaRS = ConsentStore + @"\E046963F.EvritraCompanionBeta_k1h2ywk1493x8";
        public static readonly string strEnterpriseRS = ConsentStore + @"\E046963F.EvritraSettingsforEnterprise_k1h2ywk1493x8";

        public static Tuple<LocationPermission?, LocationPermission?, LocationPermission?, LocationPermission?, LocationPermission?> GetDetailedLocationPermission()
        {
            return Tuple.Create(Read(RegistryHive.LocalMachine, strDeviceRS), Read(RegistryHive.CurrentUser, strServiceRS),
                Read(RegistryHive.CurrentUser, strCompanionRS), Read(RegistryHive.CurrentUser, strCompanionBetaRS),
                Read(RegistryHive.CurrentUser, strEnterpriseRS));
        }

        private static LocationPermission? Read(RegistryHive hive, string path)
        {
            using (var root = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
            using (var key = root.OpenSubKey(path))
            {
                var value = key?.GetValue("Value") as string;
                return Enum.TryParse(value, true, out LocationPermission permission) ? permission : (LocationPermission?)null;
            }
        }
    }
}
