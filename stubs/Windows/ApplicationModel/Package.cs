// Stand-in for WinRT Windows.ApplicationModel.Package / PackageId (see Management/Deployment/PackageManager.cs): the
// members callers use.
using System;

namespace Windows.ApplicationModel
{
    public class Package
    {
        internal Package(string familyName, Version version)
        {
            Id = new PackageId
            {
                FamilyName = familyName,
                Version = new PackageVersion
                {
                    Major = (ushort)version.Major, Minor = (ushort)version.Minor,
                    Build = (ushort)Math.Max(version.Build, 0), Revision = (ushort)Math.Max(version.Revision, 0)
                }
            };
        }

        public PackageId Id { get; }

        /// <summary>Packages are installed under &lt;ProgramFiles&gt;\WindowsApps\&lt;family name&gt; here.</summary>
        public Windows.Storage.StorageFolder InstalledLocation => new Windows.Storage.StorageFolder(global::System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WindowsApps", Id.FamilyName));

        /// <summary>A package found here is usable.</summary>
        public PackageStatus Status { get; } = new PackageStatus();

        /// <summary>The package a full name Name_Version_Arch_Resource_PublisherId names; null for another form.</summary>
        internal static Package FromFullName(string fullName)
        {
            var parts = fullName.Split('_');
            return parts.Length == 5 && Version.TryParse(parts[1], out var v) ? new Package(parts[0] + "_" + parts[4], v) : null;
        }
    }

    public class PackageId
    {
        public string FamilyName { get; set; }

        public PackageVersion Version { get; set; }
    }
}
