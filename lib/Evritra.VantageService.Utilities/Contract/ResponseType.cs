namespace Evritra.VantageService.Utilities.Contract
{
    /// <summary>
    /// Kind of a reply; sent as its number. 0 is a final result, 1 a progress report.
    /// </summary>
    public enum ResponseType
    {
        Final = 0,
        Stage = 1,
        Unknown = 2,
        ProtocolError = 3,
        Success = 4,
        ResultString = 5,
        RawData = 6,
        MetricResponse = 7,
        CompletedWithError = 8,
        Payload = 9,
        Event = 10,
        // The companion addin's kinds of final replies.
        String = 11,
        Struct = 12,
        Normal = 13,
        OK = 14,
        Shortlived = 15,
        Sync = 16,
        DownloadCompleted = 17,
        Cancelable = 18,
        // Other names the addins give a final reply: each is sent as a final result.
        UNICAST = Final,
        Unicast = Final,
        ASYNC_REPLY = Final,
        Object = Final,
        Value = Final,
        Result = Final,
        Message = Final,
        Response = Final,
        Async = Final,
        END = Final,
        COMPLETED = Final,
        OUTPUT = Final,
        ACTION = Final,
        Undefined = Final,
        ValueSet = Final,
        KOfflineFinalPayload = Final,
        SUCCESS = Success,
        // The reply to a request no handler takes.
        Invalid = Unknown,
        // Other names of a progress report.
        Progress = Stage,
        CALLBACK = Stage,
    }
}
