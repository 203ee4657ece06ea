/*
 * Update states and repository kinds. Members take implicit values from 0 in declaration order, so
 * inserting or reordering members changes the numbers stored or compared elsewhere.
 */
namespace Tvsu.Beans
{
    /// <summary>
    /// Shares many names with UpdateStatus but not the same numbers, because UpdateStatus also has
    /// TO_INSTALL. INSTALL_SUCCESSFUL is 2 here and 3 there, so convert between the two by name,
    /// not by integer cast.
    /// </summary>
    public enum ErrorUpdateStatus
    {
        CANDIDATE,
        PICK_LIST,
        INSTALL_SUCCESSFUL,
        INSTALL_FAILED,
        EXPIRED,
        DEFERRED,
        NOT_SUPPORTED,
        DECLINED,
        INSTALL_PENDING,
        INSTALL_AFTER_REBOOT,
        INSTALL_PAUSE_CANCEL,
        INSTALL_PAUSE_CANCEL_DEFERRED,
        DOWNLOAD_FAILED,
        CANCELED,
    }

    public enum RepositoryTypes
    {
        UNKNOWN,
        SUPPORTCENTER,
        LOCAL,
        PRELOAD,
    }

    public enum UpdateStatus
    {
        CANDIDATE,
        PICK_LIST,
        TO_INSTALL,
        INSTALL_SUCCESSFUL,
        INSTALL_FAILED,
        EXPIRED,
        DEFERRED,
        NOT_SUPPORTED,
        DECLINED,
        INSTALL_PENDING,
        INSTALL_UNDEFINED,
        INSTALL_AFTER_REBOOT,
        INSTALL_PAUSE_CANCEL,
        INSTALL_PAUSE_CANCEL_DEFERRED,
        DOWNLOAD_FAILED,
        CANCELED,
        NOT_INSTALLED,
        CU_FAILED,
        DISM_Success_REBOOT_REQUIRED,
        RollbackSuccess,
        AvailableForPrefetch,
        FinishedPrefetch,
        PrefetchFailed,
        NotApplicable,
        Unknown,
    }
}
