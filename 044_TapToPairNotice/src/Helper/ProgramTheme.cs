/*
 * Defines the theme values that PairingItem.Icon maps to icon file-name suffixes.
 */
using Microsoft.Toolkit.Uwp.Notifications;
using Newtonsoft.Json;
using System.Windows;
using System.Windows.Threading;

namespace TapToPairNotice.Helper
{
    public enum ProgramTheme
    {
        Light, Dark, ContrastNight, ContrastAquatic, ContrastDesert, ContrastDusk, Undefined
    }
}
