using System.Runtime.InteropServices;

namespace Evritra.CertificateValidation.PInvoke
{
    /// <summary>
    /// The processor architecture this process runs as.
    /// </summary>
    public static class ProcessInfo
    {
        public static Arch ProcessArchitecture
        {
            get
            {
                switch (RuntimeInformation.ProcessArchitecture)
                {
                    case Architecture.X86:
                        return Arch.X86;
                    case Architecture.X64:
                        return Arch.AMD64;
                    case Architecture.Arm64:
                        return Arch.ARM64;
                    default:
                        return Arch.Unknown;
                }
            }
        }
    }
}
