using System.Collections.Concurrent;
using Evritra.VantageService.Utilities.DeviceInformation;

namespace Evritra.VantageService.Utilities.Jsonlogic.Model.VersionUtil
{
    /// <summary>
    /// Versions of installed desktop programs by their uninstall key (as installers register them, in the 64- or
    /// 32-bit view), read once per key; null for a program that is not installed.
    /// </summary>
    public class CachedWin32AppModel
    {
        internal const string UninstallKey = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

        private readonly ConcurrentDictionary<string, string> _versions = new ConcurrentDictionary<string, string>();

        public string GetAppVersion(string uninstallKeyName)
        {
            return _versions.GetOrAdd(uninstallKeyName, name =>
                Device.Registry.QueryValue(UninstallKey + name, "DisplayVersion")
                ?? Device.Registry.QueryValue(UninstallKey + name, "DisplayVersion", true));
        }
    }
}
