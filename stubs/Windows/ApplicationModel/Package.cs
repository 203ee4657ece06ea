// Stand-in for WinRT Windows.ApplicationModel.Package / PackageId (see Management/Deployment/PackageManager.cs): the members callers use.
using System;

namespace Windows.ApplicationModel
{
    public class Package
    {
        public PackageId Id { get; set; }

        /// <summary>A package found here is usable.</summary>
        public PackageStatus Status { get; } = new PackageStatus();

        /// <summary>The package a full name Name_Version_Arch_Resource_PublisherId names; null for another form.</summary>
        internal static Package FromFullName(string fullName)
        {
            var parts = fullName.Split('_');
            if (parts.Length != 5 || !Version.TryParse(parts[1], out var v))
            {
                return null;
            }

            return new Package
            {
                Id = new PackageId
                {
                    FamilyName = parts[0] + "_" + parts[4],
                    Version = new PackageVersion
                    {
                        Major = (ushort)v.Major, Minor = (ushort)v.Minor, Build = (ushort)Math.Max(v.Build, 0), Revision = (ushort)Math.Max(v.Revision, 0)
                    }
                }
            };
        }
    }

    public class PackageId
    {
        public string FamilyName { get; set; }

        public PackageVersion Version { get; set; }
    }
}
