using System.Globalization;

namespace AudioDeviceChangeWindow
{
    /// <summary>
    /// The language the user reads: the user interface culture.
    /// </summary>
    public static class SystemLanguageHelper
    {
        public static CultureInfo GetPreferredCulture() => CultureInfo.CurrentUICulture;
    }
}
