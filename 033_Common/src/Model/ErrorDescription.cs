namespace Common.Model
{
    /// <summary>
    /// The response's error description for each error code.
    /// </summary>
    public static class ErrorDescription
    {
        public static string ToDescription(ErrorCode code)
        {
            switch (code)
            {
                case ErrorCode.Success:
                    return "Success";
                case ErrorCode.InvalidJson:
                    return "The payload is not valid JSON";
                case ErrorCode.DbError:
                    return "The event could not be stored";
                case ErrorCode.CollectionDisabled:
                    return "Metric collection is disabled";
                case ErrorCode.ExceedLengthRang:
                    return "The payload is empty or too long";
                case ErrorCode.InvalidFullPackage:
                    return "The event data is not a full package";
                case ErrorCode.NotInWhiteList:
                    return "The app is not in the white list";
                case ErrorCode.MissingAppKey:
                    return "The app key is missing";
                case ErrorCode.MissingAppName:
                    return "The app name is missing";
                default:
                    return code.ToString();
            }
        }
    }
}
