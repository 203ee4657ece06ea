using Microsoft.Win32;

namespace Evritra.VantageService.Utilities
{
    /// <summary>
    /// Registry checks by hive and view (under Mono: its registry files).
    /// </summary>
    public static class RegistryAccess
    {
        public static bool IsKeyExists(RegistryHive hive, RegistryView view, string subKey)
        {
            using (var root = RegistryKey.OpenBaseKey(hive, view))
            using (var key = root.OpenSubKey(subKey))
            {
                return key != null;
            }
        }
    }
}
