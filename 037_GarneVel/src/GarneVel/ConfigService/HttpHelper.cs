/*
 * Sends downloads, XML fetches and connectivity checks over a PQC-capable HttpClient, falling back
 * to LegacyHttpHelper when that attempt fails. Each public method calls a TryPqc method that
 * returns the exception instead of throwing; null means the PQC path produced an answer. A
 * fallback metric is logged only when the legacy call then succeeds. One static client is built
 * lazily under Lock and shared by all calls. SetOutboundRule switches both helpers, and CancelAll
 * aborts work tied to the current global token, then swaps in a fresh one.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

using GarneVel.Net.Pqc;
using GarneVel.Utilities.CVHelper.Validation;
using GarneVel.ConfigService.Metrics;
using Evritra.VantageService.Utilities.FileSystemUtil;
using Evritra.VantageService.Utilities.Impersonate;
using Evritra.VantageService.Utilities.LogUtil;

namespace GarneVel.ConfigService
{
    public static class HttpHelper
    {
        private static readonly object Lock = new object();
        private static readonly string UserAgent = "VantageService/" + (VantageSvcVersionDetector.GetVantageSvcVersion() ?? "unknown");

        private static HttpClient _httpClient;
        private static bool _outboundAllowed = true;
        /// <summary>
        /// Replaced by CancelAll. TryPqcDownload reads the token when it starts, so a cancel
        /// reaches downloads already running but not ones started later.
        /// </summary>
        private static CancellationTokenSource _globalCts = new CancellationTokenSource();

        /// <summary>
        /// The legacy helper keeps its own flag, so both are set here so that fallbacks obey the
        /// same rule.
        /// </summary>
        public static void SetOutboundRule(bool allowed)
        {
            _outboundAllowed = allowed;
            LegacyHttpHelper.SetOutboundRule(allowed);
        }

        public static void CancelAll()
        {
            lock (Lock)
            {
                try
                {
                    // Cancel throws if a registered callback throws. The finally block still
                    // disposes and replaces the source, so later calls get a usable token.
                    _globalCts.Cancel();
                }
                catch
                {
                    // ignored
                }
                finally
                {
                    _globalCts.Dispose();
                    _globalCts = new CancellationTokenSource();
                }
            }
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

            // Null with success false happens when the save folder cannot be created; the call
            // then ends without trying the legacy path.
            var ex = TryPqcDownload(serverUrl, savePath, hash, out var success);
            if (ex == null)
            {
                return success;
            }

            // A cancellation from CancelAll is not retried through the legacy path.
            if (ex is OperationCanceledException)
            {
                Logger.Warn($"PQC download {serverUrl} canceled");
                return false;
            }

            Logger.Warn($"PQC download {serverUrl} failed: {ex.Message}, fallback to legacy");
            var fallbackSuccess = LegacyHttpHelper.Download(serverUrl, savePath, hash);
            
            // If fallback succeeded, log the fallback
            if (fallbackSuccess)
            {
                MetricsAgent.LogPqcFallback(serverUrl, ex.Message, ex.GetType().ToString(), "Download");
            }

            return fallbackSuccess;
        }

        public static string GetXmlString(string url, ref string lastEtag)
        {
            if (!_outboundAllowed)
            {
                return null;
            }

            var ex = TryPqcGetXmlString(url, ref lastEtag, out var content, out var notModified);
            if (ex == null)
            {
                // A 304 Not Modified answer returns null, the same as a failure, and leaves
                // lastEtag unchanged.
                return notModified ? null : content;
            }

            Logger.Warn($"PQC GetXmlString {url} failed: {ex.Message}, fallback to legacy");
            var result = LegacyHttpHelper.GetXmlString(url, ref lastEtag);
            
            // If fallback succeeded, log the fallback
            if (result != null)
            {
                MetricsAgent.LogPqcFallback(url, ex.Message, ex.GetType().ToString(), "GetXmlString");
            }
            
            return result;
        }

        /// <summary>
        /// Only an exception or the 3 s timeout in the PQC check leads on to the legacy check.
        /// </summary>
        public static bool IsNetworkConnected(string testUrl)
        {
            var ex = TryPqcIsNetworkConnected(testUrl, out var result);
            if (ex == null) return result;
            Logger.Warn($"PQC IsNetworkConnected {testUrl} failed: {ex.Message}, fallback to legacy");
            var fallbackResult = LegacyHttpHelper.IsNetworkConnected(testUrl);
            
            // If fallback succeeded, log the fallback
            if (fallbackResult)
            {
                MetricsAgent.LogPqcFallback(testUrl, ex.Message, ex.GetType().ToString(), "IsNetworkConnected");
            }
            
            return fallbackResult;
        }

        // ---- PQC attempts ----

        private static Exception TryPqcDownload(
            string serverUrl, string savePath, string hash, out bool success)
        {
            success = false;
            try
            {
                var fileInfo = new FileInfo(savePath);
                if (fileInfo.DirectoryName == null || !SystemSecureFolder.CreateFolder(fileInfo.DirectoryName))
                {
                    Logger.Error("Fail to create secured path:" + fileInfo.DirectoryName);
                    return null;
                }

                // A file that already matches the hash counts as success with no network traffic.
                // A file that does not match is deleted before downloading again.
                if (fileInfo.Exists)
                {
                    if (CvHelper.CheckFileHash(fileInfo.FullName, hash))
                    {
                        Logger.Trace("File already downloaded:" + fileInfo.Name);
                        success = true;
                        return null;
                    }

                    File.Delete(fileInfo.FullName);
                }

                DeleteLeftoversTemporaryFiles(savePath, hash);

                // Partial data is kept in savePath plus "." plus hash, so a resumed transfer only
                // continues bytes of the same expected content. For savePath a.bin and hash h, it
                // resumes into a.bin.h, the same name the legacy path uses.
                var tempFilePath = savePath + "." + hash;
                var existLength = File.Exists(tempFilePath) ? new FileInfo(tempFilePath).Length : 0L;
                var ct = _globalCts.Token;

                EnsureHttpClient();

                using (var request = new HttpRequestMessage(HttpMethod.Get, serverUrl))
                {
                    request.Headers.Add("User-Agent", UserAgent);

                    // Requests the remainder starting at the current temp length; for example,
                    // 4096 existing bytes send bytes=4096-.
                    if (existLength > 0)
                    {
                        request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(existLength, null);
                    }

                    using (var response = _httpClient
                        .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
                        .GetAwaiter().GetResult())
                    {
                        // A 200 reply to a range request carries the whole body, so the partial
                        // file is dropped and writing restarts with FileMode.Create.
                        if (existLength > 0 && response.StatusCode == HttpStatusCode.OK)
                        {
                            if (File.Exists(tempFilePath)) File.Delete(tempFilePath);
                            existLength = 0L;
                        }

                        // Any non-success status throws here, and Download receives it as the
                        // reason to fall back.
                        response.EnsureSuccessStatusCode();

                        using (var networkStream = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                        using (var fileStream = new FileStream(
                            tempFilePath,
                            existLength > 0 ? FileMode.Append : FileMode.Create,
                            FileAccess.Write))
                        {
                            var buffer = new byte[81920];
                            int bytesRead;
                            while ((bytesRead = networkStream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                // Cancellation is checked between reads, once per chunk of up to
                                // 81920 bytes.
                                ct.ThrowIfCancellationRequested();
                                fileStream.Write(buffer, 0, bytesRead);
                            }
                        }
                    }
                }

                // Only a hash match moves the temp file to savePath. A mismatch deletes the temp
                // file and returns InvalidDataException, which makes Download fall back to a full
                // legacy download.
                if (CvHelper.CheckFileHash(tempFilePath, hash))
                {
                    File.Move(tempFilePath, fileInfo.FullName);
                    Logger.Trace("File downloaded (PQC):" + fileInfo.Name);
                    success = true;
                    return null;
                }

                File.Delete(tempFilePath);
                Logger.Warn("PQC download failed, hash is not correct:" + fileInfo.Name);
                return new InvalidDataException($"Hash mismatch for {fileInfo.Name}");
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        private static Exception TryPqcGetXmlString(
            string url, ref string lastEtag,
            out string content, out bool notModified)
        {
            content = null;
            notModified = false;

            try
            {
                EnsureHttpClient();

                using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    request.Headers.Add("User-Agent", UserAgent);
                    if (!string.IsNullOrWhiteSpace(lastEtag))
                    {
                        // Sent only when an ETag is known, so the server can answer 304. A value
                        // that does not parse as an entity tag throws and leads to the legacy
                        // fetch.
                        request.Headers.IfNoneMatch.ParseAdd(lastEtag);
                    }

                    var sending = _httpClient.SendAsync(request);
                    // The PQC handler never stops a transfer it has started, so the wait is bounded
                    // as the legacy path's is (WebClient's 100 s).
                    if (Task.WaitAny(new[] { sending }, TimeSpan.FromSeconds(100)) < 0)
                    {
                        // The TimeoutException is returned like any other failure and sends the
                        // call to the legacy fetch.
                        return new TimeoutException($"No answer from {url}");
                    }

                    using (var response = sending.GetAwaiter().GetResult())
                    {
                        if (response.StatusCode == HttpStatusCode.NotModified)
                        {
                            notModified = true;
                            return null;
                        }

                        response.EnsureSuccessStatusCode();
                        var result = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        // The body must pass CvHelper.IsXmlStringTrusted before it is returned or
                        // its ETag stored, so rejected content never advances lastEtag.
                        if (!CvHelper.IsXmlStringTrusted(result, out var errorMessage))
                        {
                            Logger.Debug(errorMessage);
                            return new InvalidDataException($"The document is not trusted");
                        }

                        content = result;
                        // Keeps the previous ETag when the response has none.
                        lastEtag = response.Headers.ETag?.Tag ?? lastEtag;
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        private static Exception TryPqcIsNetworkConnected(string testUrl, out bool connected)
        {
            connected = false;
            try
            {
                EnsureHttpClient();
                using (var request = new HttpRequestMessage(HttpMethod.Head, testUrl))
                {
                    request.Headers.Add("User-Agent", UserAgent);
                    var sending = _httpClient.SendAsync(request);
                    // Bounded as the legacy check is (3 s), for the same reason as in GetXmlString.
                    if (Task.WaitAny(new[] { sending }, TimeSpan.FromSeconds(3)) < 0)
                    {
                        return new TimeoutException($"No answer from {testUrl}");
                    }

                    using (var response = sending.GetAwaiter().GetResult())
                    {
                        // Any received status counts as an answer. Only success codes mean
                        // connected, and a non-success status returns false without trying the
                        // legacy check.
                        connected = response.IsSuccessStatusCode;
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        // ---- shared helpers ----

        private static void DeleteLeftoversTemporaryFiles(string targetFilePath, string hash)
        {
            // Deletes temp files for the same target whose suffix names a different hash, so only
            // the partial download for the current hash is kept for resuming. For target a.bin and
            // hash h, a.bin.h stays and a.bin.old is deleted. The prefix match ignores case, but
            // the hash comparison does not.
            var directoryPath = Path.GetDirectoryName(targetFilePath);
            if (directoryPath == null)
            {
                return;
            }

            var targetFileName = Path.GetFileName(targetFilePath);
            var di = new DirectoryInfo(directoryPath);
            // Errors from GetFiles are not caught here and reach the catch in TryPqcDownload.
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
        /// Double-checked locking: the unlocked test skips Lock once the client exists, and the
        /// second test stops two threads that both saw null from building two clients.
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
                    // The handler is given an impersonation scope built from ImpersonateHelper.
                    // Its diagnostics callback logs the request URI, the proxy and the server
                    // address for each request.
                    var handler = PqcHttpClient.CreateHandler(
                        new EnterImpersonationScope(() => new ImpersonateHelper()));
                    handler.RequestDiagnostics = (tlsDiag) =>
                    {
                        Logger.Info(
                            $"RequestUri: {tlsDiag.RequestUri}, " +
                            $"Proxy: {tlsDiag.ProxyAddress ?? "Direct"}, " +
                            $"Server: {tlsDiag.ServerIpAddress}:{tlsDiag.ServerPort}");
                    };
                    _httpClient = PqcHttpClient.Create(handler, true);
                    // With no client-level timeout, time limits come from the WaitAny bounds and,
                    // for downloads, from the global cancellation token.
                    _httpClient.Timeout = Timeout.InfiniteTimeSpan;
                }
                catch (Exception ex)
                {
                    // On failure _httpClient stays null and the next call retries creation.
                    // Meanwhile the Try method's call on the null client throws into its catch,
                    // which sends the call to the legacy path.
                    Logger.Warn(ex.Message);
                }
            }
        }
    }
}
