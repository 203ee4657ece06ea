namespace Tvsu.Engine
{
    /// <summary>
    /// State of one package of the update task.
    /// </summary>
    public enum UpdateTaskStatus
    {
        WaitingDownload,
        downloadfailed,
        WaitingInstall,
        pendinginstall,
        installing,
        installed,
        installfailed,
        pendingreboot,
        pendingdetectinstall,
        canceled,
        UserCanceled,
        NoLongerNeeded,
        NOT_ENOUGH_DISKSPACE,
        IsSucceeded,
        Completed,
    }
}
