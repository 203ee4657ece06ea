using System;
using System.Windows;
using System.Windows.Data;

namespace Evritra.Messaging.Desktop.Agent.Utilities.Converters
{
    /// <summary>
    /// Convert string to visibility property - negated
    /// </summary>
    public sealed class StringNegationToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Returns collapsed if string is not null or white-space
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // This is the inverse of StringToVisibilityConverter. Null, non-string and
            // whitespace-only values show the element, and any visible text collapses it.
            string text = value as string;
            bool doVisibilityCheck = false;

            if (!string.IsNullOrWhiteSpace(text))
            {
                doVisibilityCheck = true;
            }

            return doVisibilityCheck ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Passes the value through unchanged, because visibility cannot be turned back into
            // text.
            return value;
        }
    }
}
