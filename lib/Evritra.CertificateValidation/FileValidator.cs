using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Evritra.CertificateValidation
{
    /// <summary>
    /// Checks the Authenticode signature of a file: it is trusted only when the file carries a signature whose
    /// certificate chains to a root this machine trusts. A file that carries none is not signed.
    /// </summary>
    public static class FileValidator
    {
        public static TrustStatus GetTrustStatus(string path)
        {
            if (!File.Exists(path))
            {
                return TrustStatus.NotTrusted;
            }

            X509Certificate2 certificate;
            try
            {
                certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            }
            catch (Exception)
            {
                return TrustStatus.NotSigned;
            }

            try
            {
                using (var chain = new X509Chain())
                {
                    return chain.Build(certificate) ? TrustStatus.Trusted : TrustStatus.NotTrusted;
                }
            }
            catch (Exception)
            {
                return TrustStatus.NotTrusted;
            }
        }
    }
}
