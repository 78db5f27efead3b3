using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ChipViewer.Core.Enums;
using ChipViewer.Core.Models;

namespace ChipViewer.Core.Services;

/// <summary>
/// Connect, Disconnect and Ping report success as a bool instead of throwing, and Status is
/// settable so callers can record the outcome.
/// </summary>
public interface IHardwareDevice
{
    string DeviceId { get; }
    string DeviceName { get; }
    DeviceType Type { get; }
    DeviceStatus Status { get; set; }
    string ConnectionInfo { get; }
    bool Connect();
    bool Disconnect();
    bool Ping();
}

public interface IDcService
{
    /// <summary>
    /// Channels are addressed elsewhere by name, so each channel needs a unique name for the
    /// name-based setters to find it.
    /// </summary>
    System.Collections.ObjectModel.ObservableCollection<ChipViewer.Core.Models.DcChannelState> Channels { get; }
    bool PowerOn { get; }
    System.Threading.Tasks.Task ConnectAsync(System.Threading.CancellationToken ct = default);
    System.Threading.Tasks.Task DisconnectAsync(System.Threading.CancellationToken ct = default);
    System.Threading.Tasks.Task TogglePowerAsync(bool on, System.Threading.CancellationToken ct = default);
    /// <summary>
    /// Sets voltage and current limit in one call, whereas the two setters below change one value
    /// at a time.
    /// </summary>
    System.Threading.Tasks.Task SetChannelAsync(string channelName, double voltage, double currentLimit, System.Threading.CancellationToken ct = default);
    System.Threading.Tasks.Task SetVoltageAsync(string channelName, double voltage, System.Threading.CancellationToken ct = default);
    System.Threading.Tasks.Task SetCurrentAsync(string channelName, double current, System.Threading.CancellationToken ct = default);
    System.Threading.Tasks.Task StartChannelAsync(string channelName, System.Threading.CancellationToken ct = default);
    System.Threading.Tasks.Task StopChannelAsync(string channelName, System.Threading.CancellationToken ct = default);
    /// <summary>
    /// Takes no arguments, so any command it runs must already be held in the service's own state.
    /// </summary>
    System.Threading.Tasks.Task ExecuteCommandAsync(System.Threading.CancellationToken ct = default);
}

public interface ISmuService
{
    ChipViewer.Core.Models.SmuChannelState State { get; }
    string Mode { get; }
    bool IsRunning { get; }
    System.Threading.Tasks.Task ConnectAsync(System.Threading.CancellationToken ct = default);
    System.Threading.Tasks.Task DisconnectAsync(System.Threading.CancellationToken ct = default);
    System.Threading.Tasks.Task SetModeAsync(string mode, System.Threading.CancellationToken ct = default);
    /// <summary>
    /// Meaning of level and compliance depends on the current mode, so set the mode first.
    /// </summary>
    System.Threading.Tasks.Task SetSourceAsync(double level, double compliance, System.Threading.CancellationToken ct = default);
    System.Threading.Tasks.Task StartAsync(System.Threading.CancellationToken ct = default);
    System.Threading.Tasks.Task StopAsync(System.Threading.CancellationToken ct = default);
    System.Threading.Tasks.Task RefreshAsync(System.Threading.CancellationToken ct = default);
}

public interface ICameraService
{
    ChipViewer.Core.Models.CameraState State { get; }
    /// <summary>
    /// Carries no arguments; handlers read State to see what changed.
    /// </summary>
    event System.Action? OnStateChanged;
    /// <summary>
    /// Index and name together let a caller pick a camera when several USB cameras are present.
    /// </summary>
    System.Threading.Tasks.Task ConnectAsync(int index = 0, string? name = null, System.Threading.CancellationToken ct = default);
    System.Threading.Tasks.Task DisconnectAsync(System.Threading.CancellationToken ct = default);
    System.Threading.Tasks.Task StartLiveAsync(System.Threading.CancellationToken ct = default);
    System.Threading.Tasks.Task StopLiveAsync(System.Threading.CancellationToken ct = default);
    System.Threading.Tasks.Task SetExposureAsync(double ms, System.Threading.CancellationToken ct = default);
    System.Threading.Tasks.Task SetPatternIntegAsync(int frames, System.Threading.CancellationToken ct = default);
    System.Threading.Tasks.Task SetEmissionAsync(double value, System.Threading.CancellationToken ct = default);
    System.Threading.Tasks.Task StartEmissionAsync(System.Threading.CancellationToken ct = default);
    System.Threading.Tasks.Task StopEmissionAsync(System.Threading.CancellationToken ct = default);
}

public interface IMechanicalService
{
    ChipViewer.Core.Models.MechanicalState State { get; }
    System.Threading.Tasks.Task ConnectAsync(System.Threading.CancellationToken ct = default);
    System.Threading.Tasks.Task DisconnectAsync(System.Threading.CancellationToken ct = default);
    /// <summary>
    /// Initialize and home come before MoveTo so positions mean something.
    /// </summary>
    System.Threading.Tasks.Task InitializeAsync(System.Threading.CancellationToken ct = default);
    System.Threading.Tasks.Task HomeAsync(System.Threading.CancellationToken ct = default);
    System.Threading.Tasks.Task MoveToAsync(double x, double y, System.Threading.CancellationToken ct = default);
    System.Threading.Tasks.Task EmergencyStopAsync(System.Threading.CancellationToken ct = default);
}

public interface IDeviceManagerService
{
    System.Collections.ObjectModel.ObservableCollection<ChipViewer.Core.Models.DeviceInfo> DiscoveredDevices { get; }
    System.Collections.ObjectModel.ObservableCollection<ChipViewer.Core.Models.ManagedDevice> ManagedDevices { get; }
    /// <summary>
    /// A plain list raises no change notifications, unlike the two collections above, so bound
    /// views won't see scan updates.
    /// </summary>
    System.Collections.Generic.List<ChipViewer.Core.Models.UsbDeviceInfoExtended> UsbDevices { get; }
    System.Threading.Tasks.Task ScanDevicesAsync(System.Threading.CancellationToken ct = default);
    System.Threading.Tasks.Task ScanUsbCamerasAsync(System.Threading.CancellationToken ct = default);
    System.Threading.Tasks.Task AddDeviceAsync(ChipViewer.Core.Models.DeviceInfo device, System.Threading.CancellationToken ct = default);
    /// <summary>
    /// Takes a camera service instance alongside index and name, so the caller supplies the service
    /// that drives this camera.
    /// </summary>
    System.Threading.Tasks.Task AddUsbCameraAsync(int cameraIndex, string cameraName, ChipViewer.Core.Services.ICameraService cameraService, System.Threading.CancellationToken ct = default);
    System.Threading.Tasks.Task RemoveDeviceAsync(string deviceId, System.Threading.CancellationToken ct = default);
    System.Threading.Tasks.Task RefreshDeviceStatusAsync(string deviceId, System.Threading.CancellationToken ct = default);
    bool AreAllDevicesOnline(ChipViewer.Core.Enums.DeviceType requiredType);
    bool AreAllRequiredDevicesOnline();
    /// <summary>
    /// Gives the device id and its new status.
    /// </summary>
    event Action<string, ChipViewer.Core.Enums.DeviceStatus> OnDeviceStatusChanged;
}
