/*
 * Top-level view model that holds the DC, SMU, camera and mechanical child view models passed to
 * its constructor. It exposes the application name, the build version and one observable connected
 * flag per device type. OnDeviceConnectionChanged takes a connection-state report and copies
 * IsConnected into the flag for that device type. When the device is unresponsive or failing, it
 * lets the matching child view model ask the user, then tells the sending device manager to
 * reconnect or disconnect. The SMU path reuses the DC dialogs.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ChipViewer.Core.Services;
using ChipViewer.Core.Models;

namespace ChipViewer.UI.ViewModels;

/// <summary>
/// MainViewModel - 主视图模型
/// </summary>
public partial class MainViewModel : ObservableObject
{
    // ==================== 子视图模型 ====================

    public DcViewModel Dc { get; }
    public SmuViewModel Smu { get; }
    public CameraViewModel Camera { get; }
    public MechanicalViewModel Mechanical { get; }

    // ==================== 应用状态 ====================

    public MainViewModel(
        DcViewModel dcVM,
        SmuViewModel smuVM,
        CameraViewModel cameraVM,
        MechanicalViewModel mechanicalVM)
    {
        Dc = dcVM;
        Smu = smuVM;
        Camera = cameraVM;
        Mechanical = mechanicalVM;
    }
    [ObservableProperty]
    private string _applicationName = "ChipViewer";

    /// <summary>
    /// Takes the informational version and drops everything from the first '+' onward, so "X+Y"
    /// becomes "X". A missing attribute or missing version text gives "unknown version".
    /// </summary>
    [ObservableProperty]
    private string _version = (typeof(MainViewModel).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion?.Split('+')[0]) ?? "unknown version";

    /// <summary>
    /// Only OnDeviceConnectionChanged writes the four flags, each from the IsConnected of a report.
    /// </summary>
    [ObservableProperty]
    private bool _isDcConnected;

    [ObservableProperty]
    private bool _isSmuConnected;

    [ObservableProperty]
    private bool _isCameraConnected;

    [ObservableProperty]
    private bool _isMechanicalConnected;

    // ==================== 菜单命令 ====================

    [RelayCommand]
    public async Task ConnectAll()
    {
        await Task.CompletedTask;
    }

    [RelayCommand]
    public async Task DisconnectAll()
    {
        await Task.CompletedTask;
    }

    /// <summary>
    /// The method is async void, so its exceptions are not returned to whoever raised the event.
    /// sender must be the IDeviceManagerService that sent the report, because the reconnect and
    /// disconnect calls go back to it. Device types not listed in the switch are ignored.
    /// </summary>
    private async void OnDeviceConnectionChanged(object? sender, DeviceConnectionState state)
    {
        // 根据设备类型更新对应的连接状态
        var deviceManager = (IDeviceManagerService)sender!;
        switch (state.DeviceType)
        {
            case ChipViewer.Core.Enums.DeviceType.DcSource:
                // The flag is set before any dialog is awaited, so the UI shows the reported state
                // while the user is being asked.
                IsDcConnected = state.IsConnected;

                // Unresponsive: a true answer reconnects by DeviceId, and a false answer
                // disconnects by DeviceType. CommunicationError: the device is disconnected only
                // when the dialog returns false. Any other health value changes only the flag.
                if (state.Health == DeviceHealthStatus.Unresponsive)
                {
                    if (await Dc.WaitForReconnection())
                    {
                        await deviceManager.ReconnectDeviceAsync(state.DeviceId);
                    }
                    else
                    {
                        await deviceManager.DisconnectDeviceAsync(state.DeviceType);
                    }
                }
                else if (state.Health == DeviceHealthStatus.CommunicationError)
                {
                    if (!await Dc.ShowOperationFailed())
                        await deviceManager.DisconnectDeviceAsync(state.DeviceType);
                }

                break;
            case ChipViewer.Core.Enums.DeviceType.Smu:
                IsSmuConnected = state.IsConnected;

                if (state.Health == DeviceHealthStatus.Unresponsive)
                {
                    if (await Dc.WaitForReconnection()) // We only have one pop-up to cover DC and SMU so that user don't get confused
                    {
                        await deviceManager.ReconnectDeviceAsync(state.DeviceId);
                    }
                    else
                    {
                        await deviceManager.DisconnectDeviceAsync(state.DeviceType);
                    }
                }
                else if (state.Health == DeviceHealthStatus.CommunicationError)
                {
                    if (!await Dc.ShowOperationFailed())
                        await deviceManager.DisconnectDeviceAsync(state.DeviceType);
                }
                break;
            // Same flow as DC, using the camera view model's dialogs.
            case ChipViewer.Core.Enums.DeviceType.Camera:
                IsCameraConnected = state.IsConnected;
                if (state.Health == DeviceHealthStatus.Unresponsive)
                {
                    if (await Camera.WaitForReconnection())
                    {
                        await deviceManager.ReconnectDeviceAsync(state.DeviceId);
                    }
                    else
                    {
                        await deviceManager.DisconnectDeviceAsync(state.DeviceType);
                    }
                }
                else if (state.Health == DeviceHealthStatus.CommunicationError)
                {
                    if (!await Camera.ShowOperationFailed())
                        await deviceManager.DisconnectDeviceAsync(state.DeviceType);
                }
                break;
            // Same flow again, using the mechanical view model's dialogs.
            case ChipViewer.Core.Enums.DeviceType.Mechanical:
                IsMechanicalConnected = state.IsConnected;

                if (state.Health == DeviceHealthStatus.Unresponsive)
                {
                    if (await Mechanical.WaitForReconnection())
                    {
                        await deviceManager.ReconnectDeviceAsync(state.DeviceId);
                    }
                    else
                    {
                        await deviceManager.DisconnectDeviceAsync(state.DeviceType);
                    }
                }
                else if (state.Health == DeviceHealthStatus.CommunicationError)
                {
                    if (!await Mechanical.ShowOperationFailed())
                        await deviceManager.DisconnectDeviceAsync(state.DeviceType);
                }


                break;
        }
    }
}
