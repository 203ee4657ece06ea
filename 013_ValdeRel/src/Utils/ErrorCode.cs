namespace ValdeRel.Utils
{
    /// <summary>
    /// Result codes of the handlers and of EventHelper.FireCustomEvent (0 is success).
    /// </summary>
    public enum ErrorCode
    {
        Success = 0,
        Fail = 1,
        Error = -1,
    }
}
