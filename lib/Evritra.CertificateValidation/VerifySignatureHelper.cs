using System.Reflection;
using Evritra.CertificateValidation;

namespace Evritra.Device.CertificateValidation
{
    /// <summary>
    /// Whether the calling component's own file carries a valid, trusted signature; callers run their helper programs
    /// only when it does.
    /// </summary>
    public static class VerifySignatureHelper
    {
        public static bool GetValidStatus()
        {
            return FileValidator.GetTrustStatus(Assembly.GetCallingAssembly().Location) == TrustStatus.Trusted;
        }
    }
}
