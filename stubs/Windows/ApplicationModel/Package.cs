// Stand-in for WinRT Windows.ApplicationModel.Package: an installed package's version and status (always healthy).
namespace Windows.ApplicationModel
{
    public sealed class Package
    {
        internal Package(System.Version version)
        {
            Id = new PackageId(new PackageVersion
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
        internal PackageId(PackageVersion version)
        {
            Version = version;
        }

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
