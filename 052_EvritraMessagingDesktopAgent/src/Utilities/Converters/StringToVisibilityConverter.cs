/*
 * Shows an element only when its bound string has visible text.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Evritra.Messaging.Desktop.Agent.Utilities.Converters
{
    /// <summary>
    /// Convert string to visibility property
    /// </summary>
    public sealed class StringToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Returns visible if string is not null or white-space
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Non-string values become null here and so collapse the element.
            string text = value as string;
            bool doVisibilityCheck = false;

            if (!string.IsNullOrWhiteSpace(text))
            {
                doVisibilityCheck = true;
            }

            // E.g. "Save" gives Visible, while null, "" and "   " give Collapsed.
            return doVisibilityCheck ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Returns the input unchanged; no string is rebuilt from a Visibility.
            return value;
        }
    }
}
