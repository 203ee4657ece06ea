// Stand-in for the user's regional preferences: this machine's region and UI language.
using System.Collections.Generic;
using System.Globalization;

namespace Windows.System.UserProfile
{
    public static class GlobalizationPreferences
    {
        public static string HomeGeographicRegion => RegionInfo.CurrentRegion.TwoLetterISORegionName;

        public static IReadOnlyList<string> Languages => new[] { CultureInfo.CurrentUICulture.Name };
    }
}
