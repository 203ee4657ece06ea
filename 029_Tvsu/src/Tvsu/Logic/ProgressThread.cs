namespace Tvsu.Logic
{
    /// <summary>
    /// The engine's run outcomes (their numbers are the status codes of the contract replies: 0 success).
    /// </summary>
    public class ProgressThread
    {
        public enum ResultStatus
        {
            Successful = 0,
            NO_UPDATES = 1,
            NO_CONNECTION = 2,
            CANCELLED = 3,
            UNKNOWN = 4,
            INVALID_XML_INPUT = 5,
            COMPLETED = 6,
            SUCCESS_REBOOT_Required = 7,
            SuccessfulNotNeed = 8,
            SearchCancel = 9,
            Failure = 10,
            TaskStatusOk = 11,
            TaskStatusError = 12,
            CancelDownloadAndInstallation = 13,
            DeferDownloadAndInstallation = 14,
            DownloadAndInstallationFailed = 15,
            ExceptionDownloadAndInstall = 16,
            CancelInstallSuccessful = 17,
            CancelCheckUpdateSuccessful = 18,
        }

        /// <summary>The state of a download-and-install run.</summary>
        public enum ThreadStatus
        {
            idle,
            Success,
            FINISHED,
            BeignCancelled,
            Cancel,
        }
    }
}
