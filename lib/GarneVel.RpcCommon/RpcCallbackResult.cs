namespace GarneVel.RpcCommon
{
    /// <summary>
    /// What the caller answers to a progress report or a heartbeat.
    /// </summary>
    public enum RpcCallbackResult
    {
        Success = 0,
        CancellationPending = 1,
        RpcListenCanceled = 2,
        // Other names callers answer by: go on, or stop.
        OK = Success,
        Succeeded = Success,
        ContinueReceiving = Success,
        Canceled = CancellationPending,
        QuitCommunication = RpcListenCanceled,
    }
}
