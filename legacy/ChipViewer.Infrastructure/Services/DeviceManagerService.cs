/*
 * Tracks devices for the UI. ScanDevicesAsync publishes two fixed camera entries,
 * ScanUsbCamerasAsync fills UsbDevices from a WMI and OpenCV scan, and the Add methods move a
 * camera into ManagedDevices. AddUsbCameraAsync also stores the camera's service and a
 * CameraHardwareDevice under a key of the form cam_N. RefreshDeviceStatusAsync pings that hardware
 * entry and flips the matching managed device between Online and Offline. ManagedDevices holds at
 * most one camera, because both Add methods skip the add when any camera is already managed, and
 * listeners learn of removals and status transitions through OnDeviceStatusChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ChipViewer.Core.Enums;
using ChipViewer.Core.Models;
using ChipViewer.Core.Services;

namespace ChipViewer.Infrastructure.Services;

/// <summary>
/// Device manager service implementation.
/// Responsibilities: Device scanning, registration, unified status management, state broadcast.
/// Integrates USB camera scanning.
/// Scan calls start with Task.Run to prevent UI thread blocking.
/// </summary>
public class DeviceManagerService : IDeviceManagerService
{
    /// <summary>
    /// Keyed by device id. AddUsbCameraAsync writes camera services and hardware entries, and
    /// RemoveDeviceAsync deletes both for the given id.
    /// </summary>
    private readonly Dictionary<string, ICameraService> _cameraServices = new();
    private readonly Dictionary<string, IDcService> _dcServices = new();
    private readonly Dictionary<string, ISmuService> _smuServices = new();
    private readonly Dictionary<string, ILedDriverService> _ledServices = new();
    private readonly Dictionary<string, IMotionService> _motionServices = new();
    /// <summary>
    /// Only ids present here can be refreshed; RefreshDeviceStatusAsync ignores any other id.
    /// </summary>
    private readonly Dictionary<string, IHardwareDevice> _hardwareDevices = new();

    public ObservableCollection<DeviceInfo> DiscoveredDevices { get; } = new();
    public ObservableCollection<ManagedDevice> ManagedDevices { get; } = new();
    public List<UsbDeviceInfoExtended> UsbDevices { get; } = new();

    /// <summary>
    /// Raised from RefreshDeviceStatusAsync after an await with ConfigureAwait(false), so handlers
    /// may run on a thread-pool thread.
    /// </summary>
    public event Action<string, DeviceStatus>? OnDeviceStatusChanged;

    /// <summary>Device scan (registers the USB camera entries)</summary>
    public async Task ScanDevicesAsync(CancellationToken ct = default)
    {
        // Both lists are emptied, so cameras found by an earlier ScanUsbCamerasAsync are dropped
        // too and must be scanned again.
        DiscoveredDevices.Clear();
        UsbDevices.Clear();

        // Camera device discovery (two USB camera slots)
        var testDevices = new List<DeviceInfo>
        {
            new()
            {
                // These entries are fixed and marked Online without touching hardware. Their ids
                // use the cam_usb_N form, while AddUsbCameraAsync uses cam_N keys.
                DeviceId = "cam_usb_0",
                DeviceName = "USB Camera",
                Type = DeviceType.Camera,
                Status = DeviceStatus.Online,
                ConnectionInfo = "USB: Index 0",
                VideoCaptureIndex = 0
            },
            new()
            {
                DeviceId = "cam_usb_1",
                DeviceName = "USB Camera (Second)",
                Type = DeviceType.Camera,
                Status = DeviceStatus.Online,
                ConnectionInfo = "USB: Index 1",
                VideoCaptureIndex = 1
            }
        };

        foreach (var device in testDevices)
        {
            DiscoveredDevices.Add(device);
        }
    }

    /// <summary>USB camera scan (Windows capability method, not constrained by VID/PID)</summary>
    public async Task ScanUsbCamerasAsync(CancellationToken ct = default)
    {
        // The whole scan, including opening each capture index, runs on the thread pool, and
        // UsbDevices is then replaced from that thread.
        await Task.Run(() =>
        {
            using var scanner = new UsbScannerService();
            var cameras = scanner.ScanCamerasOnly();
            var cameraIndices = scanner.DetectVideoCaptureIndices();

            foreach (var cam in cameras)
            {
                // A camera whose capture index gave a readable frame takes the probe's name, such
                // as "VideoCapture Index 0 (640x480)"; the others keep their WMI name.
                if (cameraIndices.TryGetValue(cam.VideoCaptureIndex, out var camName))
                    cam.DeviceName = camName;
            }

            UsbDevices.Clear();
            // Only the listed fields are copied; the scan's Description, connection status and
            // IsCamera flag are not carried over.
            UsbDevices.AddRange(cameras.Select(cam => new UsbDeviceInfoExtended
            {
                DeviceId = cam.DeviceId,
                DeviceName = cam.DeviceName,
                VendorId = cam.VendorId,
                ProductId = cam.ProductId,
                VideoCaptureIndex = cam.VideoCaptureIndex
            }));
        }, ct).ConfigureAwait(false);
    }

    /// <summary>Add managed device (only camera devices are accepted)</summary>
    public async Task AddDeviceAsync(DeviceInfo device, CancellationToken ct = default)
    {
        // Devices of any other type are ignored without error.
        if (device.Type == DeviceType.Camera)
        {
            // Only one camera can be managed. If any camera is already present the call does
            // nothing, even for a different device id.
            bool hasCamera = ManagedDevices.Any(d => d.DeviceType == DeviceType.Camera);
            if (!hasCamera)
            {
                var cameraDevice = new ManagedDevice
                {
                    DeviceId = device.DeviceId,
                    DeviceName = device.DeviceName,
                    DeviceType = device.Type,
                    Status = DeviceStatus.Online,
                    LastSeen = DateTime.Now,
                    Info = device
                };
                ManagedDevices.Add(cameraDevice);
            }
            return;
        }
    }

    /// <summary>Add connected USB camera to management</summary>
    public async Task AddUsbCameraAsync(int cameraIndex, string cameraName, ICameraService cameraService, CancellationToken ct = default)
    {
        // Example: index 1 yields the key cam_1 in both dictionaries, replacing any earlier entry
        // under that key.
        _cameraServices[$"cam_{cameraIndex}"] = cameraService;
        _hardwareDevices[$"cam_{cameraIndex}"] = new CameraHardwareDevice(
            $"cam_{cameraIndex}",
            cameraName,
            $"USB: index {cameraIndex}");

        // The same single-camera rule as in AddDeviceAsync applies, but the service and hardware
        // entry above are stored either way.
        bool hasCamera = ManagedDevices.Any(d => d.DeviceType == DeviceType.Camera);
        if (!hasCamera)
        {
            var cameraDevice = new ManagedDevice
            {
                DeviceId = $"cam_{cameraIndex}",
                DeviceName = cameraName,
                DeviceType = DeviceType.Camera,
                Status = DeviceStatus.Online,
                LastSeen = DateTime.Now,
                Info = new DeviceInfo
                {
                    DeviceId = $"cam_{cameraIndex}",
                    DeviceName = cameraName,
                    Type = DeviceType.Camera,
                    Status = DeviceStatus.Online,
                    ConnectionInfo = $"USB: index {cameraIndex}",
                    VideoCaptureIndex = cameraIndex
                }
            };
            ManagedDevices.Add(cameraDevice);
        }
        else
        {
            // Update camera service for existing device entry
            var existing = ManagedDevices.First(d => d.DeviceType == DeviceType.Camera);
            // The new service is also stored under the managed camera's id. Example: with cam_0
            // managed, adding index 1 stores the service under both cam_1 and cam_0;
            // ManagedDevices still shows only cam_0, so refreshing cam_1 finds no managed entry to
            // update.
            _cameraServices[existing.DeviceId] = cameraService;
        }

        return;
    }

    /// <summary>Remove managed device</summary>
    public async Task RemoveDeviceAsync(string deviceId, CancellationToken ct = default)
    {
        // Removing an unknown id is allowed and still raises the Offline event for it.
        _cameraServices.Remove(deviceId);
        _hardwareDevices.Remove(deviceId);

        var device = ManagedDevices.FirstOrDefault(d => d.DeviceId == deviceId);
        if (device != null)
            ManagedDevices.Remove(device);

        // Raised even when no managed device matched the id.
        OnDeviceStatusChanged?.Invoke(deviceId, DeviceStatus.Offline);

        await Task.CompletedTask.ConfigureAwait(false);
    }

    /// <summary>Refresh device status (test connectivity)</summary>
    public async Task RefreshDeviceStatusAsync(string deviceId, CancellationToken ct = default)
    {
        if (_hardwareDevices.TryGetValue(deviceId, out var hardwareDevice))
        {
            // For a CameraHardwareDevice, Ping only reports its own Status flag. That flag starts
            // Online and changes only through Connect or Disconnect.
            var isAlive = await Task.Run(() => hardwareDevice.Ping(), ct).ConfigureAwait(false);
            var newStatus = isAlive ? DeviceStatus.Online : DeviceStatus.Offline;

            var managed = ManagedDevices.FirstOrDefault(d => d.DeviceId == deviceId);
            // Status and LastSeen change only on a transition, which is then broadcast; a device
            // that stays online keeps its old LastSeen.
            if (managed != null && managed.Status != newStatus)
            {
                managed.Status = newStatus;
                managed.LastSeen = DateTime.Now;
                OnDeviceStatusChanged?.Invoke(deviceId, newStatus);
            }
        }
    }

    /// <summary>Check whether all managed devices of the required type are online.</summary>
    public bool AreAllDevicesOnline(DeviceType requiredType)
    {
        // required is a lazy query that Any and Count each evaluate again. Example: with two
        // cameras, one of them Offline, onlineCount is 1 against 2, so the method returns false.
        var required = ManagedDevices.Where(d => d.DeviceType == requiredType);
        var onlineCount = ManagedDevices.Count(d => d.DeviceType == requiredType && d.Status == DeviceStatus.Online);

        if (required.Any())
        {
            return onlineCount == required.Count();
        }

        // With no device of the type, the required hardware is missing, so the answer is false.
        return false;
    }

    public bool AreAllRequiredDevicesOnline()
    {
        // Something must be managed, and every managed device must be online.
        return ManagedDevices.Any() && ManagedDevices.All(d => d.Status == DeviceStatus.Online);
    }
}

/// <summary>
/// Hardware device entry for a connected USB camera.
/// </summary>
public class CameraHardwareDevice : IHardwareDevice
{
    /// <summary>
    /// Holds the id, name and connection text used for status and ping; it opens no device.
    /// </summary>
    public CameraHardwareDevice(string deviceId, string deviceName, string connectionInfo)
    {
        DeviceId = deviceId;
        DeviceName = deviceName;
        ConnectionInfo = connectionInfo;
    }

    public string DeviceId { get; }
    public string DeviceName { get; }
    public DeviceType Type => DeviceType.Camera;
    public DeviceStatus Status { get; set; } = DeviceStatus.Online;
    public string ConnectionInfo { get; }

    public bool Connect()
    {
        Status = DeviceStatus.Online;
        return true;
    }

    public bool Disconnect()
    {
        Status = DeviceStatus.Offline;
        return true;
    }

    /// <summary>
    /// Never queries hardware; the result follows the last Connect or Disconnect call.
    /// </summary>
    public bool Ping()
    {
        return Status == DeviceStatus.Online;
    }
}
