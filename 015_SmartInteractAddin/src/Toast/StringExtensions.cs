using System;

namespace SmartInteractAddin.Toast
{
    /// <summary>
    /// string.Contains with a comparison, which .NET Framework lacks and the toasts call.
    /// </summary>
    internal static class StringExtensions
    {
        public static bool Contains(this string text, string value, StringComparison comparison)
        {
            return text.IndexOf(value, comparison) >= 0;
        }
    }
}
