// Stand-in for WinRT Windows.ApplicationModel.Package: an installed package's family name, version and status (always
// healthy).
namespace Windows.ApplicationModel
{
    public sealed class Package
    {
        internal Package(string familyName, System.Version version)
        {
            Id = new PackageId(familyName, new PackageVersion
            {
                Major = (ushort)version.Major,
                Minor = (ushort)version.Minor,
                Build = (ushort)version.Build,
                Revision = (ushort)version.Revision,
            });
        }

        public PackageId Id { get; }

        public PackageStatus Status { get; } = new PackageStatus();
    }

    public sealed class PackageId
    {
        internal PackageId(string familyName, PackageVersion version)
        {
            FamilyName = familyName;
            Version = version;
        }

        public string FamilyName { get; }

        public PackageVersion Version { get; }
    }

    public struct PackageVersion
    {
        public ushort Major;

        public ushort Minor;

        public ushort Build;

        public ushort Revision;
    }

    public sealed class PackageStatus
    {
        public bool VerifyIsOK() => true;
    }
}
