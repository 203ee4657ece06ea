namespace Evritra.VantageService.Utilities.Contract
{
    /// <summary>
    /// A reply's error code where it is named rather than numbered: 0, the request done.
    /// </summary>
    public enum ErrorCode
    {
        Succeed = 0,
    }
}
