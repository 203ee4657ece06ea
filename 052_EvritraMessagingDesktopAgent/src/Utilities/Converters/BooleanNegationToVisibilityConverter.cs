using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Evritra.Messaging.Desktop.Agent.Utilities.Converters
{
    /// <summary>
    /// Convert boolean value to visibility property
    /// </summary>
    public sealed class BooleanNegationToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Converts boolean value to visibility property - negated
        /// </summary>
        /// <param name="value">False / True</param>
        /// <param name="targetType">Visibility</param>
        /// <param name="parameter">none</param>
        /// <param name="culture">Not used</param>
        /// <returns>Visibility property</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a true bool collapses the element. Null, false and non-bool values all give
            // Visible, the opposite default from BooleanToVisibilityConverter.
            return value is bool && (bool)value ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Convert back
        /// </summary>
        /// <param name="value">Collapsed / Visible</param>
        /// <param name="targetType">Boolean</param>
        /// <param name="parameter">None</param>
        /// <param name="culture">Not used</param>
        /// <returns>False / True</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Returns true only for Collapsed. Visible, Hidden and any non-Visibility value all
            // give false.
            return value is Visibility && (Visibility)value == Visibility.Collapsed;
        }
    }
}
