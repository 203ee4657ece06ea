using System;
using System.IO;
using Mono.Security.Authenticode;

namespace Evritra.CertificateValidation
{
    /// <summary>
    /// Checks the Authenticode signature of a program file: the file's hash must match its signature and the
    /// signer must chain to a root this machine trusts.
    /// </summary>
    public static class FileValidator
    {
        private const int NoSignature = 1;

        public static TrustStatus GetTrustStatus(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return TrustStatus.NotTrusted;
                }

                var signature = new AuthenticodeDeformatter(path);
                if (signature.Reason == NoSignature)
                {
                    return TrustStatus.NotSigned;
                }

                return signature.IsTrusted() ? TrustStatus.Trusted : TrustStatus.NotTrusted;
            }
            catch (Exception)
            {
                return TrustStatus.NotTrusted;
            }
        }

        /// <summary>
        /// Whether a system security catalog signs the file, and which catalog files do. This machine keeps no
        /// catalog database (CatRoot), so no catalog signs anything here.
        /// </summary>
        public static bool IsCatalogSigned(string path, out string[] catalogs)
        {
            catalogs = new string[0];
            return false;
        }
    }
}
