// Stand-in for WinRT Windows.Management.Deployment.PackageManager (no store app packages here). A user's package is
// one whose data folder <LocalApplicationData>/Packages/<family name> exists, as Windows keeps one per installed
// package; so a try can install a package by making that folder. A package the system's app repository registers
// (HKLM ...\AppModel\Repository\Packages, one key per full name Name_Version_Arch_Resource_PublisherId, as the lib's
// UapAppModel and the kernel32 stand-in read it) is found with its version. Only the members callers use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Windows.ApplicationModel;

namespace Windows.Management.Deployment
{
    public class PackageManager
    {
        private const string RepositoryKey =
            @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";

        public IEnumerable<Package> FindPackagesForUser(string userSecurityId, string packageFamilyName)
        {
            List<Package> registered;
            using (var packages = Registry.LocalMachine.OpenSubKey(RepositoryKey))
            {
                registered = (packages?.GetSubKeyNames() ?? new string[0])
                    .Select(Package.FromFullName)
                    .Where(p => p != null && string.Equals(p.Id.FamilyName, packageFamilyName, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }
            if (registered.Count > 0)
            {
                return registered;
            }

            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages", packageFamilyName);
            return Directory.Exists(folder)
                ? new[] { new Package { Id = new PackageId { FamilyName = packageFamilyName } } }
                : new Package[0];
        }
    }
}
