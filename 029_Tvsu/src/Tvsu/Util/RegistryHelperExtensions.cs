using Evritra.VantageService.Utilities.RegistryUtil;

namespace Tvsu.Util
{
    /// <summary>
    /// The registry reads of the engine and the addin that say which view to try and whether a failure is shown:
    /// the registry here keeps one view (WOW6432Node paths are named in full), and a failure is logged and answered
    /// with null or false either way.
    /// </summary>
    public static class RegistryHelperExtensions
    {
        public static string QueryValue(this RegistryHelper helper, string keyPath, string valueName, bool regTryWow32 = false, bool showException = true)
        {
            return helper.QueryValue(keyPath, valueName);
        }

        public static bool DeleteValue(this RegistryHelper helper, string keyPath, string valueName, bool showException)
        {
            return helper.DeleteValue(keyPath, valueName);
        }
    }
}
