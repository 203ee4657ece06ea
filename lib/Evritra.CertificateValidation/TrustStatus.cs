namespace Evritra.CertificateValidation
{
    public enum TrustStatus
    {
        Trusted = 0,
        NotSigned = 1,
        NotTrusted = 2,
        // Other names the callers give a trusted signature and a missing one.
        Valid = Trusted,
        Verified = Trusted,
        Success = Trusted,
        success = Trusted,
        SUCCESS = Trusted,
        TRUSTED = Trusted,
        NoError = Trusted,
        UNSIGNED = NotSigned,
    }
}
