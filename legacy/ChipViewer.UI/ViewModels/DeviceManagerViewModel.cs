/*
 * Binds device discovery and connection management to the UI, passing each command to the device
 * manager service. Scans clear the discovered list, set IsScanning and fill the list from the
 * service's results. A discovered device or COM port is added to the manager as a DeviceInfo.
 * Connection errors are shown through each device's ConnectionError flag.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ChipViewer.Core.Models;
using ChipViewer.Core.Services;
using ChipViewer.Infrastructure.Services;

namespace ChipViewer.UI.ViewModels;

public partial class DeviceManagerViewModel : ObservableObject
{
    public IDeviceManagerService DeviceManager { get; }

    [ObservableProperty]
    private ObservableCollection<ComPortInfo> _comPorts = [];

    [ObservableProperty]
    private ObservableCollection<DeviceInfo> _discoveredDevicesUnified = [];

    [ObservableProperty]
    private bool _isScanning;

    /// <summary>
    /// Returns the parser's shared collection itself, so changes made there show up in bindings
    /// here.
    /// </summary>
    public ObservableCollection<string> ComPortNames => ChipViewer.Infrastructure.Services.ChipProtocolParser.ComPortNames;

    [RelayCommand]
    public async Task ToggleDeviceConnection(ManagedDevice device)
    {
        try
        {
            if (device.IsConnected)
            {
                await DeviceManager.DisconnectDeviceAsync(device);
            }
            else
            {
                // The old error is cleared before a new attempt, so a stale flag does not outlast
                // a retry.
                device.ConnectionError = false;
                await DeviceManager.ConnectDeviceAsync(device);
            }
        }
        catch (Exception ex)
        {
            // Failures in either connect or disconnect set the error flag and are only written to
            // debug output, never rethrown.
            device.ConnectionError = true;
            Debug.WriteLine($"Toggle device error: {ex.Message}");
        }
    }

    [RelayCommand(CanExecute = nameof(CanScan))]
    public async Task ScanDevices()
    {
        IsScanning = true;
        // The list is emptied before the scan starts, so a failed scan leaves it empty.
        DiscoveredDevicesUnified.Clear();

        try
        {
            var results = await DeviceManager.ScanAllDevicesAsync();
            foreach (var device in results)
                DiscoveredDevicesUnified.Add(device);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"Device scan error: {ex.Message}");
        }
        finally
        {
            // IsScanning is reset in finally so the flag cannot stay set after an exception.
            IsScanning = false;
        }
    }

    [RelayCommand]
    public async Task ScanComPortsAsync()
    {
        IsScanning = true;
        DiscoveredDevicesUnified.Clear();

        try
        {
            // Uses the same full device scan as ScanDevices; only the logged message differs.
            var results = await DeviceManager.ScanAllDevicesAsync();
            foreach (var device in results)
                DiscoveredDevicesUnified.Add(device);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"COM port scan error: {ex.Message}");
        }
        finally
        {
            IsScanning = false;
        }
    }

    [RelayCommand]
    public async Task AddDevice(DeviceInfo device)
    {
        await DeviceManager.AddDiscoveredDeviceAsync(device);
    }

    [RelayCommand]
    public async Task AddComPortDevice(ComPortInfo port)
    {
        // The port name is matched case-insensitively; on a match that name becomes the definition
        // name, otherwise the port's own definition name is kept.
        var selectedDefinition = ComPortNames.FirstOrDefault(d => d.Equals(port.Name, StringComparison.OrdinalIgnoreCase));
        // The baud rate string is parsed: "115200" gives 115200, while an empty or non-numeric
        // value falls back to 9600.
        var deviceInfo = new DeviceInfo
        {
            Name = port.Name,
            DefinitionName = string.IsNullOrEmpty(selectedDefinition) ? port.DefinitionName : selectedDefinition,
            DeviceType = port.DeviceType,
            ConnectionType = port.ConnectionType,
            Status = port.Status,
            Address = port.Address,
            SerialNumber = port.SerialNumber,
            IsConnected = port.IsConnected,
            DiscoveredAt = port.DiscoveredAt,
            ComPort = port.ComPort,
            BaudRate = int.TryParse(port.BaudRate, out int baudRate) ? baudRate : 9600,
            VendorId = port.VendorId,
            ProductId = port.ProductId,
            ModelName = port.ModelName
        };

        Console.WriteLine($"Adding COM port device: {deviceInfo.Name}, Type: {deviceInfo.DeviceType}, BaudRate: {deviceInfo.BaudRate}, Connection: {deviceInfo.ConnectionType}");
        await DeviceManager.AddDiscoveredDeviceAsync(deviceInfo);
    }

    [RelayCommand]
    public async Task RemoveDevice(ManagedDevice device)
    {
        await DeviceManager.RemoveDeviceAsync(device);
    }

    [RelayCommand]
    public async Task RefreshDevice(ManagedDevice device)
    {
        // The device is disconnected, its error flag cleared, then reconnected; unlike the toggle
        // command there is no catch here, so failures reach the caller.
        await DeviceManager.DisconnectDeviceAsync(device);
        device.ConnectionError = false;
        await DeviceManager.ConnectDeviceAsync(device);
    }

    [RelayCommand]
    public async Task ConnectAllDevices()
    {
        await DeviceManager.ConnectAllDevicesAsync();
    }

    [RelayCommand]
    public async Task DisconnectAllDevices()
    {
        await DeviceManager.DisconnectAllDevicesAsync();
    }

    public bool AreAllDevicesReady() => DeviceManager.AreAllDevicesReady();
}
