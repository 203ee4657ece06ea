namespace SmartColorAddin.ContractHandlers
{
    /// <summary>
    /// Error codes of the colour manager's replies.
    /// </summary>
    public enum StatusCode
    {
        Succeed = 0,
    }
}
