namespace Common.Model
{
    /// <summary>
    /// Result of a telemetry request, sent as the response's error code.
    /// </summary>
    public enum ErrorCode
    {
        Success = 0,
        InvalidJson = 1,
        DbError = 2,
        CollectionDisabled = 3,
        ExceedLengthRang = 4,
        InvalidFullPackage = 5,
        NotInWhiteList = 6,
        MissingAppKey = 7,
        MissingAppName = 8,
    }
}
