using System;
using System.Linq;
using Windows.Management.Deployment;

namespace Tvt.DataTypes
{
    /// <summary>
    /// Finds the store app packages installed for the logged-in user.
    /// </summary>
    public class PackageLocator
    {
        public bool IsUWPInstalled(string familyName)
        {
            return GetInstalledPackagesByFmailyName(familyName) != null;
        }

        /// <summary>The installed package of that family (the newest), or null.</summary>
        public InstalledPackageInfo GetInstalledPackagesByFmailyName(string familyName)
        {
            if (string.IsNullOrEmpty(familyName))
            {
                return null;
            }
            var newest = new PackageManager().FindPackagesForUser(string.Empty, familyName)
                .Select(p => new Version(p.Id.Version.Major, p.Id.Version.Minor, p.Id.Version.Build, p.Id.Version.Revision))
                .OrderByDescending(v => v).FirstOrDefault();
            return newest == null ? null : new InstalledPackageInfo { FamilyName = familyName, AppVersion = newest };
        }
    }

    /// <summary>
    /// An installed store app package.
    /// </summary>
    public class InstalledPackageInfo
    {
        public string FamilyName { get; set; }

        public Version AppVersion { get; set; }
    }
}
