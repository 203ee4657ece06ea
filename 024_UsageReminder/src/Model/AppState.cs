namespace UsageReminder.Model
{
    /// <summary>
    /// Both dates are kept as strings, and their format is set by the code that writes them.
    /// </summary>
    public class AppState
    {
        /// <summary>
        /// Date of Last Run of the Notification
        /// </summary>
        public string DateOfLastRun { get; set; }
        /// <summary>
        /// Date of Last Sweepstake Notification Enrollment
        /// </summary>
        public string DateOfLastSweepstakesEnroll { get; set; }
    }
}
