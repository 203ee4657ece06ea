using GarneVel.Features.Storage;

namespace GarneVel.Utilities
{
    /// <summary>
    /// Whether the user agreed that the app may use the internet (the CTA consent): the "CTA"/"UserAgreeInternet"
    /// setting, which the consent dialog's answer stores; no answer counts as consent.
    /// </summary>
    public static class CtaTagDetector
    {
        public static bool UserAgreeInternet =>
            !bool.TryParse(SettingsAgent.GetValue("CTA", "UserAgreeInternet")?.ToString(), out var agreed) || agreed;
    }
}
