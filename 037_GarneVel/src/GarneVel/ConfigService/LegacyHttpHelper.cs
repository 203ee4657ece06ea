/*
 * Downloads files, fetches XML and checks connectivity with WebClientEx and HttpWebRequest through
 * the system proxy, and serves as the fallback for HttpHelper. Each method catches its own
 * exceptions, logs them and returns false or null rather than throwing. Downloads resume into a
 * temp file named after the hash and are moved into place only after the hash matches. The temp
 * file uses the same naming as the PQC path.
 */
using System;
using System.IO;
using System.Net;
using GarneVel.Utilities.CVHelper.Validation;
using GarneVel.ConfigService.Metrics;
using Evritra.VantageService.Utilities.FileSystemUtil;
using Evritra.VantageService.Utilities.Impersonate;
using Evritra.VantageService.Utilities.LogUtil;

namespace GarneVel.ConfigService
{
    public static class LegacyHttpHelper
    {
        private static readonly string UserAgent = "VantageService/" + (VantageSvcVersionDetector.GetVantageSvcVersion() ?? "unknown");

        /// <summary>
        /// Also set through HttpHelper.SetOutboundRule. It blocks Download and GetXmlString, but
        /// IsNetworkConnected does not read it.
        /// </summary>
        private static bool _outboundAllowed = true;

        public static void SetOutboundRule(bool allowed)
        {
            _outboundAllowed = allowed;
        }

        public static bool Download(string serverUrl, string savePath, string hash)
        {
            if (string.IsNullOrEmpty(serverUrl)
                || string.IsNullOrWhiteSpace(savePath)
                || !_outboundAllowed
                || string.IsNullOrWhiteSpace(hash))
            {
                return false;
            }

            try
            {
                var fileInfo = new FileInfo(savePath);
                if (fileInfo.DirectoryName == null || !SystemSecureFolder.CreateFolder(fileInfo.DirectoryName))
                {
                    Logger.Error("Fail to create secured path:" + fileInfo.DirectoryName);
                    return false;
                }

                // An existing file with the right hash returns true without touching the network;
                // otherwise the file is deleted and fetched again.
                if (fileInfo.Exists)
                {
                    if (CvHelper.CheckFileHash(fileInfo.FullName, hash))
                    {
                        Logger.Trace("File already downloaded:" + fileInfo.Name);
                        return true;
                    }

                    File.Delete(fileInfo.FullName);
                }

                DeleteLeftoversTemporaryFiles(savePath, hash);

                var tempFilePath = savePath + "." + hash;
                long existLength = 0;

                if (File.Exists(tempFilePath))
                {
                    var fi = new FileInfo(tempFilePath);
                    existLength = fi.Length;
                }

                using (var client = new WebClientEx(existLength))
                {
                    client.Headers.Add(HttpRequestHeader.UserAgent, UserAgent);
                    
                    client.Proxy = GetSystemWebProxy();

                    // With a partial temp file, the response is appended to it; otherwise the
                    // whole body is written straight to the temp path. Both cases end at the hash
                    // check.
                    if (File.Exists(tempFilePath))
                    {
                        using (var stream = client.OpenRead(serverUrl))
                        using (var fs = new FileStream(tempFilePath, FileMode.Append, FileAccess.Write))
                        {
                            stream?.CopyTo(fs);
                        }
                    }
                    else
                    {
                        client.DownloadFile(serverUrl, tempFilePath);
                    }
                }

                // A hash mismatch deletes the temp file and returns false, so the next attempt
                // starts from zero.
                if (CvHelper.CheckFileHash(tempFilePath, hash))
                {
                    File.Move(tempFilePath, fileInfo.FullName);
                    Logger.Trace("File downloaded:" + fileInfo.Name);
                    return true;
                }

                File.Delete(tempFilePath);
                Logger.Warn("Download failed, hash is not correct:" + fileInfo.Name);
            }
            catch (Exception e)
            {
                // Any exception thrown along the way, whether from the network, the file system or
                // the hash check, is logged, recorded through MetricsAgent and reported as false.
                Logger.Error($"Download {serverUrl} error:{e.Message}");
                MetricsAgent.LogDownloadException(serverUrl, e.Message, e.GetType().ToString());
            }

            return false;
        }

        public static string GetXmlString(string url, ref string lastEtag)
        {
            string result = null;

            if (!_outboundAllowed)
            {
                return result;
            }

            try
            {
                using (var client = new WebClientEx(0))
                {
                    client.Headers.Add(HttpRequestHeader.UserAgent, UserAgent);
                    client.Proxy = GetSystemWebProxy();
                    // The If-None-Match header is added from lastEtag as is, on every request.
                    client.Headers.Add(HttpRequestHeader.IfNoneMatch, lastEtag);

                    var documentResult = client.DownloadString(url);

                    if (!CvHelper.IsXmlStringTrusted(documentResult, out var errorMessage))
                    {
                        Logger.Debug(errorMessage);
                        // Throwing sends an untrusted document to the same catch as a network
                        // error, which returns null and leaves lastEtag unchanged.
                        throw new Exception("The document is not trusted");
                    }

                    result = documentResult;
                    // Replaced by the response's ETag, which is null when the header is absent.
                    lastEtag = client.ResponseHeaders?.Get("ETag");
                }
            }
            catch (Exception e)
            {
                Logger.Warn("Exception while download " + url + ", " + e.Message);
            }

            return result;
        }

        public static bool IsNetworkConnected(string testUrl)
        {
            try
            {
                var url = HttpWebRequest.CreateHttp(testUrl);
                url.Method = "HEAD";
                // 3000 ms matches the 3 s bound on the PQC check. GetResponse throws for error
                // statuses, so reaching the using block means the server answered without an error
                // status.
                url.Timeout = 3000;
                url.Proxy = GetSystemWebProxy();

                using ((HttpWebResponse)url.GetResponse())
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.Warn($"Failed to access Url {testUrl}: ! " + e.Message);
            }

            return false;
        }

        /// <summary>
        /// Same cleanup as the copy in HttpHelper: temp files named after the target with a
        /// different hash suffix are deleted. The prefix match ignores case; the hash comparison
        /// does not.
        /// </summary>
        private static void DeleteLeftoversTemporaryFiles(string targetFilePath, string hash)
        {
            var directoryPath = Path.GetDirectoryName(targetFilePath);
            if (directoryPath == null)
            {
                return;
            }

            var targetFileName = Path.GetFileName(targetFilePath);
            var di = new DirectoryInfo(directoryPath);
            var files = di.GetFiles();
            foreach (var file in files)
            {
                if (!file.Name.StartsWith(targetFileName + ".", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var tempFileHash = file.Name.Substring(targetFileName.Length + 1);
                if (!hash.Equals(tempFileHash))
                {
                    try
                    {
                        File.Delete(file.FullName);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"Delete temp file {file.FullName} error:{ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the system proxy inside an ImpersonateHelper scope, which is disposed before
        /// the proxy object is returned to the caller.
        /// </summary>
        private static IWebProxy GetSystemWebProxy()
        {
            using (var impersonateHelper = new ImpersonateHelper())
            {
                return WebRequest.GetSystemWebProxy();
            }
        }
    }
}
