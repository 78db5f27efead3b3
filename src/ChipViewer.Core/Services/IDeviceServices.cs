/*
 * Declares the device contracts: a generic IHardwareDevice with synchronous Connect, Disconnect
 * and Ping, and async services for DC power, SMU, camera and mechanical stage. Each service
 * exposes its state and offers connect and disconnect plus kind-specific operations, all taking an
 * optional CancellationToken. IDeviceManagerService tracks discovered and managed devices, scans
 * for them, adds, removes and refreshes them, and reports status changes through an event.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using ChipViewer.Core.Enums;
using ChipViewer.Core.Models;

namespace ChipViewer.Core.Services;

public interface IHardwareDevice
{
    string DeviceId { get; }
    string DeviceName { get; }
    DeviceType Type { get; }
    /// <summary>
    /// Status is the only settable member here, so code holding the device can change it without
    /// calling Connect or Ping.
    /// </summary>
    DeviceStatus Status { get; set; }
    string ConnectionInfo { get; }
    bool Connect();
    bool Disconnect();
    bool Ping();
}

public interface IDcService
{
    /// <summary>
    /// The channel methods below address a channel by a name string rather than by a position in
    /// Channels.
    /// </summary>
    ObservableCollection<DcChannelState> Channels { get; }
    bool PowerOn { get; }
    Task ConnectAsync(CancellationToken ct = default);
    Task DisconnectAsync(CancellationToken ct = default);
    /// <summary>
    /// The bool gives the desired power state, and PowerOn exposes the current one.
    /// </summary>
    Task TogglePowerAsync(bool on, CancellationToken ct = default);
    Task SetChannelAsync(string channelName, double voltage, double currentLimit, CancellationToken ct = default);
    Task SetVoltageAsync(string channelName, double voltage, CancellationToken ct = default);
    Task SetCurrentAsync(string channelName, double current, CancellationToken ct = default);
    Task StartChannelAsync(string channelName, CancellationToken ct = default);
    Task StopChannelAsync(string channelName, CancellationToken ct = default);
    Task ExecuteCommandAsync(CancellationToken ct = default);
}

public interface ISmuService
{
    SmuChannelState State { get; }
    string Mode { get; }
    bool IsRunning { get; }
    Task ConnectAsync(CancellationToken ct = default);
    Task DisconnectAsync(CancellationToken ct = default);
    /// <summary>
    /// Mode is a plain string here and on the Mode property, so the contract itself places no limit
    /// on which values are passed.
    /// </summary>
    Task SetModeAsync(string mode, CancellationToken ct = default);
    Task SetSourceAsync(double level, double compliance, CancellationToken ct = default);
    Task StartAsync(CancellationToken ct = default);
    Task StopAsync(CancellationToken ct = default);
    Task RefreshAsync(CancellationToken ct = default);
}

public interface ICameraService
{
    CameraState State { get; }
    /// <summary>
    /// Carries no arguments, so subscribers must read State to learn what changed.
    /// </summary>
    event Action? OnStateChanged;
    /// <summary>
    /// With no arguments this targets camera index 0 and passes a null name.
    /// </summary>
    Task ConnectAsync(int index = 0, string? name = null, CancellationToken ct = default);
    Task DisconnectAsync(CancellationToken ct = default);
    Task StartLiveAsync(CancellationToken ct = default);
    Task StopLiveAsync(CancellationToken ct = default);
    Task SetExposureAsync(double ms, CancellationToken ct = default);
    Task SetPatternIntegAsync(int frames, CancellationToken ct = default);
    Task SetEmissionAsync(double value, CancellationToken ct = default);
    Task StartEmissionAsync(CancellationToken ct = default);
    Task StopEmissionAsync(CancellationToken ct = default);
}

public interface IMechanicalService
{
    MechanicalState State { get; }
    Task ConnectAsync(CancellationToken ct = default);
    Task DisconnectAsync(CancellationToken ct = default);
    Task InitializeAsync(CancellationToken ct = default);
    Task HomeAsync(CancellationToken ct = default);
    Task MoveToAsync(double x, double y, CancellationToken ct = default);
    Task EmergencyStopAsync(CancellationToken ct = default);
}

public interface IDeviceManagerService
{
    /// <summary>
    /// AddDeviceAsync takes a DeviceInfo, the element type of this collection, while ManagedDevices
    /// holds ManagedDevice entries.
    /// </summary>
    ObservableCollection<DeviceInfo> DiscoveredDevices { get; }
    ObservableCollection<ManagedDevice> ManagedDevices { get; }
    /// <summary>
    /// A List rather than an ObservableCollection, so bindings get no notice when its contents
    /// change.
    /// </summary>
    List<UsbDeviceInfoExtended> UsbDevices { get; }
    Task ScanDevicesAsync(CancellationToken ct = default);
    Task ScanUsbCamerasAsync(CancellationToken ct = default);
    Task AddDeviceAsync(DeviceInfo device, CancellationToken ct = default);
    /// <summary>
    /// The caller supplies the ICameraService instance to attach to the camera.
    /// </summary>
    Task AddUsbCameraAsync(int cameraIndex, string cameraName, ICameraService cameraService, CancellationToken ct = default);
    Task RemoveDeviceAsync(string deviceId, CancellationToken ct = default);
    Task RefreshDeviceStatusAsync(string deviceId, CancellationToken ct = default);
    bool AreAllDevicesOnline(DeviceType requiredType);
    /// <summary>
    /// Unlike AreAllDevicesOnline, this takes no type, so which types count as required lies with
    /// the implementation.
    /// </summary>
    bool AreAllRequiredDevicesOnline();
    event Action<string, DeviceStatus> OnDeviceStatusChanged;
}
