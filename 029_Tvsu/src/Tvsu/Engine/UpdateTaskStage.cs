/*
 * Names the stages of an update task; values are implicit, Idle is 0, in declaration order.
 */
namespace Tvsu.Engine
{
    public enum UpdateTaskStage
    {
        Idle,
        checking,
        downloading,
        installing,
        manualchecking,
        cmdchecking,
        None,
        resolvedependency,
        needDownload,
        finishedInstall,
        finishedForceInstall,
        Rolledback,
        DownloadOrInstallCanceling,
    }
}
