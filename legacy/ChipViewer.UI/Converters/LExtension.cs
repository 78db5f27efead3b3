/*
 * Looks up Key in the application's resources once, when the XAML is loaded, and returns that
 * object. A later swap of the merged string dictionary therefore does not update values already
 * set through it.
 */
using System;
using System.Windows;
using System.Windows.Markup;
using ChipViewer.UI.Locale;

namespace ChipViewer.UI.Converters
{
    [MarkupExtensionReturnType(typeof(object))]
    public class LExtension : MarkupExtension
    {
        public string Key { get; }

        public LExtension(string key)
        {
            Key = key;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            var resourceDict = Application.Current.Resources;
            
            return resourceDict?[Key]!;
        }
    }
}
