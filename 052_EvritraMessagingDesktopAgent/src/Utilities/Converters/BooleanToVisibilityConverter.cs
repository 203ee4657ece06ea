/*
 * Maps a bool binding value to Visibility: true gives Visible, and false, null or any non-bool
 * gives Collapsed; ConvertBack gives true only for Visible, so Hidden maps to false.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Evritra.Messaging.Desktop.Agent.Utilities.Converters
{
    public sealed class BooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                value = false;
            }

            return value is bool && (bool)value ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is Visibility && (Visibility)value == Visibility.Visible;
        }
    }
}
