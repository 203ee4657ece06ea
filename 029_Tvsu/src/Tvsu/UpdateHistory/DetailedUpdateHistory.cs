namespace Tvsu.UpdateHistory
{
    /// <summary>
    /// One entry of the update history: the package, when it was installed (ticks) and how it went.
    /// </summary>
    public class DetailedUpdateHistory
    {
        public string Id { get; set; }
        public string PackageName { get; set; }
        public string PackageDesc { get; set; }
        public string Version { get; set; }
        public long InstallDate { get; set; }
        public string Status { get; set; }
        public string PackageSize { get; set; }
        public string PackageReleaseDate { get; set; }
        public string RebootType { get; set; }
        public string Crc { get; set; }
        public string HardwareId { get; set; }
        public string PackageSeverity { get; set; }
    }
}
