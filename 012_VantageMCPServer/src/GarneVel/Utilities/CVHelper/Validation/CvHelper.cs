/*
 * Decides whether files and XML strings pass code validation, and whether a developer mode that
 * skips those checks is active. ShouldBypassCv runs three gates in order: a registry flag, a DNS
 * lookup whose first address must be in a 10.x.x.x range, and a developer license. That license is
 * read from a local cache or downloaded, verified as trusted XML and checked for expiry.
 * IsAssemblyTrusted, CheckFileHash and IsXmlStringTrusted pass on either a real trust result or
 * the process-wide _bypass flag set through SetBypassCv.
 */
namespace GarneVel.Utilities.CVHelper.Validation
{
    using CertificateValidation;
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using Evritra.VantageService.Utilities;
    using Microsoft.Win32;
    using System.Diagnostics;
    using System.Net.NetworkInformation;
    using System.Text;
    using System.Security.Cryptography;
    using System.Xml;

    using SerializeUtil = VantageService.Utilities.SerializeUtil;
    using System.Dynamic;
    using Newtonsoft.Json.Linq;
    using System.Globalization;
    using Newtonsoft.Json;
    using System.Xml.Serialization;
    using System.Text.RegularExpressions;
    using VantageService.Utilities.Jsonlogic;
    using VantageService.Utilities.Jsonlogic.Model;

    public static class CvHelper
    {
        private const string VantageServiceKey = @"SOFTWARE\Evritra\VantageService";
        private const string DevLicenseAddress = @"https://downloads.example/enm/vantage30/developerLicense.xml";

        // Although LicenseDir is configurable, but it could be lost after customer's CRU
        private static readonly string DevLicenseStore = VantageConfigUtil.ServiceConfigRoot + @"\SystemData\developLicense\developerLicense.xml";
        /// <summary>
        /// Static and shared by every caller in the process; once true, each trust method returns
        /// true whatever the real check found, except on its early empty-input or missing-file
        /// returns.
        /// </summary>
        private static bool _bypass = false;

        public static void SetBypassCv(bool bypass) {
            _bypass = bypass;
        }

        /// <summary>
        /// Returns true only when all three gates pass. The registry read comes first, so the DNS
        /// lookup and any license download run only after the earlier gates succeed; any exception
        /// is swallowed and reported as false.
        /// </summary>
        public static bool ShouldBypassCv()
        {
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
            catch (Exception) // in case do not break the core logic
            {
            }

            return false;
        }

