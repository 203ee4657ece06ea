using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Evritra.VantageService.Utilities.DeviceInformation
{
    public class OsInformation : OS.IWindowsInfo
    {
        /// <summary>
        /// The system's name: PRETTY_NAME of /etc/os-release where the system has it, else the platform's own.
        /// </summary>
        public string OsName
        {
            get
            {
                try
                {
                    if (File.Exists("/etc/os-release"))
                    {
                        var line = File.ReadLines("/etc/os-release").FirstOrDefault(l => l.StartsWith("PRETTY_NAME="));
                        if (line != null)
                        {
                            return line.Substring("PRETTY_NAME=".Length).Trim('"');
                        }
                    }
                }
                catch (Exception)
                {
                    // Falls back to the platform's name.
                }

                return Environment.OSVersion.VersionString;
            }
        }

        /// <summary>
        /// When the system was set up: Windows' InstallDate (seconds since 1970, UTC) where the registry has it, else
        /// when this installation's machine id was written.
        /// </summary>
        public DateTime FirstRunDate
        {
            get
            {
                var installDate = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "InstallDate", null);
                return installDate != null
                    ? new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(Convert.ToInt64(installDate)).ToLocalTime()
                    : File.GetLastWriteTime("/etc/machine-id");
            }
        }

        public string OsFullVersion => Environment.OSVersion.Version.ToString();

        /// <summary>"64" or "32", the bitness of the operating system.</summary>
        public string OsBitness => Environment.Is64BitOperatingSystem ? "64" : "32";

        /// <summary>
        /// Whether Windows runs in S mode (the code-integrity policy requires store apps only).
        /// </summary>
        public bool IsSMode =>
            Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\System\CurrentControlSet\Control\CI\Policy", "SkuPolicyRequired", 0) is int required
            && required == 1;

        /// <summary>"win11" from build 22000 on, else "win10".</summary>
        public string OsSku => Environment.OSVersion.Version.Build >= 22000 ? "win11" : "win10";

        public string CurrentLocale => CultureInfo.CurrentUICulture.Name;

        /// <summary>
        /// Two-letter region code ("IV" when the user's culture names no region).
        /// </summary>
        public string CurrentGeo => RegionInfo.CurrentRegion.TwoLetterISORegionName;
    }
}
