namespace Tvt.FileDownloader
{
    /// <summary>Told the download progress of a task (percent of the bytes to download).</summary>
    public delegate void downloadingDelegate(int percentage);
}
