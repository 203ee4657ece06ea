// Stand-in for Windows.UI.ViewManagement.UISettings: the user's text size setting, as Windows keeps it
// (HKCU\Software\Microsoft\Accessibility, TextScaleFactor in percent, 100 when unset).
using Microsoft.Win32;

namespace Windows.UI.ViewManagement
{
    public sealed class UISettings
    {
        public double TextScaleFactor
        {
            get
            {
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Accessibility"))
                {
                    return (key?.GetValue("TextScaleFactor") is int percent && percent >= 100 ? percent : 100) / 100.0;
                }
            }
        }
    }
}
