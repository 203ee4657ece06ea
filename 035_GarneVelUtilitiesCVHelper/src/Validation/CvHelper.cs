/*
 * Decides whether files and XML documents are trusted, using signature status from FileValidator
 * or XMLFileValidator, a SHA-256 hash, or a BLAKE3 hash over a list of files. Each trust check
 * also passes when the shared static _bypass flag is set, and only SetBypassCv changes that flag.
 * ShouldBypassCv reports whether developer mode may be used by requiring, in order, a registry
 * value, an internal address for the download host, and a signed, unexpired developer license. The
 * license is read from a local cache or downloaded and cached. ShouldBypassCv only returns its
 * result and does not set _bypass.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Blake3;
using Evritra.CertificateValidation;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using Microsoft.Win32;

namespace GarneVel.Utilities.CVHelper.Validation
{
    public static partial class CvHelper
    {
        public static void SetBypassCv(bool bypass) => _bypass = bypass;

        /// <summary>
        /// Any exception from the three checks yields false. A failing registry check returns
        /// before the DNS lookup or any license download runs.
        /// </summary>
        public static bool ShouldBypassCv()
        {
            try
            {
                if (!IsRegistryValid())
                {
                    Logger.Trace("Reg not set correctly");
                    return false;
                }

                if (!IsInternalHost())
                {
                    Logger.Trace("Host not set correctly");
                    return false;
                }

                if (!IsDevLicenseValid())
                {
                    Logger.Trace("Developer license not acquired");
                    return false;
                }

                Logger.Trace("Developer Mode Enabled");
                return true;
            }
            catch (Exception)
            {
                //do nothing, return false directly
            }

            return false;
        }

        public static bool IsInternalHost()
        {
            try
            {
                // Only the first resolved address is tested, so when several addresses come back
                // the result depends on their order.
                var ips = Dns.GetHostAddresses("downloads.vendor.example");
                if (ips.Length == 0)
                {
                    return false;
                }

                return Regex.IsMatch(string.Format("{0}", ips[0]),
                    @"^10\.\b((25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)(\.|$)){3}\b");
            }
            catch (Exception e)
            {
                Logger.Warn($"Get Host Addresses Failed! exception:{e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Without fileHash, it checks the file's trust status and fills debugInfo. With fileHash,
        /// it compares against the SHA-256 hex from GetFileHash and leaves debugInfo empty. An
        /// unreadable file gives a null hash, which never equals fileHash, so only _bypass can let
        /// it pass.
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
                var sw = Stopwatch.StartNew();
                var trustStatus = FileValidator.GetTrustStatus(filePath);
                sw.Stop();
                Logger.Trace($"FileValidation on {filePath} cost: {sw.ElapsedMilliseconds} ms Trust:{trustStatus}");
                debugInfo = $"fileTrust status to {filePath}:{trustStatus}";
                return trustStatus == TrustStatus.Verified || _bypass;
            }
            else
            {
                return fileHash.Equals(GetFileHash(filePath), StringComparison.InvariantCultureIgnoreCase) || _bypass;
            }
        }

        /// <summary>
        /// Returns false for a missing file even when _bypass is set, because the existence test
        /// comes first.
        /// </summary>
        public static bool CheckFileHash(string filePath, string hash)
        {
            if (!File.Exists(filePath))
            {
                return false;
            }

            // GetFileHash returns uppercase hex, so the case-insensitive comparison also accepts a
            // lowercase expected hash.
            return GetFileHash(filePath)?.Equals(hash, StringComparison.InvariantCultureIgnoreCase) == true || _bypass;
        }

        /// <summary>
        /// Files are fed to one hasher in enumeration order, so the same files in a different order
        /// give a different hash. An unreadable file throws out of this method, because
        /// GetBlake3Hash catches nothing.
        /// </summary>
        public static bool CheckFileSumBlake3(System.Collections.Generic.IEnumerable<string> filelist, string hash)
        {
            return GetBlake3Hash(filelist)?.Equals(hash, StringComparison.InvariantCultureIgnoreCase) == true || _bypass;
        }

        /// <summary>
        /// Load errors are not caught here, so malformed XML throws; IsValidLicense catches them.
        /// </summary>
        public static bool IsXmlStringTrusted(string xmlContent, out string debugInfo)
        {
            debugInfo = string.Empty;
            if (string.IsNullOrEmpty(xmlContent))
            {
                debugInfo = "empty xmlContent for Validation, returning false";
                return false;
            }

            var sw = Stopwatch.StartNew();

            // Whitespace is kept so the validator sees the text as given apart from sanitizing.
            // DTDs are prohibited and no resolver is set, so loading never fetches external
            // entities.
            var xdoc = new XmlDocument
            {
                PreserveWhitespace = true,
                XmlResolver = null,
            };

            var settings = new System.Xml.XmlReaderSettings()
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
            };

            // Characters not allowed in XML are dropped before parsing, so a stray control
            // character does not make Load fail.
            using (var sreader = new StringReader(SanitizeXmlString(xmlContent)))
            
            using (var reader = XmlReader.Create(sreader, settings))
            {
                xdoc.Load(reader);
                // The logged preview is read from the unsanitized input.
                Logger.Trace()?.Invoke("First 3 lines: " + ReadFirst3Line(xmlContent));
            }

            sw.Stop();
            Logger.Trace($"LoadXml on cost: {sw.ElapsedMilliseconds} ms");

            sw = Stopwatch.StartNew();
            var trustStatus = new XMLFileValidator().GetTrustStatus(xdoc);
            debugInfo = $"fileTrust status :{trustStatus}";
            sw.Stop();
            Logger.Trace($"FileValidation cost: {sw.ElapsedMilliseconds} ms, fileTrust status :{trustStatus}");
            return trustStatus == TrustStatus.Verified || _bypass;
        }

        /// <summary>
        /// Inputs are joined with no separator, so ("ab", "c") and ("a", "bc") hash the same. The
        /// result is 64 uppercase hex characters, and any exception, such as a null array, gives
        /// null.
        /// </summary>
        public static string GetStringHash(params string[] inputs)
        {
            try
            {
                using (var sha = SHA256.Create())
                {
                    var inputBytes = Encoding.UTF8.GetBytes(string.Concat(inputs));
                    return BitConverter.ToString(sha.ComputeHash(inputBytes)).Replace("-", string.Empty);
                }
            }
            catch
            {
                // ignored
            }

            return null;
        }

        /// <summary>
        /// Streams the file through SHA-256 and returns 64 uppercase hex characters, or null when
        /// the file cannot be opened or read.
        /// </summary>
        public static string GetFileHash(string filePath)
        {
            try
            {
                using (var sha = SHA256.Create())
                {
                    using (var file = File.OpenRead(filePath))
                    {
                        return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", string.Empty);
                    }
                }
            }
            catch
            {
                //ignored
            }

            return null;
        }

        private static string SanitizeXmlString(string text) => new string(text.Where(XmlConvert.IsXmlChar).ToArray());

        /// <summary>
        /// Appends up to three trimmed lines with nothing between them; lines past the end of the
        /// text add nothing.
        /// </summary>
        private static string ReadFirst3Line(string xmlDoc)
        {
            var builder = new StringBuilder();
            using (var reader = new StringReader(xmlDoc))
            {
                for (var i = 0; i < 3; i++)
                {
                    builder.Append(reader.ReadLine()?.Trim());
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Returns null on any download failure, and CacheLicense then skips writing.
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
            catch (Exception e)
            {
                Logger.Warn($"Failed to get online license, message: {e.Message}");
            }

            return null;
        }

        private static string GetCachedLicense()
        {
            try
            {
                var license = File.ReadAllText(DevLicenseStore);
                return license;
            }
            catch (Exception e)
            {
                Logger.Warn($"Failed to get cached license, message: {e.Message}");
            }

            return null;
        }

        /// <summary>
        /// The cached copy is tried first, and the license is downloaded only when the cache is
        /// missing or fails validation. A non-empty download is written to the cache before it is
        /// validated, and the final result is the validation of that downloaded string.
        /// </summary>
        private static bool IsDevLicenseValid()
        {
            var fileInfo = new FileInfo(DevLicenseStore);
            // The folder is created up front so CacheLicense can write the file the first time it
            // runs.
            if (!fileInfo.Exists && fileInfo.DirectoryName != null)
            {
                Directory.CreateDirectory(fileInfo.DirectoryName);
            }

            var license = GetCachedLicense();
            if (!IsValidLicense(license))
            {
                license = GetOnlineLicense();
                CacheLicense(license);
            }

            return IsValidLicense(license);
        }

        /// <summary>
        /// Requires a trusted signature and an ExpiredAt later than the local current time. A null
        /// string fails the trust check, and any parse error is logged and gives false.
        /// </summary>
        private static bool IsValidLicense(string licenseString)
        {
            try
            {
                if (!IsXmlStringTrusted(licenseString, out _))
                {
                    return false;
                }

                var license = Serialization<VantageDeveloperLicense>.FromXml(licenseString);
                return license.ExpiredAt > DateTime.Now;
            }
            catch (Exception e)
            {
                Logger.Warn($"Failed to parse license, message: {e.Message}");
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
            catch (Exception e)
            {
                Logger.Warn($"Failed to cache license, message: {e.Message}");
            }
        }

        /// <summary>
        /// Reads the 32-bit view of HKLM. The value must be binary data whose ASCII text is exactly
        /// Disabled, case-sensitive and with no trailing bytes; a missing key, a missing value or a
        /// non-binary value gives false.
        /// </summary>
        private static bool IsRegistryValid()
        {
            using (var vantageServiceKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (var developKey = vantageServiceKey.OpenSubKey(VantageServiceKey))
            {
                if (developKey?.GetValue("{578E2471-CFB9-4C42-8A4F-930E5304DD21}") is byte[] keyValue)
                {
                    var stringValue = Encoding.ASCII.GetString(keyValue);
                    return "Disabled".Equals(stringValue);
                }
            }

            return false;
        }

        private static string GetBlake3Hash(System.Collections.Generic.IEnumerable<string> addinFiles)
        {
            var hasher = Hasher.New(); // initializes a Blake3 hasher
            foreach (var singleFile in addinFiles)
            {
                hasher.UpdateWithJoin(File.ReadAllBytes(singleFile));
            }

            var hash = hasher.Finalize(); // returns Hash object
            return hash.ToString();
        }

        private const string VantageServiceKey = @"SOFTWARE\Evritra\VantageService";
        private const string DevLicenseAddress = @"https://downloads.vendor.example/enm/vantage30/developerLicense.xml";
        /// <summary>
        /// Lives under the service configuration root; IsDevLicenseValid creates its folder when
        /// the file is absent.
        /// </summary>
        private static readonly string DevLicenseStore = $@"{VantageConfigUtil.ServiceConfigRoot}\SystemData\developLicense\developerLicense.xml";
        /// <summary>
        /// Shared by every trust check, and false until SetBypassCv sets it.
        /// </summary>
        private static bool _bypass;

       
    }
}
