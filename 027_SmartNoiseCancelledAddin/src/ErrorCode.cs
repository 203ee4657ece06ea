namespace SmartNoiseCancelledAddin
{
    /// <summary>
    /// A reply's error code where the responders name it rather than number it: 0, the request done.
    /// </summary>
    public enum ErrorCode
    {
        Succeed = 0,
    }
}
