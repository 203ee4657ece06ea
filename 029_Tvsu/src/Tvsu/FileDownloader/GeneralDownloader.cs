using System;
using System.IO;
using System.Net;
using Evritra.VantageService.Utilities;
using Tvt.FileDownloader;

namespace Tvsu.FileDownloader
{
    /// <summary>Fetches one file (from an http(s) address or a folder path) to its local path, through the engine's connection settings.</summary>
    public class GeneralDownloader
    {
        /// <summary>Why the last download failed.</summary>
        public string ExceptionMessage { get; private set; } = string.Empty;

        public bool Download(FileToDownloadBean file)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file.LocalPath));
                if (File.Exists(file.ServerPath))
                {
                    File.Copy(file.ServerPath, file.LocalPath, true);
                }
                else
                {
                    using (var client = new WebClient())
                    {
                        var connection = new Tvsu.ConnectionSettings.ConnectionSettings().GetConnectionForURL(file.ServerPath);
                        client.Proxy = connection.HostAddress == null ? null
                            : connection.HostPort == 0 ? new WebProxy(connection.HostAddress) : new WebProxy(connection.HostAddress, connection.HostPort);
                        client.DownloadFile(file.ServerPath, file.LocalPath);
                    }
                }
                file.Status = DownloadStatus.COMPLETED;
                return true;
            }
            catch (Exception ex) when (ex is WebException || ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                ExceptionMessage = ex.Message;
                file.Status = DownloadStatus.FAILED;
                LogUtil.Logger.Info($"GeneralDownloader: {file.ServerPath}: {ex.Message}");
                return false;
            }
        }
    }
}
