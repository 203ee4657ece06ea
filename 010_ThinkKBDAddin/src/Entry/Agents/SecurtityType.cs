/*
 * Defines six security categories numbered 0 (None) through 5 (UserConsent).
 */
namespace ThinkKBDAddin.Entry.Agents
{
    public enum SecurtityType
    {
        None = 0,
        DigitalSignature = 1,
        TrustedInstaller = 2,
        Others = 3,
        UAP = 4,
        UserConsent = 5
    }
}
