/*
 * Downloads files and XML documents over HTTP through the system proxy. Download writes to a
 * temporary file named after the expected hash and resumes a partial temporary file with a range
 * request. It moves the file to the final path only when its SHA-256 matches. GetXmlString sends
 * an entity tag and returns the text only if CvHelper judges the document trusted.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.FileSystemUtil;
using Evritra.VantageService.Utilities.Impersonate;
using System;
using System.IO;
using System.Net;

namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Utilities
{
    public static class LegacyHttpHelper
    {
        /// <summary>
        /// Sent with every request; the version part becomes unknown when the assembly version
        /// can't be read.
        /// </summary>
        private static readonly string UserAgent = $"VantageCoreAddin/{typeof(LegacyHttpHelper).Assembly?.GetName()?.Version?.ToString() ?? "unknown"}";

        public static bool Download(string serverUrl, string savePath, string hash)
        {
            if (string.IsNullOrEmpty(serverUrl) || string.IsNullOrWhiteSpace(savePath) || string.IsNullOrWhiteSpace(hash))
            {
                LogUtil.LogUtil.Logger.Error("[Legacy] Failed to download app,string is empty!");
                return false;
            }
            try
            {
                var saveFile = new FileInfo(savePath);

                // The target folder must be creatable through SystemSecureFolder; a path with no
                // directory part also fails.
                if (null == saveFile.DirectoryName || (null != saveFile.DirectoryName && !SystemSecureFolder.CreateFolder(saveFile.DirectoryName)))
                {
                    LogUtil.LogUtil.Logger.Error("[Legacy] Fail to create secured path:" + saveFile.DirectoryName);
                    return false;
                }

                if (saveFile.Exists)
                {

                    // An existing file with the right hash counts as done; one with a wrong hash
                    // is deleted and fetched again.
                    if (CvHelper.CheckFileHash(saveFile.FullName, hash))
                    {
                        LogUtil.LogUtil.Logger.Trace("[Legacy] File already downloaded:" + saveFile.Name);
                        return true;
                    }

                    File.Delete(saveFile.FullName);
                }

                // For example, app.zip with hash ab12 is staged as app.zip.ab12, so a partial file
                // staged for a different hash has another name and is never resumed here.
                string tempDownloadPath = savePath + "." + hash;
                long offset = 0;
                if (File.Exists(tempDownloadPath))
                {
                    var tempFile = new FileInfo(tempDownloadPath);
                    offset = tempFile.Length;
                }

                // The offset becomes a Range header. For a 1000-byte partial file, the request
                // asks for bytes from 1000 on, which are appended to the file. With no partial
                // file the offset is 0 and DownloadFile writes the whole file.
                using (var client = new WebClientEx(offset))
                {
                    client.Headers.Add("User-Agent", UserAgent);
                    client.Proxy = GetSystemWebProxy();
                    if (File.Exists(tempDownloadPath))
                    {
                        using var webStream = client.OpenRead(serverUrl);
                        using var fileStream = new FileStream(tempDownloadPath, FileMode.Append, FileAccess.Write);
                        webStream.CopyTo(fileStream);
                    }
                    else
                    {
                        client.DownloadFile(serverUrl, tempDownloadPath);
                    }
                }
                // A hash mismatch deletes the temporary file, so the next attempt starts again
                // from byte 0.
                if (CvHelper.CheckFileHash(tempDownloadPath, hash))
                {
                    File.Move(tempDownloadPath, saveFile.FullName);
                    LogUtil.LogUtil.Logger.Trace("[Legacy] File downloaded:" + saveFile.Name);
                    return true;
                }
                File.Delete(tempDownloadPath);
                LogUtil.LogUtil.Logger.Warn("[Legacy] Download failed, hash is not correct:" + saveFile.Name);
            }
            catch (Exception exception)
            {
                LogUtil.LogUtil.Logger.Error($"[Legacy] Download {serverUrl} error:{exception.Message}");
            }
            return false;
        }

        public static string GetXmlString(string url, ref string lastEtag)
        {
            string result = null;
            try
            {
                using var client = new WebClientEx();
                client.Headers.Add(HttpRequestHeader.UserAgent, UserAgent);
                client.Proxy = GetSystemWebProxy();
                // The stored entity tag lets the server leave out an unchanged document. Any
                // exception, including an untrusted document, is logged and returns null, leaving
                // lastEtag unchanged.
                client.Headers.Add(HttpRequestHeader.IfNoneMatch, lastEtag);
                var xmlContent = client.DownloadString(url);

                if (!CvHelper.IsXmlStringTrusted(xmlContent, out var debugInfo))
                {
                    LogUtil.LogUtil.Logger.Debug(debugInfo);
                    throw new Exception("The document is not trusted");
                }

                result = xmlContent;
                // lastEtag is updated only after the trust check passes.
                lastEtag = client.ResponseHeaders?.Get("ETag");

            }
            catch (Exception ex)
            {
                LogUtil.LogUtil.Logger.Warn($"[Legacy] Exception while download {url}, {ex.Message}");
            }
            return result;
        }

        /// <summary>
        /// Gets the system proxy while impersonating the user.
        /// </summary>
        /// <returns>System WebProxy for the current thread</returns>
        private static IWebProxy GetSystemWebProxy()
        {
            // Impersonation ends when the helper is disposed as the method returns, after the
            // proxy has been read.
            using var impersonateHelper = new ImpersonateHelper();
            return WebRequest.GetSystemWebProxy();
        }
    }
}
