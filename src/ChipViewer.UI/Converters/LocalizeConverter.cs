/*
 * Lets XAML show a localized string that refreshes when the language changes. LExtension builds a
 * one-way binding on LanguageService.CurrentCulture and gives it a LocalizeConverter holding the
 * string key. The bound culture value only acts as a trigger: the converter ignores it and asks
 * the service for the key's text each time the binding updates.
 */
using System.Globalization;
using System.Windows.Data;
using ChipViewer.UI.Locale;


namespace ChipViewer.UI.Converters
{
    /// <summary>Value converter: culture changed → re-read localized string</summary>
    public class LocalizeConverter : IValueConverter
    {
        public string Key { get; set; } = string.Empty;
        /// <summary>
        /// Ignores value, so the result always comes from LanguageService.Get, including its en-US
        /// and raw-key fallbacks.
        /// </summary>
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
            => LanguageService.Instance.Get(Key);
        /// <summary>
        /// Never reached through LExtension, whose binding is one-way.
        /// </summary>
        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
            => throw new System.NotSupportedException();
    }

    /// <summary>Markup extension: usage {local:L Key=Menu.File}</summary>
    [System.Windows.Markup.MarkupExtensionReturnType(typeof(object))]
    public class LExtension : System.Windows.Markup.MarkupExtension
    {
        public LExtension(string key) => Key = key;
        public string Key { get; }
        public override object ProvideValue(System.IServiceProvider serviceProvider)
        {
            // Bind to LanguageService.CurrentCulture — triggers re-read when language changes
            var binding = new Binding
            {
                Source = LanguageService.Instance,
                Path = new System.Windows.PropertyPath(nameof(LanguageService.CurrentCulture)),
                Converter = new LocalizeConverter { Key = Key },
                Mode = BindingMode.OneWay
            };
            return binding.ProvideValue(serviceProvider);
        }
    }
}
