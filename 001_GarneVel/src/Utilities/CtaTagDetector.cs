using Evritra.VantageService.Utilities.DeviceInformation;
using GarneVel.Features.Storage;

namespace GarneVel.Utilities
{
    /// <summary>
    /// Whether the app may use the internet. A machine without the "System.Profile.CTA" applicability tag may (as the
    /// service decides its own outbound rule); on a CTA-tagged machine only once the user agreed, which the
    /// "CTA"/"UserAgreeInternet" setting records.
    /// </summary>
    public static class CtaTagDetector
    {
        public static bool UserAgreeInternet
        {
            get
            {
                var tags = Device.Tag.DeviceTags;
                if (tags == null || !tags.ContainsKey("System.Profile.CTA"))
                {
                    return true;
                }
                return bool.TryParse(SettingsAgent.GetValue("CTA", "UserAgreeInternet")?.ToString(), out var agreed) && agreed;
            }
        }
    }
}
