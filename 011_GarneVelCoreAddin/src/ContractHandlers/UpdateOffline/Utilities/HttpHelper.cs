/*
 * Downloads app packages and configuration XML through one shared `HttpClient`, created lazily
 * with a post-quantum handler that runs requests under impersonation. `Download` keeps a file
 * whose hash already matches. Otherwise it fetches into a temp file named after the expected hash,
 * resuming with a Range request if a partial file exists, and moves the file into place only after
 * a hash check. `GetXmlString` sends the caller's ETag as If-None-Match, accepts only XML that
 * passes the trust check, and returns the new ETag by reference. When either primary path fails,
 * the same request is retried with `LegacyHttpHelper`, and a successful retry is reported to
 * `MetricsAgent` together with the first exception.
 */
using GarneVel.CoreAddin.Metrics;
using GarneVel.Net.Pqc;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Impersonate;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;

namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Utilities
{
    public static class HttpHelper
    {
        /// <summary>
        /// `volatile` lets the unlocked first check in `EnsureHttpClient` see a fully built client
        /// published by another thread.
        /// </summary>
        private static volatile HttpClient _httpClient;

        private static readonly object Lock = new object();

        /// <summary>
        /// Falls back to "unknown" when the assembly version cannot be read.
        /// </summary>
        private static readonly string UserAgent = $"VantageCoreAddin/{typeof(HttpHelper).Assembly?.GetName()?.Version?.ToString() ?? "unknown"}";

        public static bool Download(string serverUrl, string savePath, string hash)
        {
            Exception primaryException = null;
            // Missing arguments fail at once and are not retried with the legacy downloader.
            if (string.IsNullOrEmpty(serverUrl) ||
                string.IsNullOrWhiteSpace(savePath) ||
                string.IsNullOrWhiteSpace(hash))
            {
                LogUtil.Logger.Error("Failed to download app,string is empty!");
                return false;
            }

            try
            {
                var fileInfo = new FileInfo(savePath);
                // A failure to create the secure folder also returns false without trying the
                // legacy path.
                if (fileInfo.DirectoryName == null || !FileSystemUtil.SystemSecureFolder.CreateFolder(fileInfo.DirectoryName))
                {
                    LogUtil.Logger.Error("Fail to create secured path:" + fileInfo.DirectoryName);
                    return false;
                }

                // A file whose hash already matches is treated as done. A mismatching file is
                // deleted so it can be replaced.
                if (fileInfo.Exists)
                {
                    if (CvHelper.CheckFileHash(fileInfo.FullName, hash))
                    {
                        LogUtil.Logger.Trace("File already downloaded:" + fileInfo.Name);
                        return true;
                    }
                    File.Delete(fileInfo.FullName);
                }

                // Putting the hash in the name means a partial file is resumed only for the same
                // expected content. For example, "app.zip" with hash "ab12" uses "app.zip.ab12".
                var tempFile = savePath + "." + hash;
                long existingBytes = 0;
                if (File.Exists(tempFile))
                {
                    existingBytes = new FileInfo(tempFile).Length;
                }

                EnsureHttpClient();

                using (var request = new HttpRequestMessage(HttpMethod.Get, serverUrl))
                {
                    request.Headers.Add("User-Agent", UserAgent);
                    if (existingBytes > 0)
                    {
                        // Asks only for the bytes after those already saved, as an open-ended
                        // range starting at `existingBytes`.
                        request.Headers.Range = new RangeHeaderValue(existingBytes, null);
                    }

                    // `ResponseHeadersRead` lets the body be streamed to disk instead of buffered
                    // in memory. The call blocks on the async send.
                    var response = _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
                    using (response)
                    {
                        // A 200 reply to a Range request carries the whole body, so the partial
                        // file is dropped. Resetting `existingBytes` makes the stream below open
                        // with Create instead of Append.
                        if (existingBytes > 0 && response.StatusCode == HttpStatusCode.OK)
                        {
                            // server ignored the Range header, start fresh
                            if (File.Exists(tempFile))
                            {
                                File.Delete(tempFile);
                            }
                            existingBytes = 0;
                        }

                        // Any other non-success status, including a refused range, throws and
                        // leads to the legacy retry.
                        response.EnsureSuccessStatusCode();

                        using (var stream = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                        using (var fileStream = new FileStream(tempFile, existingBytes > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write))
                        {
                            byte[] buffer = new byte[81920];
                            int bytesReceived;
                            // Copies in 81920-byte chunks until the response stream returns 0.
                            while ((bytesReceived = stream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                fileStream.Write(buffer, 0, bytesReceived);
                            }
                        }
                    }
                }

                // The hash covers the whole temp file, so resumed and new bytes must together
                // match.
                if (CvHelper.CheckFileHash(tempFile, hash))
                {
                    File.Move(tempFile, fileInfo.FullName);
                    LogUtil.Logger.Trace("File downloaded:" + fileInfo.Name);
                    return true;
                }

                // A bad temp file is deleted so the next attempt starts from byte 0. The method
                // then falls through to the legacy retry with no primary exception.
                File.Delete(tempFile);
                LogUtil.Logger.Warn("Download failed, hash is not correct:" + fileInfo.Name);
            }
            catch (Exception e)
            {
                primaryException = e;
                LogUtil.Logger.Error("Download " + serverUrl + " error:" + e.Message);
            }

            // Reached only after a hash mismatch or an exception; the earlier returns bypass the
            // legacy path.
            LogUtil.Logger.Warn("HttpHelper failed to download " + serverUrl + ", retrying with legacy downloader");
            bool fallbackSucceeded = LegacyHttpHelper.Download(serverUrl, savePath, hash);
            if (fallbackSucceeded)
            {
                MetricsAgent.LogLegacyFallbackSucceeded(serverUrl, primaryException);
            }
            return fallbackSucceeded;
        }

        /// <summary>
        /// Returns new trusted XML, or null on 304 Not Modified or when both downloaders fail.
        /// `lastEtag` is updated only when a new document is returned.
        /// </summary>
        public static string GetXmlString(string url, ref string lastEtag)
        {
            Exception primaryException = null;
            string xml = null;
            try
            {
                EnsureHttpClient();

                using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    request.Headers.Add("User-Agent", UserAgent);
                    if (!string.IsNullOrWhiteSpace(lastEtag))
                    {
                        // `ParseAdd` throws on a badly formed ETag, and that failure also leads to
                        // the legacy retry.
                        request.Headers.IfNoneMatch.ParseAdd(lastEtag);
                    }

                    using (var response = _httpClient.SendAsync(request).GetAwaiter().GetResult())
                    {
                        if (response.StatusCode == HttpStatusCode.NotModified)
                        {
                            // Returns from inside the try, so 304 skips the legacy retry and the
                            // caller keeps its cached copy.
                            return null;
                        }

                        response.EnsureSuccessStatusCode();
                        var payload = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        if (!CvHelper.IsXmlStringTrusted(payload, out var xmlError))
                        {
                            LogUtil.Logger.Debug(xmlError);
                            // An untrusted body is treated like a failed download and is retried
                            // through the legacy path.
                            throw new Exception("The document is not trusted");
                        }
                        xml = payload;
                        // Keeps the previous ETag if the response has none.
                        lastEtag = response.Headers.ETag?.Tag ?? lastEtag;
                    }
                }
            }
            catch (Exception e)
            {
                primaryException = e;
                LogUtil.Logger.Warn("Exception while download " + url + ", " + e.Message);
            }

            // After a successful read `xml` is set; it is still null here only when an exception
            // was caught.
            if (xml != null)
            {
                return xml;
            }

            LogUtil.Logger.Warn("HttpHelper.GetXmlString failed for " + url + ", retrying with legacy downloader");
            // The same `lastEtag` is passed on, so the legacy call can also send a conditional
            // request and update it.
            string fallbackXml = LegacyHttpHelper.GetXmlString(url, ref lastEtag);
            if (fallbackXml != null)
            {
                MetricsAgent.LogLegacyFallbackSucceeded(url, primaryException);
            }
            return fallbackXml;
        }

        /// <summary>
        /// Double-checked locking creates the client once for the whole process. If creation
        /// throws, the error is only logged and `_httpClient` stays null. The next send then throws
        /// inside the caller's try, and the caller uses the legacy path.
        /// </summary>
        private static void EnsureHttpClient()
        {
            if (_httpClient != null)
            {
                return;
            }

            lock (Lock)
            {
                if (_httpClient != null)
                {
                    return;
                }

                try
                {
                    var handler = PqcHttpClient.CreateHandler(new EnterImpersonationScope(() => new ImpersonateHelper()));
                    // Logs the target URI, the proxy or "Direct", and the server endpoint for each
                    // request.
                    handler.RequestDiagnostics = d => LogUtil.Logger.Info(
                        $"RequestUri: {d.RequestUri}, Proxy: {d.ProxyAddress ?? "Direct"}, Server: {d.ServerIpAddress}:{d.ServerPort}");

                    var client = PqcHttpClient.Create(handler, true);
                    // Turns off `HttpClient`'s own time limit, so a large download is not cut off
                    // by it.
                    client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
                    _httpClient = client;
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Warn(e.Message);
                }
            }
        }
    }
}
