namespace Tvsu.Logic
{
    /// <summary>What the engine is doing when it reports progress.</summary>
    public enum CURRENT_ACTION_TYPE
    {
        SEARCH,
        DOWNLOAD,
        INSTALL,
    }

    /// <summary>The steps of a search.</summary>
    public enum SEARCH_STEP
    {
        DownloadCatalog,
        DownloadDescriptors,
        Detect,
        Finished,
    }

    /// <summary>Progress of a search.</summary>
    public class SEARCH_PROGRESS_INFO
    {
        public SEARCH_STEP CurrentStep { get; set; }

        public int Percentage { get; set; }
    }

    /// <summary>Progress of the download part of a run.</summary>
    public class DOWNLOAD_PROGRESS
    {
        public long DownloadSize { get; set; }

        public long TotalSize { get; set; }

        public int TotalNumber { get; set; }

        public int Percentage { get; set; }
    }

    /// <summary>Progress of the install part of a run: the package being installed, how many are done of how many.</summary>
    public class INSTALL_PROGRESS
    {
        public string PackageID { get; set; }

        public int DownloadNumber { get; set; }

        public int TotalNumber { get; set; }

        public int Percentage { get; set; }
    }

    /// <summary>Progress of a download-and-install run.</summary>
    public class DOWNLOAD_AND_INSTALL_PROGRESS_INFO
    {
        public CURRENT_ACTION_TYPE CurrentActionType { get; set; }

        public DOWNLOAD_PROGRESS DownloadProgress { get; set; } = new DOWNLOAD_PROGRESS();

        public INSTALL_PROGRESS InstallProgress { get; set; } = new INSTALL_PROGRESS();
    }

    public delegate void pluginsearchprogressDelegate(SEARCH_PROGRESS_INFO info);

    public delegate void plugindownloadandinstallprogressDelegate(DOWNLOAD_AND_INSTALL_PROGRESS_INFO info);
}
