/*
 * Drives the device-manager panel. It gathers candidate devices from several scans into one
 * discovered list, turns a chosen candidate into a managed device, and connects, disconnects or
 * removes managed devices. A full scan runs the device service, C-RED detection, a fixed virtual
 * C-RED entry, the COM-port scanner and a local-network pass, then rebuilds
 * DiscoveredDevicesUnified from the results. Adding picks a branch from the candidate's protocol
 * and connection string, edits ManagedDevices on the UI dispatcher and saves the managed list
 * through DevicePersistenceService. All DC power rows share the one injected IDcService; when it
 * is a ModbusDcService, each connect reconfigures that single service and closes whatever port it
 * held. Most commands catch and log their exceptions, then raise PropertyChanged for DeviceManager
 * so bindings re-read the service's lists.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ChipViewer.Core.Models;
using ChipViewer.Core.Services;
using ChipViewer.Infrastructure.Services;
using ChipViewer.UI.Services;
using ChipViewer.UI.Adapters;
using ChipViewer.Infrastructure.Modbus;
using DeviceStatus = ChipViewer.Core.Enums.DeviceStatus;
using DeviceType = ChipViewer.Core.Enums.DeviceType;

namespace ChipViewer.UI.ViewModels;

public partial class DeviceManagerViewModel : ObservableObject
{
    /// <summary>
    /// Holds DiscoveredDevices and ManagedDevices, which almost every method reads or appends to;
    /// its status event is subscribed in the constructor.
    /// </summary>
    private readonly IDeviceManagerService _deviceManager;
    /// <summary>
    /// Camera panel that receives each connected camera's service; the constructor replaces a null
    /// argument with a new CameraViewModel, so the field is set from then on.
    /// </summary>
    private readonly CameraViewModel _cameraViewModel;
    /// <summary>
    /// Turns the managed list plus the selected camera id into a saved configuration; used only by
    /// SavePersistedDevices.
    /// </summary>
    private readonly DevicePersistenceService _persistence;
    /// <summary>
    /// Real C-RED camera service; when null, scans skip C-RED detection and AddDevice cannot take
    /// the C-RED branch.
    /// </summary>
    private readonly CredCameraService? _credCamera;
    /// <summary>
    /// Shared DC power service; only a ModbusDcService instance is configured and connected here,
    /// while other implementations are only disconnected by ToggleDeviceConnection.
    /// </summary>
    private readonly IDcService? _dcService;

    /// <summary>
    /// Scanner owned by this view model; ScanComPortsAsync is its only user.
    /// </summary>
    private readonly ComPortScannerService _comScanner = new();

    // COM 和设备扫描现在会更新统一的设备列表
    [ObservableProperty]
    private ObservableCollection<ComPortInfo> _comPorts = new();

    // 端口名字符串列表（用于设备地址下拉框）
    public ObservableCollection<string> ComPortNames { get; } = new();

    /// <summary>
    /// Combined list for the scan view, rebuilt by RefreshUnifiedDeviceList after each full scan
    /// from the service's discovered devices plus COM ports that have no matching Modbus entry.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<DeviceInfo> _discoveredDevicesUnified = new();

    /// <summary>
    /// True for the length of ScanDevices; CanScan returns its negation as the scan command's
    /// CanExecute.
    /// </summary>
    [ObservableProperty]
    private bool _isScanning = false;

    /// <summary>
    /// The C-RED and DC services are optional; each method checks for them before use.
    /// </summary>
    public DeviceManagerViewModel(
        IDeviceManagerService deviceManager,
        CameraViewModel cameraViewModel,
        DevicePersistenceService persistence,
        CredCameraService? credCamera = null,
        IDcService? dcService = null)
    {
        _deviceManager = deviceManager;
        _cameraViewModel = cameraViewModel ?? new CameraViewModel(null);
        _persistence = persistence;
        _credCamera = credCamera;
        _dcService = dcService;

        // Any status change reported by the service only re-raises DeviceManager, so bound views
        // refresh; nothing else changes here.
        _deviceManager.OnDeviceStatusChanged += OnDeviceStatusChanged;

        // 初始化 COM 端口名列表
        RefreshComPortList();
    }

    /// <summary>
    /// Exposed so views bind straight to the service's collections; raising PropertyChanged with
    /// this name is how the methods below ask the UI to re-read them.
    /// </summary>
    public IDeviceManagerService DeviceManager => _deviceManager;

    /// <summary>
    /// Fills ComPortNames with the port names the OS reports, for the address dropdown; it is
    /// called only from the constructor, so the list reflects the ports present at startup.
    /// </summary>
    private void RefreshComPortList()
    {
        var ports = System.IO.Ports.SerialPort.GetPortNames();
        // Cleared first so a repeated call leaves no duplicates.
        ComPortNames.Clear();
        foreach (var p in ports)
        {
            ComPortNames.Add(p);
        }
        Console.WriteLine($"[DeviceManagerViewModel] COM 端口列表更新: {string.Join(", ", ComPortNames)}");
    }

    /// <summary>
    /// The id and new status are not used; the handler only signals that the service's data
    /// changed.
    /// </summary>
    private void OnDeviceStatusChanged(string deviceId, DeviceStatus newStatus)
    {
        OnPropertyChanged(nameof(DeviceManager));
    }

    /// <summary>
    /// Reaching the power-supply panel goes through the application's main window. If there is no
    /// main window, or it is not a MainWindow, the exception is swallowed and null is returned, so
    /// the callers skip their panel-sync steps.
    /// </summary>
    private static DcViewModel? FindDcViewModel()
    {
        try
        {
            var mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
            return mainWindow?.ViewModel?.Dc;
        }
        catch { return null; }
    }

    /// <summary>
    /// Flips a managed device between Online and Offline. Status and heartbeat fields are written
    /// on the ManagedDevice directly, and the power panel found through FindDcViewModel is updated
    /// on every disconnect and on a Modbus DC connect.
    /// </summary>
    [RelayCommand]
    public async Task ToggleDeviceConnection(ManagedDevice? device)
    {
        if (device == null) return;

        try
        {
            // 获取 DcViewModel（通过 Application 资源）
            DcViewModel? dcVm = FindDcViewModel();

            // Only Online counts as connected; Offline and Error both lead to a connection
            // attempt.
            if (device.Status == DeviceStatus.Online)
            {
                // 断开连接
                Console.WriteLine($"[DeviceManagerViewModel] 断开设备: {device.DeviceName}");
                // 如果是 DC 设备，断开 DC 服务
                if (device.DeviceType == DeviceType.DcPower && _dcService != null)
                {
                    // Other device types are only marked Offline; no service is told to close.
                    await _dcService.DisconnectAsync();
                }

                device.Status = DeviceStatus.Offline;
                device.IsHeartbeatActive = false;

                // 同步 DcViewModel 状态
                if (dcVm != null)
                {
                    // This runs for every device being disconnected, not only DC rows, so
                    // disconnecting a camera also shows the power panel as disconnected.
                    dcVm.IsConnected = false;
                    dcVm.DeviceName = "未连接";
                    dcVm.ConnectionError = false;
                }
                Console.WriteLine($"[DeviceManagerViewModel] 设备已断开: {device.DeviceName}");
            }
            else
            {
                // 连接设备
                Console.WriteLine($"[DeviceManagerViewModel] 连接设备: {device.DeviceName} (COM:{device.PortName}, 波特率:{device.BaudRate}, 地址:{device.Address})");
                // Only a DC device backed by ModbusDcService opens a real serial port. Every other
                // device type, or a DC device without that service, just has its status flipped to
                // Connected with no I/O; a camera needs its service in the camera panel for that.
                if (device.DeviceType == DeviceType.DcPower && _dcService is ModbusDcService modbusDc)
                {
                    // 如果当前已连接，先断开
                    if (modbusDc.IsConnected)
                        await modbusDc.DisconnectAsync();

                    // 用 Row 数据中的参数配置 Modbus 服务
                    modbusDc.Configure(
                        device.PortName,
                        device.Address,
                        device.BaudRate);

                    // 实际连接串口
                    try
                    {
                        // Configure has just pointed the shared service at this row's port,
                        // address and baud rate, e.g. COM3, address 1 and 9600 for a row created
                        // by AddDevice, so connecting here replaces any other DC row's connection.
                        await modbusDc.ConnectAsync();

                        // The connected state is re-read because ConnectAsync may complete without
                        // throwing yet leave the port closed; that case becomes Error.
                        if (modbusDc.IsConnected)
                        {
                            device.Status = DeviceStatus.Online;
                            device.IsHeartbeatActive = true;

                            // 同步 DcViewModel 状态
                            if (dcVm != null)
                            {
                                dcVm.IsConnected = true;
                                dcVm.DeviceName = device.DeviceName;
                                dcVm.ConnectionError = false;
                            }
                            Console.WriteLine($"[DeviceManagerViewModel] 设备连接成功: {device.DeviceName}, DcViewModel.IsConnected={dcVm?.IsConnected}");
                        }
                        else
                        {
                            device.Status = DeviceStatus.Error;
                            if (dcVm != null)
                            {
                                dcVm.IsConnected = false;
                                dcVm.ConnectionError = true;
                            }
                            // The first channel's status is logged as the failure reason.
                            Console.WriteLine($"[DeviceManagerViewModel] 设备连接失败: {modbusDc.Channels[0].Status}");
                            // Returning here skips the heartbeat timestamp and the DeviceManager
                            // notification below, unlike the exception path, which falls through
                            // to them.
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Error rather than Offline, so the row shows the failure; a later toggle
                        // still tries to connect because only Online is treated as connected.
                        device.Status = DeviceStatus.Error;
                        if (dcVm != null)
                        {
                            dcVm.IsConnected = false;
                            dcVm.ConnectionError = true;
                        }
                        Console.WriteLine($"[DeviceManagerViewModel] 设备连接失败: {ex.Message}");
                    }
                }
                else
                {
                    // A USB camera added offline or a network camera has no service in the camera
                    // panel, so nothing is connected and it stays as it is.
                    if (device.DeviceType == DeviceType.Camera && !_cameraViewModel.AvailableCameras.Any(c => c.DeviceId == device.DeviceId))
                        return;
                    device.Status = DeviceStatus.Online;
                    device.IsHeartbeatActive = true;
                }
            }

            // Reached after a disconnect, a successful connect, a caught connect exception or a
            // status-only connect; the two early returns skip it.
            device.LastHeartbeatTime = DateTime.Now.ToString("HH:mm:ss");
            OnPropertyChanged(nameof(DeviceManager));
        }
        catch (Exception ex)
        {
            // An exception from DisconnectAsync lands here before Status is changed, so the row
            // stays Online.
            Console.WriteLine($"[DeviceManagerViewModel] 切换连接状态异常: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs the discovery passes in a fixed order and then rebuilds the unified list, which must
    /// come last because it copies DiscoveredDevices and ComPorts as they stand.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanScan))]
    public async Task ScanDevices()
    {
        // Set before the first await and cleared after the try/catch below, so a failing pass
        // cannot leave it stuck true.
        IsScanning = true;
        try
        {
            Console.WriteLine("[DeviceManagerViewModel] 开始全面扫描...");

            // The service's own scan runs first; the passes below only append entries not already
            // present, matched by name, connection string or protocol.
            await _deviceManager.ScanDevicesAsync();

            // 扫描 C-RED 相机
            if (_credCamera != null)
            {
                try
                {
                    // Each detected name becomes one candidate; a name already listed with the
                    // C-RED protocol is skipped, so repeated scans don't duplicate it.
                    var credCameras = _credCamera.DetectCameras();
                    Console.WriteLine($"[DeviceManagerViewModel] C-RED 扫描: 发现 {credCameras.Length} 个设备");
                    foreach (var name in credCameras)
                    {
                        var existing = _deviceManager.DiscoveredDevices.FirstOrDefault(d => d.DeviceName == name && d.Protocol == "FliSdk/C-RED");
                        if (existing == null)
                        {
                            var device = new DeviceInfo
                            {
                                DeviceName = name,
                                DeviceType = DeviceType.Camera,
                                ConnectionInfo = "FliSdk/C-RED",
                                Protocol = "FliSdk/C-RED",
                                VendorInfo = "FirstLightImaging",
                                IsAdded = false
                            };
                            _deviceManager.DiscoveredDevices.Add(device);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A detection failure is logged and the scan goes on with the remaining
                    // passes.
                    Console.WriteLine($"[DeviceManagerViewModel] C-RED 扫描失败: {ex.Message}");
                }
            }

            // 添加虚拟 C-RED 相机
            AddVirtualCredCamera();

            // 同时扫描 COM 端口
            await ScanComPortsAsync();

            // 扫描网络摄像头
            await ScanNetworkCamerasAsync();

            Console.WriteLine($"[DeviceManagerViewModel] 扫描完成，发现 {_deviceManager.DiscoveredDevices.Count} 个设备");

            // 更新统一设备列表
            RefreshUnifiedDeviceList();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DeviceManagerViewModel] 扫描失败: {ex.Message}");
        }

        // These notifications run on success and failure alike, so the panel shows whatever
        // partial results the scan produced.
        IsScanning = false;
        OnPropertyChanged(nameof(DeviceManager));
        OnPropertyChanged(nameof(ComPorts));
        OnPropertyChanged(nameof(DiscoveredDevicesUnified));
    }

    /// <summary>
    /// 刷新统一设备列表
    /// 包含：扫描发现的设备 + COM 端口设备
    /// </summary>
    private void RefreshUnifiedDeviceList()
    {
        // Cleared and refilled rather than merged. Example: if ScanComPortsAsync found COM3 as
        // Modbus and COM4 as not, COM3 is already in DiscoveredDevices and appears once, while
        // COM4 gets a new DcPower entry below.
        DiscoveredDevicesUnified.Clear();

        // 添加扫描发现的设备
        foreach (var device in _deviceManager.DiscoveredDevices)
        {
            DiscoveredDevicesUnified.Add(device);
        }

        // 添加 COM 端口设备（包含所有 COM 端口，并显示设备类型）
        foreach (var port in ComPorts)
        {
            // 检查是否已添加
            var existing = _deviceManager.DiscoveredDevices.FirstOrDefault(d =>
                d.ConnectionInfo == $"COM:{port.PortName}" && d.Protocol == "Modbus-RTU");

            if (existing == null)
            {
                // 添加所有 COM 端口（不只是 Modbus 设备）
                var device = new DeviceInfo
                {
                    DeviceName = port.DeviceName,
                    DeviceType = DeviceType.DcPower,
                    ConnectionInfo = $"COM:{port.PortName}",
                    Protocol = "Modbus-RTU",
                    VendorInfo = port.DetectedType, // 显示检测到的设备类型
                    IsAdded = port.IsModbusDevice,  // Modbus 设备可以直接添加
                    PortName = port.PortName,      // PortName = COM 口名
                    BaudRate = port.BaudRate,      // 波特率
                    Address = port.Address,        // 设备地址
                    SoftwareVersion = port.SoftwareVersion
                };
                // These entries live only in this list and are rebuilt on every scan; IsAdded
                // copies IsModbusDevice, and AddDevice skips any entry whose IsAdded is true.
                DiscoveredDevicesUnified.Add(device);
            }
        }

        Console.WriteLine($"[DeviceManagerViewModel] 统一设备列表: {DiscoveredDevicesUnified.Count} 个设备");
    }

    /// <summary>
    /// Also a command of its own, so a COM-only scan updates ComPorts and DiscoveredDevices without
    /// rebuilding the unified list; it contains no await, so it finishes before returning.
    /// </summary>
    [RelayCommand]
    public async Task ScanComPortsAsync()
    {
        try
        {
            Console.WriteLine("[DeviceManagerViewModel] 开始扫描 COM 端口...");

            var ports = _comScanner.ScanComPorts();
            // Assigning a new collection goes through the generated ComPorts setter, which raises
            // its own change notification.
            ComPorts = new ObservableCollection<ComPortInfo>(ports);

            Console.WriteLine($"[DeviceManagerViewModel] COM 端口扫描完成: {ports.Count} 个端口");

            // 将 Modbus 设备直接添加到发现设备
            foreach (var port in ports.Where(p => p.IsModbusDevice))
            {
                // Only ports the scanner flagged as Modbus enter DiscoveredDevices; the key is the
                // "COM:" string plus Modbus-RTU, e.g. COM5 gives "COM:COM5", the same key
                // RefreshUnifiedDeviceList checks.
                var existing = _deviceManager.DiscoveredDevices.FirstOrDefault(d =>
                    d.ConnectionInfo == $"COM:{port.PortName}" && d.Protocol == "Modbus-RTU");

                if (existing == null)
                {
                    // VideoCaptureIndex -1 keeps AddDevice from classing the entry as a USB
                    // camera, whose test is an index of zero or more.
                    var device = new DeviceInfo
                    {
                        DeviceName = port.DeviceName,
                        DeviceType = DeviceType.DcPower,
                        ConnectionInfo = $"COM:{port.PortName}",
                        Protocol = "Modbus-RTU",
                        VendorInfo = port.VendorId,
                        VideoCaptureIndex = -1,
                        IsAdded = false
                    };
                    _deviceManager.DiscoveredDevices.Add(device);
                    Console.WriteLine($"[DeviceManagerViewModel] 自动发现 Modbus 设备: {device.DeviceName} ({port.PortName})");
                }
            }

            OnPropertyChanged(nameof(ComPorts));
            OnPropertyChanged(nameof(DeviceManager));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DeviceManagerViewModel] COM 端口扫描失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 扫描网络摄像头（按本机局域网网卡生成候选设备）
    /// </summary>
    private async Task ScanNetworkCamerasAsync()
    {
        try
        {
            Console.WriteLine("[DeviceManagerViewModel] 开始扫描网络摄像头...");
            // Nothing is probed on the network: each private IPv4 address of an up Ethernet or
            // Wi-Fi adapter yields one placeholder camera for the user to configure.
            var interfaces = NetworkInterface.GetAllNetworkInterfaces();

            foreach (var iface in interfaces)
            {
                // 只扫描以太网和无线接口
                if (iface.OperationalStatus != OperationalStatus.Up) continue;
                if (iface.NetworkInterfaceType != NetworkInterfaceType.Ethernet &&
                    iface.NetworkInterfaceType != NetworkInterfaceType.Wireless80211)
                    continue;

                var properties = iface.GetIPProperties();
                var unicastAddresses = properties.UnicastAddresses;

                foreach (var address in unicastAddresses)
                {
                    var ip = address.Address;
                    // Only IPv4 passes, which IsLocalNetwork relies on when it reads the first two
                    // address bytes.
                    if (ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                        continue;

                    // 跳过回环
                    if (IPAddress.IsLoopback(ip))
                        continue;

                    // 只扫描局域网
                    if (!IsLocalNetwork(ip))
                        continue;

                    var device = new DeviceInfo
                    {
                        DeviceName = $"IP相机 ({iface.Name})",
                        DeviceType = DeviceType.Camera,
                        ConnectionInfo = $"IP:{ip}/网络:{iface.Name}",
                        Protocol = "HTTP/RTSP",
                        VendorInfo = "待配置",
                        VideoCaptureIndex = -1,
                        IsAdded = false
                    };

                    // 检查是否已添加
                    var existing = _deviceManager.DiscoveredDevices.FirstOrDefault(d => d.ConnectionInfo == device.ConnectionInfo);
                    if (existing == null)
                    {
                        _deviceManager.DiscoveredDevices.Add(device);
                        Console.WriteLine($"[DeviceManagerViewModel] 发现网络摄像头: {device.DeviceName} ({ip})");
                    }
                }
            }

            Console.WriteLine("[DeviceManagerViewModel] 网络摄像头扫描完成");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DeviceManagerViewModel] 网络摄像头扫描失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 判断是否为局域网地址
    /// </summary>
    private bool IsLocalNetwork(IPAddress ip)
    {
        var bytes = ip.GetAddressBytes();
        // 10.0.0.0/8
        if (bytes[0] == 10) return true;
        // 172.16.0.0/12
        if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) return true;
        // 192.168.0.0/16
        if (bytes[0] == 192 && bytes[1] == 168) return true;
        return false;
    }

    /// <summary>
    /// 写死添加虚拟 C-RED 相机（用于软件测试）
    /// </summary>
    private void AddVirtualCredCamera()
    {
        try
        {
            // 检查是否已经有虚拟 C-RED
            var existing = _deviceManager.DiscoveredDevices
                .FirstOrDefault(d => d.DeviceName == "C-RED 2 虚拟红外相机");

            // Keyed on the display name alone, so each scan after the first finds the entry and
            // logs the skip.
            if (existing == null)
            {
                // 写死添加虚拟 C-RED 相机
                var virtualCred = new DeviceInfo
                {
                    DeviceName = "C-RED 2 虚拟红外相机",
                    DeviceType = DeviceType.Camera,
                    ConnectionInfo = "Virtual/C-RED",
                    Protocol = "Virtual/C-RED",
                    VendorInfo = "FirstLightImaging (Virtual)",
                    IsAdded = false
                };
                _deviceManager.DiscoveredDevices.Add(virtualCred);
                Console.WriteLine("[DeviceManagerViewModel] 已添加虚拟 C-RED2 相机");
            }
            else
            {
                Console.WriteLine("[DeviceManagerViewModel] 虚拟 C-RED2 相机已存在，跳过");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DeviceManagerViewModel] 添加虚拟 C-RED2 相机失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Backs the scan command's CanExecute.
    /// </summary>
    private bool CanScan() => !IsScanning;

    /// <summary>
    /// Turns a discovered candidate into a managed device. The flags below pick one branch, tried
    /// in the order virtual C-RED, C-RED, USB camera, Modbus, network camera, then the service's
    /// generic AddDeviceAsync. Whatever happens, the managed list is saved afterwards and
    /// DeviceManager is re-raised.
    /// </summary>
    [RelayCommand]
    public async Task AddDevice(DeviceInfo? device)
    {
        // A null or already-added candidate is ignored, which keeps repeated clicks on one entry
        // from creating duplicate managed rows.
        if (device == null || device.IsAdded)
        {
            Console.WriteLine($"[DeviceManagerViewModel] 跳过: 设备为 null 或已添加 ({device?.DeviceName})");
            return;
        }

        try
        {
            bool isCred = device.Protocol == "FliSdk/C-RED";
            bool isVirtualCred = device.Protocol == "Virtual/C-RED";
            // USB needs a capture index of zero or more; the scan passes here set -1 for Modbus
            // and network candidates, and both C-RED protocols are excluded explicitly.
            bool isUsbCamera = device.VideoCaptureIndex >= 0 && !isCred && !isVirtualCred;
            // Any "COM:" connection string or DcPower type counts as Modbus, so a DC candidate
            // with an unknown protocol still lands in the Modbus branch.
            bool isModbus = device.Protocol == "Modbus-RTU" ||
                            device.ConnectionInfo.StartsWith("COM:") ||
                            (device.DeviceType == DeviceType.DcPower && !isCred && !isVirtualCred && !isUsbCamera);
            // An "IP:" connection string counts as a network camera only when the entry is not
            // already Modbus.
            bool isNetworkCamera = device.Protocol == "HTTP/RTSP" || (device.ConnectionInfo.StartsWith("IP:") && !isModbus);

            Console.WriteLine($"[DeviceManagerViewModel] 添加设备: {device.DeviceName} (CRED={isCred}, VirtualCRED={isVirtualCred}, USB={isUsbCamera}, Modbus={isModbus}, Network={isNetworkCamera})");

            if (isVirtualCred)
            {
                // 虚拟 C-RED 相机 - 使用 MockCredCameraService 模拟
                Console.WriteLine($"[DeviceManagerViewModel] 添加虚拟 C-RED 相机: {device.DeviceName}");

                // Each virtual add creates its own mock service, connected at index 0.
                var mockCredService = new MockCredCameraService();
                await mockCredService.ConnectAsync(0);

                // The id is fixed, so the virtual camera always maps to the same managed id.
                string managedDeviceId = "CRED_VIRTUAL_001";
                // ManagedDevices is bound to the UI, so it and IsAdded are changed on the
                // dispatcher thread whichever thread the await resumed on.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    var managed = new ManagedDevice
                    {
                        DeviceId = managedDeviceId,
                        DeviceName = device.DeviceName,
                        DeviceType = DeviceType.Camera,
                        Status = DeviceStatus.Online,
                        ConnectionInfo = device.ConnectionInfo,
                        LastHeartbeatTime = DateTime.Now.ToString("HH:mm:ss"),
                        IsHeartbeatActive = true
                    };
                    _deviceManager.ManagedDevices.Add(managed);
                    device.IsAdded = true;
                });

                if (_cameraViewModel != null)
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        // The camera panel gets the same id as the managed row; RemoveDevice later
                        // passes that id to RemoveCamera.
                        _cameraViewModel.AddCamera(device.DeviceName, managedDeviceId, mockCredService);
                    });
                }

                Console.WriteLine($"[DeviceManagerViewModel] 虚拟 C-RED 相机已添加: {device.DeviceName}");
            }
            else if (isCred && _credCamera != null)
            {
                // C-RED 相机 - 使用专门的 CredCameraService（不经过 DeviceManagerService）
                Console.WriteLine($"[DeviceManagerViewModel] 添加 C-RED 相机: {device.DeviceName}");

                // Connects the shared C-RED service at index 0 by name; if this throws, no row is
                // added and the outer catch logs it.
                await _credCamera.ConnectAsync(0, device.DeviceName);

                string managedDeviceId = "CRED_" + device.DeviceName;
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // 添加到 ManagedDevices
                    var managed = new ManagedDevice
                    {
                        DeviceId = managedDeviceId,
                        DeviceName = device.DeviceName,
                        DeviceType = DeviceType.Camera,
                        Status = DeviceStatus.Online,
                        ConnectionInfo = device.ConnectionInfo,
                        LastHeartbeatTime = DateTime.Now.ToString("HH:mm:ss"),
                        IsHeartbeatActive = true
                    };
                    _deviceManager.ManagedDevices.Add(managed);
                    device.IsAdded = true;
                });

                if (_cameraViewModel != null)
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        // The shared _credCamera instance is handed to the panel, so every real
                        // C-RED camera added here uses the same service object.
                        _cameraViewModel.AddCamera(device.DeviceName, managedDeviceId, _credCamera);
                    });
                }

                Console.WriteLine($"[DeviceManagerViewModel] C-RED 相机已添加: {device.DeviceName}");
            }
            else if (isUsbCamera)
            {
                // 摄像头 - 使用 UsbCameraService
                Console.WriteLine($"[DeviceManagerViewModel] 添加 USB 相机: {device.DeviceName} (Index={device.VideoCaptureIndex})");
                // A fresh service and adapter per USB camera; the adapter is what both the device
                // service and the camera panel receive.
                var usbService = new UsbCameraService();
                var adapter = new UsbCameraServiceAdapter(usbService);

                // 先尝试连接
                bool connected = false;
                try
                {
                    // Failure is caught here rather than by the outer catch, so a camera that
                    // cannot open still ends up in the managed list as Offline.
                    await usbService.ConnectAsync(device.VideoCaptureIndex, device.DeviceName);
                    connected = true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[DeviceManagerViewModel] USB 相机连接失败: {ex.Message}");
                }

                if (connected)
                {
                    // 连接成功，添加到设备管理
                    await _deviceManager.AddUsbCameraAsync(device.VideoCaptureIndex, device.DeviceName, adapter);

                    if (_cameraViewModel != null)
                    {
                        // Example: capture index 2 gives "CAM_INDEX_2", the same id form the
                        // offline branch below uses.
                        string managedDeviceId = $"CAM_INDEX_{device.VideoCaptureIndex}";
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            _cameraViewModel.AddCamera(device.DeviceName, managedDeviceId, adapter);
                        });
                    }

                    device.IsAdded = true;
                    Console.WriteLine($"[DeviceManagerViewModel] USB 相机已添加: {device.DeviceName}");
                }
                else
                {
                    // 连接失败，摄像头标记为离线，不丢弃相机
                    string managedDeviceId = $"CAM_INDEX_{device.VideoCaptureIndex}";
                    // The offline row gets no camera-panel entry, only the managed row.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        // 即使连接失败也添加到设备列表，只是状态为离线
                        var offlineManaged = new ManagedDevice
                        {
                            DeviceId = managedDeviceId,
                            DeviceName = device.DeviceName,
                            DeviceType = DeviceType.Camera,
                            Status = DeviceStatus.Offline,
                            ConnectionInfo = device.ConnectionInfo,
                            LastHeartbeatTime = DateTime.Now.ToString("HH:mm:ss"),
                            IsHeartbeatActive = false
                        };
                        _deviceManager.ManagedDevices.Add(offlineManaged);
                        device.IsAdded = true;
                    });
                    Console.WriteLine($"[DeviceManagerViewModel] USB 相机已添加 (离线): {device.DeviceName}");
                }
            }
            else if (isModbus)
            {
                Console.WriteLine($"[DeviceManagerViewModel] 添加 Modbus 设备: {device.DeviceName} ({device.ConnectionInfo})");
                // Example: "COM:COM3" becomes "COM3"; a bare "COM:3" becomes "3" and then "COM3"
                // on the next line.
                string comPort = device.ConnectionInfo.Replace("COM:", "");
                if (!comPort.StartsWith("COM")) comPort = "COM" + comPort;

                // 使用 _dcService（通过构造传入的 IDcService）
                if (_dcService is ModbusDcService modbusDc)
                {
                    Console.WriteLine($"[DeviceManagerViewModel] AddDevice comPort原始值: \"{comPort}\" (长度={comPort.Length})");
                    // 清理 comPort 格式：只保留 "COMx" 部分，去掉无关字符
                    string cleanPort = comPort.Trim();
                    if (cleanPort.StartsWith("COM:", StringComparison.OrdinalIgnoreCase))
                        cleanPort = cleanPort.Substring(4);
                    // Keeps the first COM-plus-digits match, so "COM12 (USB Serial)" becomes
                    // "COM12"; a string with no such match is left trimmed.
                    var comMatch = System.Text.RegularExpressions.Regex.Match(cleanPort, @"(COM\d+)");
                    if (comMatch.Success)
                        cleanPort = comMatch.Groups[1].Value;
                    Console.WriteLine($"[DeviceManagerViewModel] 清理后端口名: \"{cleanPort}\"");

                    // 如果当前已连接，先断开
                    if (modbusDc.IsConnected)
                        await modbusDc.DisconnectAsync();

                    // The service is only configured, with fixed address 1 and 9600 baud; no port
                    // is opened until the row is toggled.
                    modbusDc.Configure(cleanPort, 1, 9600);
                    Console.WriteLine($"[DeviceManagerViewModel] 已配置 DC 服务使用端口: {cleanPort} (等待用户点击连接)");
                }

                // 清理 comPort 格式：只保留 "COMx" 部分，去掉 "COM:" 前缀和无关字符
                string finalPort = comPort.Trim();
                // The same cleanup as above, repeated outside the Modbus-service check so the row
                // gets a cleaned PortName even when no Modbus service exists.
                if (finalPort.StartsWith("COM:", StringComparison.OrdinalIgnoreCase))
                    finalPort = finalPort.Substring(4);
                var finalComMatch = System.Text.RegularExpressions.Regex.Match(finalPort, @"(COM\d+)");
                if (finalComMatch.Success)
                    finalPort = finalComMatch.Groups[1].Value;

                // 创建 ManagedDevice，使用清理后的端口信息
                string managedDeviceId = "DC_" + comPort;
                // The id is built from comPort, not the cleaned port: "COM3" gives "DC_COM3", the
                // same id AddComPortDevice builds and checks for COM3.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // The row stores the same fixed settings given to Configure, and
                    // ToggleDeviceConnection later configures the service from these fields when
                    // connecting.
                    var managed = new ManagedDevice
                    {
                        DeviceId = managedDeviceId,
                        DeviceName = device.DeviceName,
                        DeviceType = DeviceType.DcPower,
                        Status = DeviceStatus.Offline,
                        ConnectionInfo = device.ConnectionInfo,
                        LastHeartbeatTime = DateTime.Now.ToString("HH:mm:ss"),
                        IsHeartbeatActive = false,
                        PortName = finalPort,          // PortName = COM 口名
                        BaudRate = 9600,              // 波特率
                        Address = 1,                  // 设备地址
                        Model = device.DeviceName,
                        SoftwareVersion = "V1.00"
                    };
                    _deviceManager.ManagedDevices.Add(managed);
                    device.IsAdded = true;
                    Console.WriteLine($"[DeviceManagerViewModel] ManagedDevice 设置 - PortName:{managed.PortName}, BaudRate:{managed.BaudRate}");
                });
                Console.WriteLine($"[DeviceManagerViewModel] Modbus 设备已添加到列表: {device.DeviceName} (ID={managedDeviceId})");
            }
            else if (isNetworkCamera)
            {
                Console.WriteLine($"[DeviceManagerViewModel] 添加网络相机: {device.DeviceName} ({device.ConnectionInfo})");
                // 网络相机：创建设备对象并添加到列表（不自动连接）
                // 实际连接由用户点击"连接"按钮触发
                string managedDeviceId = "IPCAM_" + device.DeviceName;
                // Network cameras get an Offline row; toggling one only marks it Online if the
                // camera panel lists its id, and this method adds no camera-panel entry for it.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    var managed = new ManagedDevice
                    {
                        DeviceId = managedDeviceId,
                        DeviceName = device.DeviceName,
                        DeviceType = DeviceType.Camera,
                        Status = DeviceStatus.Offline,
                        ConnectionInfo = device.ConnectionInfo,
                        LastHeartbeatTime = DateTime.Now.ToString("HH:mm:ss"),
                        IsHeartbeatActive = false
                    };
                    _deviceManager.ManagedDevices.Add(managed);
                    device.IsAdded = true;
                });
                Console.WriteLine($"[DeviceManagerViewModel] 网络相机已添加: {device.DeviceName}");
            }
            else
            {
                Console.WriteLine($"[DeviceManagerViewModel] 添加其他设备: {device.DeviceName}");
                // Example: a real C-RED candidate while _credCamera is null fails the C-RED branch
                // and, as a Camera with a non-COM connection string, is neither Modbus nor
                // network, so it ends up here.
                await _deviceManager.AddDeviceAsync(device);
            }
        }
        catch (Exception ex)
        {
            // An exception from any branch ends here; the save and notification below still run.
            Console.WriteLine($"[DeviceManagerViewModel] 添加设备异常: {ex.Message}");
        }

        // 保存设备配置
        SavePersistedDevices();

        // 通知 UI 更新设备列表
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            // Dispatched because the continuation after an await may not be on the UI thread.
            OnPropertyChanged(nameof(DeviceManager));
        });
    }

    /// <summary>
    /// Camera rows are removed from the camera panel before the device service, using the id they
    /// were added under; the configuration is saved even if removal threw.
    /// </summary>
    [RelayCommand]
    public async Task RemoveDevice(ManagedDevice? device)
    {
        if (device == null) return;

        try
        {
            if (_cameraViewModel != null && device.DeviceType == DeviceType.Camera)
                _cameraViewModel.RemoveCamera(device.DeviceId);
            await _deviceManager.RemoveDeviceAsync(device.DeviceId);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DeviceManagerViewModel] 移除设备异常: {ex.Message}");
        }

        // 保存设备配置
        SavePersistedDevices();
        OnPropertyChanged(nameof(DeviceManager));
    }

    /// <summary>
    /// 保存当前设备配置
    /// </summary>
    private void SavePersistedDevices()
    {
        try
        {
            // The selected camera's id is stored along with the managed list; it is null when no
            // camera is selected.
            var selectedCameraId = _cameraViewModel?.SelectedCamera?.DeviceId;
            var config = _persistence.BuildFromManagedDevices(_deviceManager.ManagedDevices, selectedCameraId);
            // A failed save is only logged, so callers carry on with the changes held in memory
            // only.
            _persistence.Save(config);
            Console.WriteLine($"[DeviceManagerViewModel] 已保存设备配置: {_deviceManager.ManagedDevices.Count} 个设备");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DeviceManagerViewModel] 保存设备配置失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Asks the service to re-check one device by id; failures are logged and the panel is
    /// refreshed either way.
    /// </summary>
    [RelayCommand]
    public async Task RefreshDevice(ManagedDevice? device)
    {
        if (device == null) return;

        try
        {
            await _deviceManager.RefreshDeviceStatusAsync(device.DeviceId);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DeviceManagerViewModel] 刷新设备异常: {ex.Message}");
        }

        OnPropertyChanged(nameof(DeviceManager));
    }

    /// <summary>
    /// Toggles each non-Online device in turn, one await at a time, over a copy of the list. Every
    /// Modbus DC connect reconfigures the single shared service, so with two DC rows the later one
    /// ends up holding the service.
    /// </summary>
    [RelayCommand]
    public async Task ConnectAllDevices()
    {
        Console.WriteLine($"[DeviceManagerViewModel] 连接全部设备: {_deviceManager.ManagedDevices.Count} 个设备");

        foreach (var device in _deviceManager.ManagedDevices.ToList())
        {
            // Error rows are not Online, so they are retried too.
            if (device.Status != DeviceStatus.Online)
            {
                Console.WriteLine($"[DeviceManagerViewModel] 连接设备: {device.DeviceName}");
                // For devices without a Modbus backend, toggling only marks them Connected (cameras
                // only when the camera panel holds their service), without touching hardware.
                await ToggleDeviceConnection(device);
            }
        }

        OnPropertyChanged(nameof(DeviceManager));
    }

    /// <summary>
    /// Only Online rows are toggled; each DC row calls DisconnectAsync on the shared service, and
    /// each toggle also resets the power panel.
    /// </summary>
    [RelayCommand]
    public async Task DisconnectAllDevices()
    {
        Console.WriteLine($"[DeviceManagerViewModel] 断开全部设备: {_deviceManager.ManagedDevices.Count} 个设备");

        foreach (var device in _deviceManager.ManagedDevices.ToList())
        {
            if (device.Status == DeviceStatus.Online)
            {
                Console.WriteLine($"[DeviceManagerViewModel] 断开设备: {device.DeviceName}");
                await ToggleDeviceConnection(device);
            }
        }

        OnPropertyChanged(nameof(DeviceManager));
    }

    /// <summary>
    /// Which devices count as required is decided by the device service.
    /// </summary>
    public bool AreAllDevicesReady()
    {
        return _deviceManager.AreAllRequiredDevicesOnline();
    }

    /// <summary>
    /// Adds a scanned COM port directly as a DC row and, unlike AddDevice's Modbus branch, connects
    /// at once with the port's own address and baud rate. Status and heartbeat follow the connect
    /// result; without a Modbus service the row is added Offline. The id "DC_" plus the port name
    /// is both the duplicate check and the managed id.
    /// </summary>
    [RelayCommand]
    public async Task AddComPortDevice(ComPortInfo? port)
    {
        // A port already in the managed list is not added a second time.
        if (port == null || _deviceManager.ManagedDevices.Any(d => d.DeviceId == "DC_" + port.PortName)) return;

        Console.WriteLine($"[DeviceManagerViewModel] 添加 COM 端口设备: {port.PortName}");

        try
        {
            // 尝试连接 COM 端口
            bool connected = false;
            // 使用 _dcService（通过构造传入的 IDcService）
            if (_dcService is ModbusDcService modbusDc)
            {
                // 如果当前已连接，先断开
                if (modbusDc.IsConnected)
                    await modbusDc.DisconnectAsync();

                // Connects with the port's BaudRate and Address, the values the managed row records.
                modbusDc.Configure(port.PortName, port.Address, port.BaudRate);
                Console.WriteLine($"[DeviceManagerViewModel] 已配置 DC 服务使用端口: {port.PortName}");
                try
                {
                    // Any previous connection was closed above, so the shared service now serves
                    // only this port.
                    await modbusDc.ConnectAsync();
                    // ConnectAsync can return without throwing and still leave the service
                    // unconnected, so IsConnected is checked, as ToggleDeviceConnection does.
                    connected = modbusDc.IsConnected;
                    Console.WriteLine($"[DeviceManagerViewModel] COM 端口连接{(connected ? "成功" : "失败")}: {port.PortName}");

                    // 同步 DcViewModel 状态, as ToggleDeviceConnection does
                    if (connected && FindDcViewModel() is DcViewModel dcVm)
                    {
                        dcVm.IsConnected = true;
                        dcVm.DeviceName = port.DeviceName;
                        dcVm.ConnectionError = false;
                    }
                }
                catch (Exception ex)
                {
                    // A thrown connect is logged and connected stays false, so the row is still
                    // added, as Offline.
                    Console.WriteLine($"[DeviceManagerViewModel] COM 端口连接失败: {ex.Message}");
                }
            }
            else
            {
                Console.WriteLine($"[DeviceManagerViewModel] 警告: IDcService 不可用，无法共享 DC 服务");
            }

            // 验证并设置端口名（从 ComPortInfo 传递）
            string managedDeviceId = "DC_" + port.PortName;
            Console.WriteLine($"[DeviceManagerViewModel] 添加 COM 设备 - PortName:{port.PortName}, BaudRate:{port.BaudRate}, Address:{port.Address}");
            Console.WriteLine($"[DeviceManagerViewModel] ComPortNames 列表: {string.Join(", ", ComPortNames)}");

            // The managed collection is bound to the UI, so the row is added on the dispatcher
            // thread.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                var managed = new ManagedDevice
                {
                    DeviceId = managedDeviceId,
                    DeviceName = port.DeviceName,
                    DeviceType = DeviceType.DcPower,
                    Status = connected ? DeviceStatus.Online : DeviceStatus.Offline,
                    ConnectionInfo = $"COM:{port.PortName}",
                    LastHeartbeatTime = DateTime.Now.ToString("HH:mm:ss"),
                    IsHeartbeatActive = connected,
                    PortName = port.PortName,       // PortName = COM 口名
                    BaudRate = port.BaudRate,      // 波特率
                    Address = port.Address,        // 设备地址
                    Model = port.DeviceName,
                    SoftwareVersion = port.SoftwareVersion
                };
                _deviceManager.ManagedDevices.Add(managed);
                Console.WriteLine($"[DeviceManagerViewModel] ManagedDevice 设置 - PortName:{managed.PortName}, BaudRate:{managed.BaudRate}");
                Console.WriteLine($"[DeviceManagerViewModel] COM 端口设备已添加: {port.DeviceName}");
            });

            // Reached only after the row was added; an exception earlier in the try skips the
            // save.
            SavePersistedDevices();
            OnPropertyChanged(nameof(DeviceManager));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DeviceManagerViewModel] 添加 COM 端口设备异常: {ex.Message}");
        }
    }
}
