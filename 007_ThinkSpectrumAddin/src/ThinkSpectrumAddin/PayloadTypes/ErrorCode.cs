namespace ThinkSpectrumAddin.PayloadTypes
{
    /// <summary>
    /// Codes the command handlers put in Response.ErrorCode; a request the handler could not carry out (a payload
    /// that is missing or cannot be read, a failing display core) gets ContractImplementationFailure.
    /// </summary>
    public enum ErrorCode
    {
        ContractImplementationFailure = 500,
    }
}
