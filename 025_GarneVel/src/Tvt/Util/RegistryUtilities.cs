using Evritra.VantageService.Utilities.RegistryUtil;

namespace Tvt.Util
{
    /// <summary>
    /// Registry reads and deletes by root key, path and value name; failures give null or false.
    /// </summary>
    public static class RegistryUtilities
    {
        public enum REGUTIL_KEYS
        {
            LocalMachine,
            HKEY_LOCAL_MACHINE = LocalMachine,
            REGUTIL_KEY_HKEY_LOCAL_MACHINE = LocalMachine,
        }

        /// <summary>The string value, or null when the key or value is missing or unreadable.</summary>
        public static string ReadSZ(REGUTIL_KEYS root, string keyPath, string valueName)
        {
            return Registry.QueryValue(Path(root, keyPath), valueName);
        }

        /// <summary>Deletes a value; true when it is gone afterwards. <paramref name="use32BitView"/> picks the 32-bit view.</summary>
        public static bool DeleteRegName(REGUTIL_KEYS root, string keyPath, string valueName, bool use32BitView)
        {
            Registry.DeleteValue(Path(root, keyPath), valueName, use32BitView);
            return Registry.QueryValue(Path(root, keyPath), valueName, use32BitView) == null;
        }

        private static readonly RegistryHelper Registry = new RegistryHelper();

        private static string Path(REGUTIL_KEYS root, string keyPath) => @"HKLM\" + keyPath;
    }
}
