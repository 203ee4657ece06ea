using System;

namespace Tvt.FileDownloader
{
    /// <summary>Where the download of a file stands.</summary>
    public enum DownloadStatus
    {
        NOT_STARTED,
        COMPLETED,
        FAILED,
    }

    /// <summary>A download from the update server failed.</summary>
    public class DownloadException : Exception
    {
        public DownloadException(string message) : base(message)
        {
        }
    }

    /// <summary>The connection settings can't be used to reach a server.</summary>
    public class ConnectException : Exception
    {
        public ConnectException(string message) : base(message)
        {
        }
    }

    /// <summary>A repository (server or folder) can't be reached.</summary>
    public class ConnectionFailureException : Exception
    {
        public ConnectionFailureException(string message) : base(message)
        {
        }
    }
}
