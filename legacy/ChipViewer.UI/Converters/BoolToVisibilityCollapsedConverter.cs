/*
 * Maps true to Visible and anything else, including false, null or a non-bool value, to Collapsed,
 * so hidden elements take no layout space.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ChipViewer.UI.Converters
{
    public class BoolToVisibilityCollapsedConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool isVisible)
            {
                return isVisible ? Visibility.Visible : Visibility.Collapsed;
            }
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Visibility visibility)
            {
                // Only Visible maps back to true; Hidden and Collapsed both give false.
                return visibility == Visibility.Visible;
            }
            return false;
        }
    }
}