        public static bool IsInternalHost()
        {
            try
            {
                // Only the first returned address is tested, so a host with several addresses is
                // judged by whichever is listed first.
                IPAddress[] dnsHostEntry = Dns.GetHostAddresses("downloads.example");

                if (dnsHostEntry.Length == 0)
                {
                    return false;
                }

                var regex = "^10\\." + // First block should be 10
                      "\\b((25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)(\\.|$)){3}\\b"; // a.b.c block range 
                return Regex.IsMatch(string.Format("{0}", dnsHostEntry[0]), regex);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("Get Host Addresses Failed! exception:" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Without fileHash, FileValidator reports the file's trust status and the call is timed.
        /// With fileHash, the file's SHA-256 is compared case-insensitively; an unreadable file
        /// hashes to null, so the comparison fails.
        /// </summary>
        public static bool IsAssemblyTrusted(string filePath, out string debugInfo, string fileHash = null)
        {
            debugInfo = string.Empty;
            if (string.IsNullOrEmpty(filePath))
            {
                debugInfo = "empty filepath for Validation, returning false";
                return false;
            }

            if (string.IsNullOrEmpty(fileHash))
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var trustStatus = FileValidator.GetTrustStatus(filePath);
                sw.Stop();
                LogUtil.Logger.Trace($"FileValidation on {filePath} cost: {sw.ElapsedMilliseconds} ms Trust:{trustStatus}");
                debugInfo = string.Format("fileTrust status to {0}:{1}", filePath, (trustStatus));
                return trustStatus == TrustStatus.TRUSTED || _bypass;
            }

            return fileHash.Equals(GetFileHash(filePath), StringComparison.InvariantCultureIgnoreCase) || _bypass;
        }

        public static bool CheckFileHash(string filePath, string hash)
        {
            // A missing file returns false before _bypass is consulted.
            if (!File.Exists(filePath))
            { 
                return false;
            }
            return (GetFileHash(filePath)?.Equals(hash, StringComparison.InvariantCultureIgnoreCase) ?? false) || _bypass;
        }

        /// <summary>
        /// Load errors such as malformed XML are not caught here and propagate; IsValidLicense
        /// relies on its own catch for them.
        /// </summary>
        public static bool IsXmlStringTrusted(string xmlContent, out string debugInfo)
        {
            debugInfo = string.Empty;
            if (string.IsNullOrEmpty(xmlContent))
            {
                debugInfo = "empty xmlContent for Validation, returning false";
                return false;
            }
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // A null resolver keeps the document from fetching external resources, and whitespace
            // nodes are kept exactly as written.
            var xml = new XmlDocument
            {
                PreserveWhitespace = true,
                XmlResolver = null,
            };

            // A document containing a DOCTYPE fails to load and throws.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
            };

            // Characters that XML forbids are stripped first, so stray control characters do not
            // abort the load.
            using (var stringReader = new StringReader(SanitizeXmlString(xmlContent)))
            {
                using (var xmlReader = XmlReader.Create(stringReader, settings))
                {
                    xml.Load(xmlReader);
                    // Logs the start of the original, unsanitized text; the string is only built
                    // when Trace() returns a non-null callback.
                    LogUtil.Logger.Trace()?.Invoke("First 3 lines: " + ReadFirst3Line(xmlContent));
                }
            }

            sw.Stop();
            LogUtil.Logger.Trace($"LoadXml on cost: {sw.ElapsedMilliseconds} ms");
            sw = System.Diagnostics.Stopwatch.StartNew();
            var trustStatus = new XMLFileValidator().GetTrustStatus(xml);
            debugInfo = string.Format("fileTrust status :{0}", (trustStatus));
            sw.Stop();
            LogUtil.Logger.Trace($"FileValidation cost: {sw.ElapsedMilliseconds} ms, fileTrust status :{trustStatus}");
            return trustStatus == TrustStatus.TRUSTED || _bypass;
        }

        /// <summary>
        /// Joins all inputs before hashing, so ("ab","c") and ("a","bc") give the same 64-character
        /// uppercase hex digest. Returns null on any failure, such as a null array.
        /// </summary>
        public static string GetStringHash(params string[] inputs)
        {
            try
            {
                using (SHA256 sha256Hash = SHA256.Create())
                {
                    var bytes = Encoding.UTF8.GetBytes(string.Concat(inputs));
                    return BitConverter.ToString(sha256Hash.ComputeHash(bytes)).Replace("-", string.Empty);
                }
            }
            catch
            {
            }

            return null;
        }

        private static string SanitizeXmlString(string text)
        {
            // Filters per UTF-16 char; IsXmlChar rejects lone surrogates, so characters that need
            // a surrogate pair are removed too.
            return new string(text.Where(XmlConvert.IsXmlChar).ToArray());
        }

        private static string ReadFirst3Line(string xmlDoc)
        {
            // Appends up to three trimmed lines with no separator; past the end ReadLine returns
            // null and nothing is added.
            var stringBuilder = new StringBuilder();
            using (var sr = new StringReader(xmlDoc))
            {
                for (var i = 0; i < 3; i++)
                {
                    stringBuilder.Append(sr.ReadLine()?.Trim());
                }
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Returns null on any download failure; CacheLicense ignores null and IsValidLicense
        /// treats it as invalid.
        /// </summary>
        private static string GetOnlineLicense()
        {
            // Since XMLUtils is not public, therefore directly using WebClient.
            try
            {
                using (var webClient = new WebClient())
                {
                    return webClient.DownloadString(DevLicenseAddress);
                }   
            }
            catch(Exception ex)
            {
                LogUtil.Logger.Warn("Failed to get online license, message: " + ex.Message);
            }

            return null;
        }

        private static string GetCachedLicense()
        {
            try
            {
                return File.ReadAllText(DevLicenseStore);
            }
            catch(Exception ex)
            {
                LogUtil.Logger.Warn("Failed to get cached license, message: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Creates the cache folder first so a later write can succeed. The cached copy is tried
        /// first. Only if it is absent, untrusted or expired is a fresh copy downloaded, written
        /// over the cache when non-empty, and validated again. As a result, an expired cache
        /// triggers a download on every call.
        /// </summary>
        private static bool IsDevLicenseValid()
        {
            var devLicenseDir = new FileInfo(DevLicenseStore);
            if (!devLicenseDir.Exists && devLicenseDir.DirectoryName != null)
            {
                Directory.CreateDirectory(devLicenseDir.DirectoryName);
            }
            var licenseString = GetCachedLicense();
            if (!IsValidLicense(licenseString))
            {
                // get and save online license.
                licenseString = GetOnlineLicense();
                CacheLicense(licenseString);
            }

            return IsValidLicense(licenseString);
        }

        /// <summary>
        /// Null or empty text fails the trust step. ExpiredAt must then be strictly later than
        /// local now, and any parse error lands in the catch as false.
        /// </summary>
        private static bool IsValidLicense(string licenseString)
        {
            try
            {
                if (!IsXmlStringTrusted(licenseString, out var _))
                {
                    return false;
                }
                var license = VantageDeveloperLicense.FromXml(licenseString);
                return license.ExpiredAt > DateTime.Now;
            }
            catch(Exception ex)
            {
                LogUtil.Logger.Warn("Failed to parse license, message: " + ex.Message);
            }
            return false;
        }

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
            // Reads the 32-bit view of HKEY_LOCAL_MACHINE, so a value written only to the 64-bit
            // view is not seen.
            using (RegistryKey x86RegKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (RegistryKey vantageServiceKey = x86RegKey.OpenSubKey(VantageServiceKey))
            {
                // A missing key, a missing value, or a value that is not binary each return false.
                if ((vantageServiceKey?.GetValue("{578E2471-CFB9-4C42-8A4F-930E5304DD21}") is byte[] byteValue) == false)
                {
                    return false;
                }

                // The bytes must decode as ASCII to exactly "Disabled"; different case or a
                // trailing zero byte fails.
                var cvStatus = Encoding.ASCII.GetString(byteValue);
                return "Disabled".Equals(cvStatus);
            }
        }

        /// <summary>
        /// Streams the file through SHA-256 and returns uppercase hex without dashes, or null if
        /// the file cannot be opened or read.
        /// </summary>
        private static string GetFileHash(string filePath)
        {
            try
            {
                using (SHA256 sha256Hash = SHA256.Create())
                using (FileStream fileStream = File.OpenRead(filePath))
                {
                    return BitConverter.ToString(sha256Hash.ComputeHash(fileStream)).Replace("-", string.Empty);
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// The date is carried as the ExpiredAt element in yyyy-MM-dd text, while code compares the
        /// DateTime.
        /// </summary>
        public class VantageDeveloperLicense : SerializeUtil.Serialization<VantageDeveloperLicense>
        {
            [XmlIgnore]
            public DateTime ExpiredAt { get; set; }
            [XmlElement("ExpiredAt")]
            public string ExpiresAtString
            {
                get => ExpiredAt.ToString("yyyy-MM-dd");
                // The parsed value is midnight at the start of that day, so a license stops
                // passing IsValidLicense once that day begins; any other format throws during
                // deserialization.
                set => ExpiredAt = DateTime.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
        }
    }
}
