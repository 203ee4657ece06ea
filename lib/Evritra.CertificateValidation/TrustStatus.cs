namespace Evritra.CertificateValidation
{
    public enum TrustStatus
    {
        Trusted = 0,
        Success = Trusted,
        NotSigned = 1,
        NotTrusted = 2,
    }
}
