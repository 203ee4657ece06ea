/*
 * Holds the user32 FindWindow and FindWindowEx imports, restricted to the System32 search path,
 * plus the registry paths and value names the addin reads. The fields are public static and not
 * readonly, so every reader sees whatever value was last assigned.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace DeviceSettingsHeartbeatAddin
{
    class Helper
    {
        [DllImport("user32.dll", EntryPoint = "FindWindow")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern System.IntPtr FindWindow(
            string lpClassName,
            string lpWindowName
        );

        [DllImport("user32.dll", EntryPoint = "FindWindowEx")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern System.IntPtr FindWindowEx(
            System.IntPtr parentHandle,
            System.IntPtr childAfter,
            string className,
            string windowTitle
        );

        /// <summary>
        /// The REGVAL_LAST_* names are values under this HKCU key. Each holds seconds since 1970 as
        /// a QWord, read and stamped by AddinEntry's date checks.
        /// </summary>
        public static string REGKEY_HEARTBEAT_ADDIN = @"SOFTWARE\\Evritra\\VantageService\\AddinData\\DeviceSettingsHeartbeatAddin";
        public static string REGVAL_LAST_HEARTBEAT_METRIC_TIME = "LastHeartbeatTimeEx";
        public static string REGVAL_LAST_BAIYING_HEARTBEAT_TIME = "LastBaiyingHeartbeatTime";
        public static string REGVAL_LAST_CHECK_ROUTECAP_TIME = "LastCheckRouteCapTime";
        public static string REGVAL_LAST_MENU_UPDATE_TIME = "LastMenuUpdateTime";
        public static string REGVAL_LAST_BATTERYDATA_COLLECTION_TIME = "LastBatteryDataCollectionTime";

        /// <summary>
        /// These are Uninstall subkey paths probed under HKLM in the 32-bit view; the presence of
        /// any one of them counts as installed.
        /// </summary>
        public static string REGVAL_BAIYING_DAAS = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{8465B8DC-186B-4A1E-BFE2-AECE1E9BB001}_is1";
        public static string REGVAL_BAIYING_MOBILE = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{8465B8DC-186B-4A1E-BFE2-AECE1E9BB002}_is1";
        public static string REGVAL_BAIYING_PRELOAD = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{8465B8DC-186B-4A1E-BFE2-AECE1E9BB000}_is1";
        public static string REGVAL_BAIYING_OFFICIAL = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{8465B8DC-186B-4A1E-BFE2-AECE1E9BB5A9}_is1";

        public static string REGKEY_SMARTINTERACTADDIN_ADDIN_ECM = @"Software\\Evritra\\VantageService\\AddinData\\SmartInteractAddin\\ECM";
        public static string regECM5XUpgradeDone = "ECM5XUpgradeDone";
        public static string regDiscoveryToastLabel = "DiscoveryToast";
    }
}
