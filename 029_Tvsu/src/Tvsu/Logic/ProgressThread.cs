namespace Tvsu.Logic
{
    /// <summary>
    /// The engine's run outcomes (their numbers are the status codes of the contract replies: 0 success).
    /// </summary>
    public class ProgressThread
    {
        public enum ResultStatus
        {
            SUCCESS = 0,
            NO_UPDATES = 1,
            NO_CONNECTION = 2,
            CANCELLED = 3,
            UNKNOWN = 4,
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
