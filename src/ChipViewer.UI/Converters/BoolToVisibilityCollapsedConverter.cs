/*
 * Maps a bool to Visible or Collapsed for WPF bindings, optionally inverted by the converter
 * parameter, and maps Visible back to true.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ChipViewer.UI.Converters
{
    /// <summary>
    /// Converts boolean to Visibility, with collapsed instead of hidden by default
    /// </summary>
    public class BoolToVisibilityCollapsedConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool boolValue)
            {
                // Any parameter whose text lowercases to "inverse" flips the input, so true with
                // "Inverse" gives Collapsed.
                var invert = parameter?.ToString()?.ToLower() == "inverse";
                return (invert ? !boolValue : boolValue) ? Visibility.Visible : Visibility.Collapsed;
            }
            // Null or non-bool input hides the element.
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Visibility visibility)
            {
                // Hidden and Collapsed both give false, and the parameter is not read here.
                return visibility == Visibility.Visible;
            }
            return false;
        }
    }
}
