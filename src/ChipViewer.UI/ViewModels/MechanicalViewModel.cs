/*
 * Exposes IMechanicalService as commands: connect, disconnect, initialize, home, move and
 * emergency stop. IsConnected changes only after the service call returns. The four motion
 * commands do nothing while it is false.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ChipViewer.Core.Services;
using System.IO.Ports;
using System.Threading.Tasks;

namespace ChipViewer.UI.ViewModels;

public partial class MechanicalViewModel : ObservableObject
{
    private readonly IMechanicalService _mechanicalService;

    [ObservableProperty]
    private bool _isConnected = false;

    public IMechanicalService MechanicalService => _mechanicalService;

    public MechanicalViewModel(IMechanicalService mechanicalService)
    {
        _mechanicalService = mechanicalService;
    }

    [RelayCommand]
    public async Task Connect()
    {
        await _mechanicalService.ConnectAsync();
        // If ConnectAsync throws, this line is not reached, so IsConnected stays false.
        IsConnected = true;
    }

    [RelayCommand]
    public async Task Disconnect()
    {
        await _mechanicalService.DisconnectAsync();
        IsConnected = false;
    }

    [RelayCommand]
    public async Task Initialize()
    {
        // While disconnected the command returns without calling the service or reporting an
        // error.
        if (!IsConnected) return;
        await _mechanicalService.InitializeAsync();
    }

    [RelayCommand]
    public async Task Home()
    {
        if (!IsConnected) return;
        await _mechanicalService.HomeAsync();
    }

    /// <summary>
    /// The command takes a tuple; for example, (10.5, 3) sends x = 10.5 and y = 3 to MoveToAsync.
    /// </summary>
    [RelayCommand]
    public async Task MoveTo((double x, double y) position)
    {
        if (!IsConnected) return;
        await _mechanicalService.MoveToAsync(position.x, position.y);
    }

    [RelayCommand]
    public async Task EmergencyStop()
    {
        // Emergency stop is ignored too while IsConnected is false.
        if (!IsConnected) return;
        await _mechanicalService.EmergencyStopAsync();
    }
}
