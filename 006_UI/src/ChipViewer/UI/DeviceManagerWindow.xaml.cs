using System.Windows;
using ChipViewer.UI.ViewModels;

namespace ChipViewer.UI;

public partial class DeviceManagerWindow : Window
{
    public DeviceManagerWindow(DeviceManagerViewModel viewModel)
    {
        InitializeComponent();
        // Bindings in the XAML resolve against the view model set here.
        DataContext = viewModel;
    }
}
