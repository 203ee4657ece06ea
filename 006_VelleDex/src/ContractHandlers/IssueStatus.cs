namespace VelleDex.ContractHandlers
{
    /// <summary>
    /// An issue's state in the issue database (the Status column). Fixing, Fixed and FixFailed are the final states
    /// a driver update shows in the history; Fixed issues give the average repair time.
    /// </summary>
    public enum IssueStatus
    {
        Detected = 0,
        Notified = 1,
        FixApproved = 2,
        Fixing = 3,
        Fixed = 4,
        FixFailed = 5,
        Ignored = 6,
        UserDependent = 7
    }
}
