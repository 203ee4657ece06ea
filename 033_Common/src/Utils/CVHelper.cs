/*
 * Decides whether a file is trusted in one of two ways. With no expected hash it asks
 * FileValidator for the file's signature trust status; otherwise it compares the file's SHA-256
 * against the given hash. An empty path is rejected before either check.
 */
using Evritra.CertificateValidation;
using System;
using System.IO;
using System.Security.Cryptography;

namespace Common.Utils
{
    public static class CVHelper
    {
        public static bool IsAssemblyTrusted(string filePath, out string debugInfo, string fileHash = null)
        {
            debugInfo = string.Empty;
            if (string.IsNullOrEmpty(filePath))
            {
                debugInfo = "empty filepath for Validation, retruning false";
                return false;
            }

            if (string.IsNullOrEmpty(fileHash))
            {
                var certificate = FileValidator.GetTrustStatus(filePath);
                debugInfo = $"fileTrust status to {filePath}:{certificate}";
                return certificate == TrustStatus.Trusted;
            }
            else
            {
                // GetFileHash gives uppercase hex without dashes, e.g. "AB-CD" becomes "ABCD", so
                // the case-insensitive compare also accepts a lowercase expected hash. An
                // unreadable file gives null, which never equals a non-empty hash.
                return fileHash.Equals(GetFileHash(filePath), StringComparison.InvariantCultureIgnoreCase);
            }
        }

        private static string GetFileHash(string filePath)
        {
            try
            {
                using (SHA256 sha256 = SHA256.Create())
                {
                    using (FileStream fileStream = File.OpenRead(filePath))
                    {
                        return BitConverter.ToString(sha256.ComputeHash(fileStream)).Replace("-", string.Empty);
                    }
                }
            }
            catch { // ignored Files.
            }

            return null;
        }
    }
}
