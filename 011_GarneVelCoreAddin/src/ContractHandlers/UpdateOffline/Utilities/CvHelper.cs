/*
 * Provides the hashing and trust checks used by the update code. It computes SHA-256 of files and
 * strings and compares a file's hash with an expected value. It also parses XML under restricted
 * settings before asking the certificate validation library for its trust status, and tests the
 * first address a fixed host name resolves to against a pattern.
 */
using Evritra.CertificateValidation;
using Evritra.VantageService.Utilities.LogUtil;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Utilities
{
    public static class CvHelper
    {
        public static bool CheckFileHash(string filePath, string hash)
        {
            // Returns false if the file is missing or can't be hashed. The expected hash may be in
            // either case, since GetFileHash returns lowercase hex and the comparison ignores
            // case.
            return File.Exists(filePath) && GetFileHash(filePath)?.Equals(hash, StringComparison.InvariantCultureIgnoreCase) == true;
        }

        public static bool IsXmlStringTrusted(string xmlContent, out string debugInfo)
        {
            debugInfo = string.Empty;
            if (string.IsNullOrEmpty(xmlContent))
            {
                debugInfo = "empty xmlContent for Validation, returning false";
                return false;
            }

            // Whitespace is kept as received. Neither the document nor the reader has an XML
            // resolver, and DTDs are prohibited, so no external entity or DTD is fetched or
            // expanded during the load.
            var document = new XmlDocument
            {
                PreserveWhitespace = true,
                XmlResolver = null
            };
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null
            };
            // Characters not allowed in XML are stripped first, so stray control characters don't
            // stop the load.
            using (var stringReader = new StringReader(SanitizeXmlString(xmlContent)))
            using (var xmlReader = XmlReader.Create(stringReader, settings))
            {
                document.Load(xmlReader);
            }

            var status = new XMLFileValidator().GetTrustStatus(document);

            debugInfo = $"fileTrust status to {xmlContent.Substring(0, 50)}:{status}";
            return status == TrustStatus.Trusted;
        }

        public static string GetFileHash(string filePath)
        {
            try
            {
                using var sha = SHA256.Create();
                using var stream = File.OpenRead(filePath);
                // Gives 64 lowercase hex digits without separators; any failure, such as an
                // unreadable file, returns null.
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
            }
            catch
            {
                // ignored
            }
            return null;
        }

        public static string GetStringHash(params string[] inputs)
        {
            try
            {
                using var sha = SHA256.Create();
                byte[] chars = Encoding.UTF8.GetBytes(string.Concat(inputs));
                // Hashes the UTF-8 bytes of all inputs joined with no separator, so ("ab","c") and
                // ("a","bc") give the same hash. The hex here is uppercase, unlike GetFileHash.
                return BitConverter.ToString(sha.ComputeHash(chars)).Replace("-", string.Empty);
            }
            catch
            {
                // ignored
            }
            return null;
        }

        public static bool IsInternalHost()
        {
            try
            {
                var ipAddress = Dns.GetHostAddresses("files.vendor.example");
                if (ipAddress.Length == 0) return false;

                // Only the first resolved address is tested against the pattern; a failed lookup
                // or an empty result gives false.
                var regex = Regex.IsMatch(string.Format("{0}", ipAddress[0]), @"10\.\b((25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)(\.|$)){3}\b");

                return regex;
            }
            catch(Exception ex)
            {
                LogUtil.Logger.Warn("Get Host Addresses Failed! exception:" + ex.Message);
                return false;
            }
        }
        public static string SanitizeXmlString(string text)
        {
            // IsXmlChar rejects a lone surrogate, so characters outside the Basic Multilingual
            // Plane are removed as well.
            return new string(text.Where(XmlConvert.IsXmlChar).ToArray());
        }
    }
}
