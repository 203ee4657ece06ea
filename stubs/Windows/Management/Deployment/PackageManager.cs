// Stand-in for WinRT Windows.Management.Deployment.PackageManager (no store app packages here). A user's packages are
// those the system's app repository registers (HKLM ...\AppModel\Repository\Packages, one key per full name
// Name_Version_Arch_Resource_PublisherId, as the lib's UapAppModel and the kernel32 stand-in read it) and those the
// WinRT device-state file lists ("packages"), each with its version. Only the members callers use.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Windows.ApplicationModel;

namespace Windows.Management.Deployment
{
    public sealed class PackageManager
    {
        private const string RepositoryKey =
            @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";

        public IEnumerable<Package> FindPackages(string packageFamilyName)
        {
            return FindPackagesForUser(null, packageFamilyName);
        }

        public IEnumerable<Package> FindPackagesForUser(string userSecurityId, string packageFamilyName)
        {
            List<Package> packages;
            using (var repository = Registry.LocalMachine.OpenSubKey(RepositoryKey))
            {
                packages = (repository?.GetSubKeyNames() ?? new string[0]).Select(Package.FromFullName).Where(p => p != null).ToList();
            }
            packages.AddRange((WinRTDeviceState.Get("packages") ?? new Newtonsoft.Json.Linq.JArray())
                .Select(p => new Package((string)p["familyName"], Version.Parse((string)p["version"] ?? "1.0.0.0"))));
            return packages.Where(p => string.Equals(p.Id.FamilyName, packageFamilyName, StringComparison.OrdinalIgnoreCase)).ToList();
        }
    }
}
