/*
 * Stage values 0 to 2, and status values 0 to 9 that give progress, error and finished states for
 * each stage.
 */
namespace ValdeRel.PayloadTypes.DownloaderContract
{
    public enum StageType : int
    {
        Download = 0,
        Install = 1,
        Launch = 2,
    }

    public enum StatusType : int
    {
        DownloadPro = 0,
        DownloadErr = 1,
        DownloadCancel = 2,
        DownloadDone = 3,
        Installing = 4,
        InstallErr = 5,
        Installed = 6,
        Launching = 7,
        LaunchErr = 8,
        Launched = 9
    }
}
