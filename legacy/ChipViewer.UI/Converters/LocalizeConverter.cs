using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using ChipViewer.UI.Locale;

namespace ChipViewer.UI.Converters
{
    public class LocalizeConverter : IValueConverter
    {
        public string Key { get; set; } = "";

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Resolve the key string safely
            var key = (!string.IsNullOrWhiteSpace(Key) ? Key : parameter)?.ToString();

            // Null/empty key → return value as-is
            if (string.IsNullOrWhiteSpace(key))
                return value;

            // Not found in resources → fallback to key text (never crash)
            try
            {
                // Any exception from the lookup, including a missing resource, falls back to
                // showing the key.
                return LanguageService.Instance.Get(key!) ?? key;
            }
            catch
            {
                return key;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
