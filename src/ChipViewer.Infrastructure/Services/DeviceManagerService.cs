/*
 * Keeps track of the hardware found on the USB bus and of the devices the user has connected, and
 * saves that device list to disk. DeviceManagerService fills DiscoveredDevices and UsbDevices from
 * a scan. AddDeviceAsync or AddUsbCameraAsync then connects one entry, stores its IHardwareDevice
 * under its id and hands it to a HeartbeatMonitor, which pings every registered device once per
 * interval on a timer thread. Status changes found by the monitor come back to
 * DeviceManagerService, update the matching ManagedDevice and are raised again as
 * OnDeviceStatusChanged. CameraHardwareDevice adapts an ICameraService to the device interface,
 * and DevicePersistenceService turns ManagedDevices into a JSON DeviceConfig and reads it back.
 */
using ChipViewer.Core.Enums;
using ChipViewer.Core.Models;
using ChipViewer.Core.Services;
using ChipViewer.Infrastructure.Mock;
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ChipViewer.Infrastructure.Services
{
    public class DeviceManagerService : IDeviceManagerService
    {
        /// <summary>
        /// Created and started in the constructor, so pinging begins as soon as the service is
        /// built. It holds the same IHardwareDevice objects as _deviceInstances.
        /// </summary>
        private readonly HeartbeatMonitor _heartbeatMonitor;
        public event Action<string, DeviceStatus>? OnDeviceStatusChanged;

        /// <summary>
        /// Keyed by device id, and RemoveDeviceAsync and RefreshDeviceStatusAsync look devices up
        /// here. The keys match the ids registered with the heartbeat monitor, so one id removes a
        /// device from both.
        /// </summary>
        private readonly Dictionary<string, IHardwareDevice> _deviceInstances = new Dictionary<string, IHardwareDevice>();
        private readonly UsbScannerService _usbScanner = new UsbScannerService();

        public ObservableCollection<DeviceInfo> DiscoveredDevices { get; } = new ObservableCollection<DeviceInfo>();
        public ObservableCollection<ManagedDevice> ManagedDevices { get; } = new ObservableCollection<ManagedDevice>();
        /// <summary>
        /// Rebuilt by each scan. Unlike DiscoveredDevices, after ScanDevicesAsync it also holds
        /// non-camera devices.
        /// </summary>
        public List<UsbDeviceInfoExtended> UsbDevices { get; private set; } = new List<UsbDeviceInfoExtended>();

        public DeviceManagerService()
        {
            // The interval is in milliseconds, so each registered device is pinged about once a
            // second.
            _heartbeatMonitor = new HeartbeatMonitor(1000);
            // Beats run on a timer thread. Their status changes are posted to the context the
            // service was built on (the UI thread in the program, which also changes
            // ManagedDevices); without one, they are handled on the timer thread.
            var context = SynchronizationContext.Current;
            _heartbeatMonitor.OnDeviceStatusChanged += (deviceId, newStatus) =>
            {
                if (context == null) OnHeartbeatStatusChanged(deviceId, newStatus);
                else context.Post(_ => OnHeartbeatStatusChanged(deviceId, newStatus), null);
            };
            _heartbeatMonitor.Start();
        }

        /// <summary>
        /// Runs for monitor beats, through the captured context, and for RefreshDeviceStatusAsync
        /// on its caller's thread. The event is raised even when no ManagedDevice has the id, for
        /// example when a device was removed while a posted change was still queued.
        /// </summary>
        private void OnHeartbeatStatusChanged(string deviceId, DeviceStatus newStatus)
        {
            var device = ManagedDevices.FirstOrDefault(m => m.DeviceId == deviceId);
            if (device != null)
            {
                device.Status = newStatus;
                device.LastHeartbeatTime = DateTime.Now.ToString("HH:mm:ss");
                device.IsHeartbeatActive = newStatus == DeviceStatus.Online;
            }
            OnDeviceStatusChanged?.Invoke(deviceId, newStatus);
        }

        /// <summary>
        /// Nothing is awaited, so the whole scan runs synchronously on the caller's thread and the
        /// returned task is already complete.
        /// </summary>
        public async Task ScanDevicesAsync(CancellationToken ct = default)
        {
            // Both lists are emptied first, so each scan replaces the earlier results instead of
            // adding to them. IsAdded flags set on the old DeviceInfo objects are dropped along
            // with those objects.
            DiscoveredDevices.Clear();
            UsbDevices.Clear();

            Console.WriteLine("[DeviceManager] 开始扫描 USB 设备...");

            var usbDevices = _usbScanner.ScanAllUsbDevices();
            Console.WriteLine($"[DeviceManager] 发现 {usbDevices.Count} 个 USB 设备");

            foreach (var usb in usbDevices)
            {
                var videoIndex = -1;
                var videoInfo = string.Empty;

                if (usb.IsCamera)
                {
                    // The capture index map is read again for every camera inside the loop.
                    var videoIndices = _usbScanner.DetectVideoCaptureIndices();
                    // Each camera takes the capture index the scanner paired it with, so two
                    // cameras with indices {0, 1} become "Index 0" and "Index 1". A camera the
                    // scanner left unpaired, or whose index no longer opens, keeps -1.
                    if (videoIndices.TryGetValue(usb.VideoCaptureIndex, out var info))
                    {
                        videoIndex = usb.VideoCaptureIndex;
                        videoInfo = info;
                    }
                }

                // Every USB device gets an extended record, and a non-camera gets type Unknown
                // with its class name as protocol. VendorInfo joins the ids: vendor "A" and
                // product "B" give "A / B", and an empty product id leaves just "A".
                var extended = new UsbDeviceInfoExtended
                {
                    DeviceName = usb.DeviceName,
                    DeviceType = usb.IsCamera ? DeviceType.Camera : DeviceType.Unknown,
                    ConnectionInfo = usb.DeviceInterface,
                    Protocol = usb.IsCamera ? "OpenCvSharp/DSHOW" : usb.ClassName,
                    VendorInfo = usb.VendorId + (usb.ProductId != string.Empty ? " / " + usb.ProductId : ""),
                    VideoCaptureIndex = videoIndex,
                    VideoInfo = videoInfo,
                    IsAdded = false
                };

                UsbDevices.Add(extended);

                // Only cameras are offered for adding; other USB devices appear in UsbDevices
                // alone.
                if (usb.IsCamera)
                {
                    // An indexed camera gets an id such as CAM_INDEX_1 for index 1, the same id
                    // AddUsbCameraAsync gives it. A camera without an index gets an id built from
                    // the hash of its name, written as eight hex digits.
                    var discovered = new DeviceInfo
                    {
                        DeviceName = usb.DeviceName,
                        DeviceType = DeviceType.Camera,
                        ConnectionInfo = videoIndex >= 0 ? $"Index {videoIndex}" : usb.DeviceInterface,
                        Protocol = "OpenCvSharp/DSHOW",
                        VendorInfo = videoIndex >= 0 ? videoInfo : usb.DeviceName,
                        VideoCaptureIndex = videoIndex,
                        VideoInfo = videoInfo,
                        DeviceId = videoIndex >= 0 ? $"CAM_INDEX_{videoIndex}" : $"USB_CAM_{usb.DeviceName.GetHashCode():X8}"
                    };
                    DiscoveredDevices.Add(discovered);
                }
            }

            // Cameras sort ahead of other types. OrderBy is stable, so scan order is kept within
            // each group. The collection is refilled in place, so anything bound to it stays
            // attached.
            var sorted = DiscoveredDevices.OrderBy(d => d.DeviceType == DeviceType.Camera ? 0 : 1).ToList();
            DiscoveredDevices.Clear();
            foreach (var d in sorted) DiscoveredDevices.Add(d);

            Console.WriteLine($"[DeviceManager] 扫描完成，发现 {DiscoveredDevices.Count} 个可用设备");
        }

        /// <summary>
        /// Camera-only scan. Unlike ScanDevicesAsync, UsbDevices ends up holding only cameras and
        /// the index map is read once. Like it, nothing is awaited.
        /// </summary>
        public async Task ScanUsbCamerasAsync(CancellationToken ct = default)
        {
            // Both lists are cleared, as in ScanDevicesAsync, so running this scan twice does not
            // add each camera a second time.
            DiscoveredDevices.Clear();
            UsbDevices.Clear();

            Console.WriteLine("[DeviceManager] 扫描 USB 摄像头...");

            var cameras = _usbScanner.ScanCamerasOnly();
            var videoIndices = _usbScanner.DetectVideoCaptureIndices();

            foreach (var camera in cameras)
            {
                var videoIndex = -1;
                var videoInfo = string.Empty;

                // As in ScanDevicesAsync, each camera takes the index the scanner paired it with,
                // looked up in the index map read once before the loop.
                if (videoIndices.TryGetValue(camera.VideoCaptureIndex, out var info))
                {
                    videoIndex = camera.VideoCaptureIndex;
                    videoInfo = info;
                }

                var extended = new UsbDeviceInfoExtended
                {
                    DeviceName = camera.DeviceName,
                    DeviceType = DeviceType.Camera,
                    ConnectionInfo = videoIndex >= 0 ? $"Index {videoIndex}" : camera.DeviceInterface,
                    Protocol = "OpenCvSharp/DSHOW",
                    VendorInfo = camera.DeviceName,
                    VideoCaptureIndex = videoIndex,
                    VideoInfo = videoInfo,
                    IsAdded = false
                };

                UsbDevices.Add(extended);

                // Indexed cameras get ids of the form VIDEO_CAP_n here, for example VIDEO_CAP_0,
                // while AddUsbCameraAsync registers CAM_INDEX_n. Entries are matched to managed
                // cameras through ConnectionInfo "Index n", which both use.
                var discovered = new DeviceInfo
                {
                    DeviceName = camera.DeviceName,
                    DeviceType = DeviceType.Camera,
                    ConnectionInfo = videoIndex >= 0 ? $"Index {videoIndex}" : camera.DeviceInterface,
                    Protocol = "OpenCvSharp/DSHOW",
                    VendorInfo = videoIndex >= 0 ? videoInfo : camera.DeviceName,
                    VideoCaptureIndex = videoIndex,
                    VideoInfo = videoInfo,
                    DeviceId = videoIndex >= 0 ? $"VIDEO_CAP_{videoIndex}" : $"USB_CAM_{camera.DeviceName.GetHashCode():X8}"
                };
                DiscoveredDevices.Add(discovered);
            }

            Console.WriteLine($"[DeviceManager] 发现 {cameras.Count} 个 USB 摄像头");
        }

        /// <summary>
        /// Connects a discovered DC power, SMU or non-indexed camera entry through a mock device.
        /// Duplicates are found by ConnectionInfo, and a second entry with the same connection is
        /// only marked IsAdded. A failed Connect is logged and leaves IsAdded false, so the entry
        /// can be tried again. Unknown types and indexed cameras throw.
        /// </summary>
        public async Task AddDeviceAsync(DeviceInfo device, CancellationToken ct = default)
        {
            if (device == null || device.IsAdded) return;
            if (ManagedDevices.Any(m => m.ConnectionInfo == device.ConnectionInfo))
            {
                Console.WriteLine($"[DeviceManager] 设备已添加: {device.DeviceName}");
                device.IsAdded = true;
                return;
            }

            IHardwareDevice hardwareDevice;
            switch (device.DeviceType)
            {
                case DeviceType.DcPower:
                    hardwareDevice = new MockDcDevice($"DC_{device.ConnectionInfo}", device.VendorInfo, device.ConnectionInfo);
                    break;
                case DeviceType.Smu:
                    hardwareDevice = new MockSmuDevice($"SMU_{device.ConnectionInfo}", device.VendorInfo, device.ConnectionInfo);
                    break;
                case DeviceType.Camera:
                    // An indexed camera ("Index n") needs an ICameraService, which only
                    // AddUsbCameraAsync receives.
                    if (device.ConnectionInfo.StartsWith("Index")) throw new InvalidOperationException("USB 摄像头请使用 AddUsbCameraAsync 方法");
                    hardwareDevice = new MockCameraDevice($"CAM_{device.ConnectionInfo}", device.VendorInfo, device.ConnectionInfo);
                    break;
                default:
                    throw new InvalidOperationException($"不支持的设备类型: {device.DeviceType}");
            }

            // Nothing is registered or stored unless Connect succeeds, so a device that fails to
            // connect is kept neither by the monitor nor in ManagedDevices.
            var connected = hardwareDevice.Connect();
            if (connected)
            {
                _heartbeatMonitor.RegisterDevice(hardwareDevice);
                // Stored under the same id the monitor uses as its key, so RemoveDeviceAsync can
                // drop it from both.
                _deviceInstances[hardwareDevice.DeviceId] = hardwareDevice;

                var managedDevice = new ManagedDevice
                {
                    DeviceId = hardwareDevice.DeviceId,
                    DeviceName = hardwareDevice.DeviceName,
                    DeviceType = hardwareDevice.Type,
                    Status = hardwareDevice.Status,
                    ConnectionInfo = hardwareDevice.ConnectionInfo,
                    LastHeartbeatTime = DateTime.Now.ToString("HH:mm:ss"),
                    IsHeartbeatActive = true
                };
                ManagedDevices.Add(managedDevice);
                device.IsAdded = true;
                Console.WriteLine($"[DeviceManager] 设备已添加: {device.DeviceName} ({hardwareDevice.DeviceId})");
            }
            else
            {
                Console.WriteLine($"[DeviceManager] 设备连接失败: {device.DeviceName}");
            }
        }

        /// <summary>
        /// Adds a camera by its capture index. The camera service is connected first. Only if that
        /// succeeds is a CameraHardwareDevice wrapper registered and listed, with its status set to
        /// Online without a ping. Any exception is logged and rethrown to the caller.
        /// </summary>
        public async Task AddUsbCameraAsync(int cameraIndex, string cameraName, ICameraService cameraService, CancellationToken ct = default)
        {
            // Negative indices are rejected. The scans use -1 for a camera that has no capture
            // index.
            if (cameraIndex < 0) throw new ArgumentException("Invalid camera index", nameof(cameraIndex));
            // A camera already managed at this index returns without connecting again and without
            // marking any discovered entry.
            if (ManagedDevices.Any(m => m.ConnectionInfo == $"Index {cameraIndex}"))
            {
                Console.WriteLine($"[DeviceManager] 摄像头已添加: {cameraName}");
                return;
            }

            try
            {
                await cameraService.ConnectAsync(cameraIndex, cameraName, ct);
                var wrapper = new CameraHardwareDevice(cameraService, cameraIndex, cameraName) { Status = DeviceStatus.Online };

                _heartbeatMonitor.RegisterDevice(wrapper);
                // The key CAM_INDEX_n matches the wrapper's own DeviceId, which the monitor used
                // as its key, so RemoveDeviceAsync with that id reaches both.
                _deviceInstances[$"CAM_INDEX_{cameraIndex}"] = wrapper;

                var managedDevice = new ManagedDevice
                {
                    DeviceId = $"CAM_INDEX_{cameraIndex}",
                    DeviceName = cameraName,
                    DeviceType = DeviceType.Camera,
                    Status = DeviceStatus.Online,
                    ConnectionInfo = $"Index {cameraIndex}",
                    LastHeartbeatTime = DateTime.Now.ToString("HH:mm:ss"),
                    IsHeartbeatActive = true
                };
                ManagedDevices.Add(managedDevice);

                // Marks the discovered entry with the same ConnectionInfo, for example "Index 2",
                // as added. A camera added without a scan has no such entry.
                var discovered = DiscoveredDevices.FirstOrDefault(d => d.ConnectionInfo == $"Index {cameraIndex}");
                if (discovered != null) discovered.IsAdded = true;
                Console.WriteLine($"[DeviceManager] USB 摄像头已添加: {cameraName} (Index {cameraIndex})");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DeviceManager] USB 摄像头连接失败: {cameraName} - {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Removes by id in this order: the monitor stops pinging first, then the hardware is
        /// disconnected and dropped, and then the ManagedDevice and the IsAdded flag of the
        /// discovered entry with its ConnectionInfo are cleared. The Disconnect result is not
        /// checked, so the device is dropped either way.
        /// </summary>
        public async Task RemoveDeviceAsync(string deviceId, CancellationToken ct = default)
        {
            _heartbeatMonitor.UnregisterDevice(deviceId);
            if (_deviceInstances.ContainsKey(deviceId))
            {
                _deviceInstances[deviceId].Disconnect();
                _deviceInstances.Remove(deviceId);
            }

            var managed = ManagedDevices.FirstOrDefault(m => m.DeviceId == deviceId);
            if (managed != null) ManagedDevices.Remove(managed);

            var discovered = DiscoveredDevices.FirstOrDefault(d => d.ConnectionInfo == managed?.ConnectionInfo);
            if (discovered != null) discovered.IsAdded = false;

            Console.WriteLine($"[DeviceManager] 设备已移除: {deviceId}");
        }

        /// <summary>
        /// Pings one device on demand, on the caller's thread. Unlike a beat, it sets Online or
        /// Offline outright, so a device in Error becomes Offline when the ping fails. It also
        /// reports the status every time, changed or not. Unknown ids are ignored.
        /// </summary>
        public async Task RefreshDeviceStatusAsync(string deviceId, CancellationToken ct = default)
        {
            if (_deviceInstances.TryGetValue(deviceId, out var device))
            {
                var pingResult = device.Ping();
                device.Status = pingResult ? DeviceStatus.Online : DeviceStatus.Offline;
                OnHeartbeatStatusChanged(deviceId, device.Status);
                Console.WriteLine($"[DeviceManager] 刷新设备 {deviceId}: {(pingResult ? "在线" : "离线")}");
            }
        }

        /// <summary>
        /// Reads the statuses kept on ManagedDevices, not the devices themselves. All on an empty
        /// set is true, so a type with no managed devices counts as online.
        /// </summary>
        public bool AreAllDevicesOnline(DeviceType requiredType)
        {
            var devices = ManagedDevices.Where(m => m.DeviceType == requiredType);
            return devices.All(m => m.Status == DeviceStatus.Online);
        }

        /// <summary>
        /// Short-circuits: once one type has a device that is not Online, the later types are not
        /// checked. With no devices at all, this returns true.
        /// </summary>
        public bool AreAllRequiredDevicesOnline()
        {
            return AreAllDevicesOnline(DeviceType.DcPower) &&
                   AreAllDevicesOnline(DeviceType.Smu) &&
                   AreAllDevicesOnline(DeviceType.Camera);
        }
    }

    /// <summary>
    /// Lets the heartbeat monitor treat a camera service like other hardware. Its DeviceId
    /// CAM_INDEX_n and ConnectionInfo "Index n" come from the index, so they agree with the keys
    /// AddUsbCameraAsync uses.
    /// </summary>
    public class CameraHardwareDevice : IHardwareDevice
    {
        private readonly ICameraService _cameraService;
        private readonly int _cameraIndex;
        private readonly string _cameraName;

        public CameraHardwareDevice(ICameraService cameraService, int cameraIndex, string cameraName)
        {
            _cameraService = cameraService;
            _cameraIndex = cameraIndex;
            _cameraName = cameraName;
        }

        public string DeviceId => $"CAM_INDEX_{_cameraIndex}";
        public string DeviceName => _cameraName;
        public DeviceType Type => DeviceType.Camera;
        public DeviceStatus Status { get; set; }
        public string ConnectionInfo => $"Index {_cameraIndex}";

        /// <summary>
        /// Blocks on the async connect with Wait. Any failure, which Wait wraps in an
        /// AggregateException, is caught and reported as false with status Offline. Otherwise the
        /// status and the result both follow State.IsConnected.
        /// </summary>
        public bool Connect()
        {
            try
            {
                _cameraService.ConnectAsync(_cameraIndex, _cameraName).Wait();
                Status = _cameraService.State.IsConnected ? DeviceStatus.Online : DeviceStatus.Offline;
                return _cameraService.State.IsConnected;
            }
            catch
            {
                Status = DeviceStatus.Offline;
                return false;
            }
        }

        /// <summary>
        /// On failure it returns false and leaves Status as it was.
        /// </summary>
        public bool Disconnect()
        {
            try
            {
                _cameraService.DisconnectAsync().Wait();
                Status = DeviceStatus.Offline;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the service's connection flag only, and the heartbeat turns a false here into
        /// Offline.
        /// </summary>
        public bool Ping() => _cameraService.State.IsConnected;
    }

    /// <summary>
    /// Stores the device list as one JSON file in a ChipViewer folder under the user's application
    /// data folder. The folder is created when the service is built, so Save can write the file
    /// without creating it first.
    /// </summary>
    public class DevicePersistenceService
    {
        private readonly string _configPath;

        public DevicePersistenceService()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var configDir = Path.Combine(appData, "ChipViewer");
            if (!Directory.Exists(configDir)) Directory.CreateDirectory(configDir);
            _configPath = Path.Combine(configDir, "devices.json");
            Console.WriteLine($"[DevicePersistence] 配置文件: {_configPath}");
        }

        /// <summary>
        /// Returns an empty DeviceConfig when the file is missing, deserializes to null, or fails
        /// to read or parse. Read errors are logged, not thrown. Property names match
        /// case-insensitively, so "devices" and "Devices" both fill the list.
        /// </summary>
        public DeviceConfig Load()
        {
            try
            {
                if (File.Exists(_configPath))
                {
                    var json = File.ReadAllText(_configPath);
                    var config = System.Text.Json.JsonSerializer.Deserialize<DeviceConfig>(json, new System.Text.Json.JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true,
                        WriteIndented = true
                    });

                    if (config != null)
                    {
                        Console.WriteLine($"[DevicePersistence] 加载配置: {config.Devices.Count} 个设备, 上次选中: {config.LastSelectedCameraId}");
                        return config;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DevicePersistence] 加载失败: {ex.Message}");
            }
            return new DeviceConfig();
        }

        public void Save(DeviceConfig config)
        {
            try
            {
                // Property names are written as declared, for example DeviceId, which Load also
                // accepts.
                var json = System.Text.Json.JsonSerializer.Serialize(config, new System.Text.Json.JsonSerializerOptions
                {
                    WriteIndented = true
                });
                // WriteAllText replaces the whole file. Errors are logged and passed on to the
                // caller, so a failed save is not taken for a saved one.
                File.WriteAllText(_configPath, json);
                Console.WriteLine($"[DevicePersistence] 已保存配置: {config.Devices.Count} 个设备");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DevicePersistence] 保存失败: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Builds the config in memory only; call Save to write it. The capture index comes from
        /// the id, so CAM_INDEX_3 gives 3, while ids without that prefix, such as VIDEO_CAP_3, keep
        /// -1.
        /// </summary>
        public DeviceConfig BuildFromManagedDevices(IEnumerable<ManagedDevice> managedDevices, string? lastSelectedId)
        {
            var config = new DeviceConfig
            {
                Devices = managedDevices.Select(m =>
                {
                    var idx = -1;
                    if (m.DeviceId.StartsWith("CAM_INDEX_"))
                    {
                        int.TryParse(m.DeviceId.Replace("CAM_INDEX_", ""), out idx);
                    }
                    // A record is flagged WasLastSelected when its id equals lastSelectedId. A
                    // null lastSelectedId is saved as an empty string.
                    return new DeviceRecord
                    {
                        DeviceId = m.DeviceId,
                        DeviceName = m.DeviceName,
                        DeviceType = m.DeviceType,
                        VideoCaptureIndex = idx,
                        WasLastSelected = (m.DeviceId == lastSelectedId),
                        PortName = m.PortName,
                        BaudRate = m.BaudRate,
                        Address = m.Address,
                        Model = m.Model,
                        SoftwareVersion = m.SoftwareVersion
                    };
                }).ToList(),
                LastSelectedCameraId = lastSelectedId ?? ""
            };
            return config;
        }

        /// <summary>
        /// One saved device. The initial values are what a record gets when its JSON leaves a
        /// property out, for example BaudRate 9600 and Address 1.
        /// </summary>
        public class DeviceRecord
        {
            public string DeviceId { get; set; } = "";
            public string DeviceName { get; set; } = "";
            public DeviceType DeviceType { get; set; }
            /// <summary>
            /// -1 marks a record that has no capture index.
            /// </summary>
            public int VideoCaptureIndex { get; set; } = -1;
            public bool WasLastSelected { get; set; }
            public string PortName { get; set; } = "";
            public int BaudRate { get; set; } = 9600;
            public int Address { get; set; } = 1;
            public string Model { get; set; } = "SPPS-K3010";
            public string SoftwareVersion { get; set; } = "V1.00";
        }

        /// <summary>
        /// Devices starts as an empty list, so an empty config is saved as an empty array.
        /// </summary>
        public class DeviceConfig
        {
            public List<DeviceRecord> Devices { get; set; } = new();
            public string LastSelectedCameraId { get; set; } = "";
        }
    }

    /// <summary>
    /// Pings every registered device on a System.Threading.Timer. When a status changes, it raises
    /// OnDeviceStatusChanged on the timer thread while still holding the lock.
    /// </summary>
    public class HeartbeatMonitor : IDisposable
    {
        private readonly Timer _timer;
        public event Action<string, DeviceStatus>? OnDeviceStatusChanged;

        /// <summary>
        /// Keyed by DeviceId, so registering the same id again replaces the earlier device. Guarded
        /// by _lock, which Beat also holds, so Register and Unregister wait while a beat is
        /// running.
        /// </summary>
        private readonly Dictionary<string, IHardwareDevice> _devices = new Dictionary<string, IHardwareDevice>();
        private readonly object _lock = new object();
        private bool _isRunning = false;
        private int _intervalMs = 1000;

        /// <summary>
        /// The timer is created with an infinite due time, so no beat runs until Start.
        /// </summary>
        public HeartbeatMonitor(int intervalMs = 1000)
        {
            _intervalMs = intervalMs;
            _timer = new Timer(Beat, null, System.Threading.Timeout.Infinite, _intervalMs);
        }

        public void Start()
        {
            _isRunning = true;
            // A due time of 0 runs the first beat at once, then one beat per interval.
            _timer.Change(0, _intervalMs);
            Console.WriteLine("[Heartbeat] 心跳监控已启动");
        }

        public void Stop()
        {
            // The flag is cleared before the timer is paused, so a callback that is already queued
            // returns without pinging.
            _isRunning = false;
            _timer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            Console.WriteLine("[Heartbeat] 心跳监控已停止");
        }

        public void RegisterDevice(IHardwareDevice device)
        {
            lock (_lock)
            {
                _devices[device.DeviceId] = device;
                Console.WriteLine($"[Heartbeat] 注册设备: {device.DeviceId}");
            }
        }

        public void UnregisterDevice(string deviceId)
        {
            lock (_lock)
            {
                _devices.Remove(deviceId);
                Console.WriteLine($"[Heartbeat] 注销设备: {deviceId}");
            }
        }

        /// <summary>
        /// Timer callbacks can overlap when a beat runs longer than the interval, and the lock
        /// makes them take turns. Each device's ping sits in its own try, so a Ping that throws
        /// skips only that device and leaves its status unchanged.
        /// </summary>
        private void Beat(object? state)
        {
            if (!_isRunning) return;

            lock (_lock)
            {
                foreach (var kvp in _devices)
                {
                    try
                    {
                        var device = kvp.Value;
                        bool isOnline = device.Ping();

                        if (isOnline)
                        {
                            // A successful ping only raises an event when it brings a device back
                            // from Offline or Error.
                            if (device.Status != DeviceStatus.Online)
                            {
                                device.Status = DeviceStatus.Online;
                                OnDeviceStatusChanged?.Invoke(device.DeviceId, DeviceStatus.Online);
                            }
                        }
                        else
                        {
                            // Once a device is in Error, a failed ping keeps it in Error. Only a
                            // device that is not in Error becomes Offline here. That Offline state
                            // is reported once, on the beat that changes it, not on every beat
                            // while the ping keeps failing.
                            var previousStatus = device.Status;
                            device.Status = device.Status == DeviceStatus.Error ? DeviceStatus.Error : DeviceStatus.Offline;
                            if (device.Status != previousStatus)
                            {
                                OnDeviceStatusChanged?.Invoke(device.DeviceId, DeviceStatus.Offline);
                                Console.WriteLine($"[Heartbeat] ⚠️ 设备离线: {device.DeviceId}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[Heartbeat] 错误: {kvp.Key} - {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// After this, Start or Stop would throw, since Change on a disposed timer raises
        /// ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            _timer?.Dispose();
        }
    }
}
