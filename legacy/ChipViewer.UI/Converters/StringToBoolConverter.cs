using System;
using System.Windows.Data;

namespace ChipViewer.UI.Converters
{
    /// <summary>
    /// StringToBool converter — compares a property value against a fixed ConverterParameter string, ignoring case.
    /// Usage: {Binding SomeProperty, Converter={StaticResource StringToBoolConverter}, ConverterParameter=Value}
    /// </summary>
    public class StringToBoolConverter : IValueConverter
    {
        /// <summary>
        /// A null value equals only a null parameter, because both sides become null before
        /// comparing.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return string.Equals(value?.ToString(), parameter?.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// One-way only; using it in a TwoWay binding throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
