// Stand-in for WinRT Windows.Management.Deployment.PackageManager: the app packages installed are the folders of the
// packages folder (environment variable APPX_PACKAGES_FOLDER, default <temp>/Evritra/packages), each named by its
// package family name; none when the folder is absent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Windows.ApplicationModel;

namespace Windows.Management.Deployment
{
    public sealed class PackageManager
    {
        public static string Folder
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("APPX_PACKAGES_FOLDER");
                return string.IsNullOrEmpty(path) ? Path.Combine(Path.GetTempPath(), "Evritra", "packages") : path;
            }
        }

        /// <summary>The packages of the family given (the user is not told apart here).</summary>
        public IEnumerable<Package> FindPackagesForUser(string userSecurityId, string packageFamilyName)
        {
            if (!Directory.Exists(Folder))
            {
                return Enumerable.Empty<Package>();
            }

            return Directory.GetDirectories(Folder).Select(Path.GetFileName)
                .Where(name => string.Equals(name, packageFamilyName, StringComparison.OrdinalIgnoreCase))
                .Select(name => new Package(name)).ToList();
        }
    }
}
