/*
 * Turns "True"/"False" text into bool for bindings and back, passing other value types through
 * untouched.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ChipViewer.UI.Converters
{
    /// <summary>
    /// Converts string boolean values ("True"/"False") to actual bool for data binding
    /// </summary>
    public class StringToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string str)
            {
                // bool.Parse ignores case and surrounding whitespace but throws FormatException on
                // any other text.
                return bool.Parse(str);
            }
            // Null and non-string values, an actual bool included, are returned as they are.
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool b)
            {
                return b.ToString();
            }
            return value;
        }
    }
}
