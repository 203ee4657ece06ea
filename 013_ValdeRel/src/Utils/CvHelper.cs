/*
 * Decides whether files and XML documents count as trusted, either by the validation library's
 * signature check or by comparing a SHA-256 hash when one is supplied. A static bypass flag, set
 * only through SetBypassCv, makes IsAssemblyTrusted and IsXmlStringTrusted return true at once,
 * and makes CheckFileHash true for any existing file. ShouldBypassCv checks, in order, a registry
 * value, that a download host resolves to a 10.x address, and a signed, unexpired developer
 * license. The license comes from a local cache or is downloaded and cached. ShouldBypassCv does
 * not change the flag itself.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using Evritra.CertificateValidation;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using Microsoft.Win32;

namespace ValdeRel.Utils
{
    public static class CvHelper
    {
        /// <summary>
        /// Registry path contains CV status
        /// </summary>
        private const string ByPassCvSetting = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Evritra\VantageService";

        /// <summary>
        /// Downloaded by GetOnlineLicense when the cached license is missing or fails validation.
        /// </summary>
        private const string DevLicenseAddress =
           "https://downloads.example/enm/vantage30/developerLicense.xml";

        /// <summary>
        /// Dev XML local path
        /// </summary>
        private static readonly string DevLicenseStore =
            VantageConfigUtil.ServiceConfigRoot + @"\SystemData\developLicense\developerLicense.xml";

        /// <summary>
        /// Static, so one call to SetBypassCv changes the outcome for every caller in the process.
        /// </summary>
        private static bool _bypass;

        public static void SetBypassCv(bool bypass)
        {
            _bypass = bypass;
        }

        public static bool ShouldBypassCv()
        {
            // Each check runs only if the earlier one passed, so the DNS lookup and the license
            // download happen only when the registry value is set. Any exception yields false.
            try
            {
                if (!IsRegistryValid())
                {
                    LogUtil.Logger.Trace("Reg not set correctly");
                    return false;
                }
                if (!IsInternalHost())
                {
                    LogUtil.Logger.Trace("Host not set correctly");
                    return false;
                }
                if (!IsDevLicenseValid())
                {
                    LogUtil.Logger.Trace("Developer license not acquired");
                    return false;
                }

                LogUtil.Logger.Trace("Developer Mode Enabled");
                return true;
            }
            catch (Exception)
            {
            }

            return false;
        }

        public static bool IsInternalHost()
        {
            try
            {
                // 获取主机名对应的IP地址列表，如果第一个是内网地址则成立，否则失败, 一个Host可能对应多个ip
                var hosts = Dns.GetHostAddresses(@"downloads.example");
                if (hosts.Length == 0)
                {
                    return false;
                }
                var ip = string.Format("{0}", hosts[0]);
                return Regex.IsMatch(ip, @"10\.\b((25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)(\.|$)){3}\b");

            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn($"Get Host Addresses Failed！exception:{ex}");
                return false;
            }
        }

        /// <summary>
        ///     install addin Certificate Validation :
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="debugInfo"></param>
        /// <param name="fileHash"></param>
        /// <returns></returns>
        public static bool IsAssemblyTrusted(string filePath, out string debugInfo, string fileHash = null)
        {
            #region  逻辑再分析, warn to compare to origin 
            debugInfo = string.Empty;
            // With bypass set the result is true and debugInfo stays empty.
            if (_bypass)
            {
                return true;
            }

            if (string.IsNullOrEmpty(filePath))
            {
                debugInfo = "empty filepath for Validation, retruning false";
                return false;
            }

            // check the signature when the given hash is empty
            if (string.IsNullOrEmpty(fileHash))
            {
                var stopWatch = Stopwatch.StartNew();
                var trustStatus = FileValidator.GetTrustStatus(filePath);
                stopWatch.Stop();
                LogUtil.Logger.Trace($"FileValidation on {filePath} cost: {stopWatch.ElapsedMilliseconds} ms");
                debugInfo = $"fileTrust status to {filePath}:{trustStatus}";
                return trustStatus == TrustStatus.Valid;
            }
            // With a hash given, no signature check is made. The file's SHA-256 hex is compared
            // ignoring case, and an unreadable file gives null and so false.
            return fileHash.Equals(GetFileHash(filePath), StringComparison.InvariantCultureIgnoreCase);
            #endregion
        }

        /// <summary>
        ///     helper for verify file haser
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="hash"></param>
        /// <returns></returns>
        public static bool CheckFileHash(string filePath, string hash)
        {
            // Existence is checked before the bypass flag, so a missing file fails even in bypass
            // mode.
            if (!File.Exists(filePath))
            {
                return false;
            }
            return _bypass || (GetFileHash(filePath)?.Equals(hash, StringComparison.InvariantCultureIgnoreCase) ?? false);
        }
        /// <summary>
        ///     梳理 check cv 内容. 对不同的格式进行校验
        /// </summary>
        /// <param name="xmlContent"></param>
        /// <param name="debugInfo"></param>
        /// <returns></returns>
        public static bool IsXmlStringTrusted(string xmlContent, out string debugInfo)
        {
            debugInfo = string.Empty;
            if (_bypass)
            {
                return true;
            }

            if (string.IsNullOrEmpty(xmlContent))
            {
                debugInfo = "empty xmlContent for Validation, retruning false";
                return false;
            }
            var stopWatch = Stopwatch.StartNew();
            // Whitespace is kept so the parsed document matches the signed text. A null resolver
            // stops external references from being fetched while loading.
            var document = new XmlDocument
            {
                PreserveWhitespace = true,
                XmlResolver = null
            };
            // Malformed XML throws here instead of returning false; IsValidLicense catches that.
            document.LoadXml(xmlContent);
            stopWatch.Stop();
            LogUtil.Logger.Trace($"LoadXml on {xmlContent.Substring(0, 50)} cost: {stopWatch.ElapsedMilliseconds} ms");

            stopWatch = Stopwatch.StartNew();
            var trustStatus = new XMLFileValidator().GetTrustStatus(document);
            debugInfo = $"fileTrust status to {xmlContent.Substring(0, 50)}:{trustStatus}";
            stopWatch.Stop();
            LogUtil.Logger.Trace(
                $"FileValidation on {xmlContent.Substring(0, 50)} cost: {stopWatch.ElapsedMilliseconds} ms");
            return trustStatus == TrustStatus.Valid;
        }

        /// <summary>
        /// Returns null after logging any download failure.
        /// </summary>
        private static string GetOnlineLicense()
        {
            try
            {
                using (var client = new WebClient())
                {
                    return client.DownloadString(DevLicenseAddress);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("Failed to get online license, message: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Returns null when the cache file is absent or unreadable.
        /// </summary>
        private static string GetCachedLicense()
        {
            try
            {
                return File.ReadAllText(DevLicenseStore);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("Failed to get cached license, message: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// 获取到或者下载，验证content是否生效以及否需要下载
        /// </summary>
        /// <returns></returns>
        private static bool IsDevLicenseValid()
        {
            // The cache directory is created up front so that CacheLicense can write the file.
            var devLicenseFileInfo = new FileInfo(DevLicenseStore);
            if (!devLicenseFileInfo.Exists)
            {
                if (devLicenseFileInfo.DirectoryName != null)
                {
                    Directory.CreateDirectory(devLicenseFileInfo.DirectoryName);
                }
            }
            //1.先用本地缓存判断。 
            var content = GetCachedLicense();
            // The license is downloaded only when the cached copy fails. The final call validates
            // whichever content is now held.
            if (!IsValidLicense(content))
            {
                //2. get online
                content = GetOnlineLicense();
                // The download is cached before it is validated. An empty or failed download is
                // not written, which leaves the old cache file in place.
                CacheLicense(content);
            }

            return IsValidLicense(content);
        }

        /// <summary>
        /// 验证是否生效
        /// </summary>
        /// <param name="licenseString"></param>
        /// <returns></returns>
        private static bool IsValidLicense(string licenseString)
        {
            try
            {
                if (!IsXmlStringTrusted(licenseString, out var _))
                {
                    return false;
                }
                // A license counts only if its XML signature validates and its expiry lies after
                // the current local time. The expiry parses to midnight, so the license stops
                // being valid at the start of its expiry day.
                var license = VantageDeveloperLicense.FromXml(licenseString);
                return license.ExpiredAt > DateTime.Now;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("Failed to parse license, message: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// 缓存到本地
        /// </summary>
        /// <param name="licenseString"></param>
        private static void CacheLicense(string licenseString)
        {
            try
            {
                if (!string.IsNullOrEmpty(licenseString))
                {
                    File.WriteAllText(DevLicenseStore, licenseString);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("Failed to cache license, message: " + ex.Message);
            }
        }

        private static bool IsRegistryValid()
        {
            // The named value must be binary and decode as ASCII to exactly Disabled. A missing or
            // string-typed value yields false.
            if (Registry.GetValue(ByPassCvSetting, "{578E2471-CFB9-4C42-8A4F-930E5304DD21}", null) is byte[] cvValue)
            {
                string valueString = Encoding.ASCII.GetString(cvValue);
                return "Disabled".Equals(valueString);
            }
            return false;
        }

        private static string GetFileHash(string filePath)
        {
            try
            {
                using (var fs = File.OpenRead(filePath))
                using (var sha256 = SHA256Managed.Create())
                {
                    // Returns uppercase hex without dashes, or null when the file cannot be opened
                    // or read.
                    return BitConverter.ToString(sha256.ComputeHash(fs)).Replace("-", string.Empty);
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        ///     Vantage 安全策略
        /// </summary>
        public class VantageDeveloperLicense : Serialization<VantageDeveloperLicense>
        {
            [XmlIgnore]
            public DateTime ExpiredAt { get; set; }

            /// <summary>
            /// Only this string form is serialized. It is parsed with the exact yyyy-MM-dd format
            /// in the invariant culture, and any other form throws.
            /// </summary>
            [XmlElement("ExpiredAt")]
            public string ExpiresAtString
            {
                get => ExpiredAt.ToString("yyyy-MM-dd");

                set => ExpiredAt = DateTime.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
        }

    }
}
