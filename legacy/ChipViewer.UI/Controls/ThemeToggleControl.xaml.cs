using System.Windows;
using System.Windows.Controls;
using ChipViewer.UI.Locale;

namespace ChipViewer.UI.Controls
{
    /// <summary>
    /// Sun/Moon theme toggle button.
    /// </summary>
    public partial class ThemeToggleControl : UserControl
    {
    }
}
