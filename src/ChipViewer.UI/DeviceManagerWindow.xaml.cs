using System.Windows;
using System.Windows.Media;
using ChipViewer.Core.Enums;
using ChipViewer.UI.Locale;
using ChipViewer.UI.ViewModels;

namespace ChipViewer.UI;

public partial class DeviceManagerWindow : Window
{
    public DeviceManagerWindow(DeviceManagerViewModel viewModel)
    {
        InitializeComponent();
        // Bindings in the XAML resolve against the view model set here.
        DataContext = viewModel;

        // The view model raises DeviceManager after every scan, add, connect and remove, and on
        // heartbeat changes from the timer thread, so the lights are redrawn on the UI thread.
        viewModel.PropertyChanged += (_, _) => Dispatcher.InvokeAsync(() => ShowStatus(viewModel));
        ShowStatus(viewModel);
    }

    /// <summary>
    /// A light is grey while no device of its type is managed, green when all of them are online,
    /// red otherwise.
    /// </summary>
    private void ShowStatus(DeviceManagerViewModel vm)
    {
        var dm = vm.DeviceManager;
        Brush Light(DeviceType type) => !dm.ManagedDevices.Any(m => m.DeviceType == type) ? Brushes.Gray
            : dm.AreAllDevicesOnline(type) ? Brushes.LimeGreen : Brushes.Red;
        DcStatusLight.Fill = Light(DeviceType.DcPower);
        SmuStatusLight.Fill = Light(DeviceType.Smu);
        CameraStatusLight.Fill = Light(DeviceType.Camera);
        var lang = LanguageService.Instance;
        SystemStatusText.Text = $"{lang.Get("DevMgr.SystemStatus")}: {lang.Get(vm.AreAllDevicesReady() ? "StatusBar.Ready" : "DevMgr.Offline")}";
    }
}
