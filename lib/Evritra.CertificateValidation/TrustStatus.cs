namespace Evritra.CertificateValidation
{
    public enum TrustStatus
    {
        Trusted = 0,
        NotSigned = 1,
        NotTrusted = 2,
    }
}
