namespace VelleDex.ContractHandlers
{
    /// <summary>
    /// The DetectStatus a detection module reports for an issue report.
    /// </summary>
    public enum DetectStatus
    {
        IssueDetected,
        NoIssueDetected,
        DetectionError
    }
}
