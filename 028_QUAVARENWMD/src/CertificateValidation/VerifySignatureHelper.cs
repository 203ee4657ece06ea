using System.Reflection;
using Evritra.CertificateValidation;

namespace Evritra.Device.CertificateValidation
{
    /// <summary>
    /// (Kept in 028: a namespace Evritra.Device in the shared lib would hide Evritra.VantageService...Device from
    /// code in the Evritra namespaces.) Whether the calling component's own file carries a valid, trusted signature; callers run their helper programs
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
