namespace Tvt.FileDownloader
{
    /// <summary>
    /// A file of a package to fetch: where it is on the server, where it goes here, and its SHA-256 hash.
    /// </summary>
    public class FileToDownloadBean
    {
        public string ServerPath { get; set; }

        public string LocalPath { get; set; }

        public string CRC { get; set; }

        public long Size { get; set; }

        public DownloadStatus Status { get; set; }
    }
}
