/// <summary>
/// Stand-in for the Wi-Fi security SDK's reasons behind an assessment.
/// </summary>
public enum Explanation
{
    ArpSpoofing,
    CaptivePortal,
    DeviceSignature,
    EapCredentials,
    EvilTwin,
    Honeypot,
    HoneypotPnl,
    HttpsCertificateProxy,
    HttpsSslStripping,
    IcmpRedirect,
    IpSpoofing,
    NetworkSignature,
    OpenSecurityProtocol,
    SevereEvilTwin,
    WlanSignature,
}
