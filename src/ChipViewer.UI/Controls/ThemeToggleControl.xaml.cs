/*
 * Code-behind whose two click handlers only change state on the shared ThemeService and
 * LanguageService singletons. All display updates are left to those services' change
 * notifications.
 */
using System;
using System.Windows.Controls;
using ChipViewer.UI.Locale;

namespace ChipViewer.UI.Controls
{
    public partial class ThemeToggleControl : UserControl
    {
        public ThemeToggleControl()
        {
            InitializeComponent();
        }

        private void OnToggleTheme_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Only the service changes. The icon is bound to ThemeService.ThemeIcon and follows it.
            ThemeService.Instance.Toggle();
        }

        private void OnToggleLanguage_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var language = LanguageService.Instance;
            // Only zh-CN turns into en-US; any other value, en-US included, becomes zh-CN. The
            // setter then notifies bindings and saves the choice.
            language.CurrentCulture = language.CurrentCulture == "zh-CN" ? "en-US" : "zh-CN";
            System.Console.WriteLine($"[ThemeToggle] Language switched to: {language.CurrentCulture}");
        }
    }
}
