using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Evritra.VantageService.Utilities.DeviceInformation.Device
{
    /// <summary>
    /// The operating system and the user's locale and region.
    /// </summary>
    public static class Os
    {
        public static string CurrentLocale => CultureInfo.CurrentUICulture.Name;

        /// <summary>
        /// Two-letter region code ("IV" when the user's culture names no region).
        /// </summary>
        public static string CurrentGeo => RegionInfo.CurrentRegion.TwoLetterISORegionName;

        public static string OsName => RuntimeInformation.OSDescription;

        public static string OsFullVersion => Environment.OSVersion.Version.ToString();
    }
}
