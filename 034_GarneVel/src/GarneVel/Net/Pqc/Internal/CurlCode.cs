/*
 * Names curl result codes by their numeric values, where zero means success.
 */
namespace GarneVel.Net.Pqc.Internal
{
    internal enum CurlCode
    {
        CURLE_OK = 0,
        UnsupportedProtocol = 1,
        FailedInit = 2,
        UrlMalformat = 3,
        CouldNotResolveHost = 6,
        CouldNotConnect = 7,
        RemoteAccessDenied = 9,
        WriteError = 23,
        OutOfMemory = 27,
        OperationTimedout = 28,
        SendError = 55,
        RecvError = 56,
        /// <summary>
        /// Declared out of numeric order; only the assigned numbers matter.
        /// </summary>
        SslConnectError = 35,
        PeerFailedVerification = 60,
        AbortedByCallback = 42,
    }
}
