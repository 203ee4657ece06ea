// Stand-in for the WinRT package manager: the packages are those the system's app repository registers
// (HKLM ...\AppModel\Repository\Packages, one key per full name Name_Version_Arch_Resource_PublisherId), as
// the lib's UapAppModel and the kernel32 stand-in read it; a try registers a package by creating its key.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Windows.ApplicationModel;

namespace Windows.Management.Deployment
{
    public class PackageManager
    {
        private const string RepositoryKey =
            @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";

        /// <summary>The packages of family Name_PublisherId (the user is not told apart here).</summary>
        public IEnumerable<Package> FindPackagesForUser(string userSecurityId, string packageFamilyName)
        {
            using (var packages = Registry.LocalMachine.OpenSubKey(RepositoryKey))
            {
                return (packages?.GetSubKeyNames() ?? new string[0])
                    .Select(Package.FromFullName)
                    .Where(p => p != null && string.Equals(p.Id.FamilyName, packageFamilyName, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }
        }
    }
}
