using System.IO;
using Evritra.CertificateValidation;

namespace Tvsu.Util
{
    /// <summary>Checks a program before the engine starts it: it must exist and carry a trusted signature.</summary>
    public static class ProcessLauncher
    {
        public static bool ValidateExecutable(string path)
        {
            return File.Exists(path) && FileValidator.GetTrustStatus(path) == TrustStatus.Trusted;
        }
    }
}
