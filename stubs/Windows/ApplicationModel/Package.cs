// Stand-in for a WinRT package, read from its full name (see PackageManager).
using System;

namespace Windows.ApplicationModel
{
    public class Package
    {
        public PackageId Id { get; private set; }

        public PackageStatus Status { get; } = new PackageStatus();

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
                    Name = parts[0],
                    FamilyName = parts[0] + "_" + parts[4],
                    FullName = fullName,
                    Version = new PackageVersion
                    {
                        Major = (ushort)v.Major, Minor = (ushort)v.Minor, Build = (ushort)Math.Max(v.Build, 0), Revision = (ushort)Math.Max(v.Revision, 0)
                    }
                }
            };
        }
    }
}
