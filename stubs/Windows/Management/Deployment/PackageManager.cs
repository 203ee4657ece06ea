// Stand-in for WinRT Windows.Management.Deployment.PackageManager (no store app packages here). A user's package is
// one whose data folder <LocalApplicationData>/Packages/<family name> exists, as Windows keeps one per installed
// package; so a try can install a package by making that folder. Only the members callers use.
using System;
using System.Collections.Generic;
using System.IO;
using Windows.ApplicationModel;

namespace Windows.Management.Deployment
{
    public class PackageManager
    {
        public IEnumerable<Package> FindPackagesForUser(string userSecurityId, string packageFamilyName)
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages", packageFamilyName);
            return Directory.Exists(folder)
                ? new[] { new Package { Id = new PackageId { FamilyName = packageFamilyName } } }
                : new Package[0];
        }
    }
}
