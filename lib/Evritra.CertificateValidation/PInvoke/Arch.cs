namespace Evritra.CertificateValidation.PInvoke
{
    public enum Arch
    {
        X86,
        AMD64,
        ARM64,
        Unknown,
    }
}
