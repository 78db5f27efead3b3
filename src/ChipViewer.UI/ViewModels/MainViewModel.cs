/*
 * Holds the view models for the DC supply, SMU, camera and mechanical stage, and keeps one
 * connection flag for each. The constructor starts a background load of saved device records.
 * Camera records are added to the device manager and the camera view, and DC records are added to
 * the managed device list as offline. After a one-second pause the loader connects the last
 * selected camera and starts live preview, then connects the Modbus DC service for each DC record.
 * ConnectAll and DisconnectAll run each child's command in a fixed order and update the flags.
 */
using System;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ChipViewer.Core.Models;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using ChipViewer.Core.Enums;
using ChipViewer.Core.Services;
using ChipViewer.Infrastructure;
using ChipViewer.Infrastructure.Services;
using Microsoft.Extensions.DependencyInjection;
using OpenCvSharp;

namespace ChipViewer.UI.ViewModels;

/// <summary>
/// 主窗口的 ViewModel，用于管理应用程序的整体状态和主要设备的连接。
/// </summary>
public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// The only use of this service is the Load call at startup; the view model never writes saved
    /// devices back.
    /// </summary>
    private readonly DevicePersistenceService _persistence;

    /// <summary>
    /// 获取或设置软件名称
    /// </summary>
    [ObservableProperty]
    private string _applicationName = "ChipViewer";

    /// <summary>
    /// 获取或设置软件版本
    /// </summary>
    [ObservableProperty]
    private string _version = "0.1.0";

    /// <summary>
    /// DC 电源视图模型
    /// </summary>
    public DcViewModel Dc { get; }

    /// <summary>
    /// SMU 源表视图模型
    /// </summary>
    public SmuViewModel Smu { get; }

    /// <summary>
    /// 工业相机视图模型
    /// </summary>
    public CameraViewModel Camera { get; }

    /// <summary>
    /// 机械平台视图模型
    /// </summary>
    public MechanicalViewModel Mechanical { get; }

    /// <summary>
    /// DC 电源连接状态
    /// </summary>
    [ObservableProperty]
    private bool _isDcConnected = false;

    /// <summary>
    /// SMU 连接状态
    /// </summary>
    [ObservableProperty]
    private bool _isSmuConnected = false;

    /// <summary>
    /// 相机连接状态
    /// </summary>
    [ObservableProperty]
    private bool _isCameraConnected = false;

    /// <summary>
    /// 机械平台连接状态
    /// </summary>
    [ObservableProperty]
    private bool _isMechanicalConnected = false;

    /// <summary>
    /// The device manager is not kept in a field; it is only passed to the startup loader.
    /// </summary>
    public MainViewModel(
        DcViewModel dc,
        SmuViewModel smu,
        CameraViewModel camera,
        MechanicalViewModel mechanical,
        DevicePersistenceService persistence,
        IDeviceManagerService deviceManager)
    {
        Dc = dc;
        Smu = smu;
        Camera = camera;
        Mechanical = mechanical;
        _persistence = persistence;

        System.Console.WriteLine("[MainViewModel] 构造完成，开始加载持久化设备...");

        // The task is discarded, so the constructor returns before loading finishes.
        // LoadPersistedDevices is async void, so this task completes at the method's first await,
        // not when loading ends. The rest of the method runs off the UI thread, which is why every
        // UI-bound change below goes through the dispatcher.
        _ = Task.Run(() => LoadPersistedDevices(deviceManager));
    }

    /// <summary>
    /// 启动时加载持久化的设备配置并自动重连
    /// </summary>
    private async void LoadPersistedDevices(IDeviceManagerService deviceManager)
    {
        // This outer catch logs any failure that is not handled per record, such as one thrown by
        // Load, so no exception escapes this async void method.
        try
        {
            var config = _persistence.Load();
            
            // With no saved devices the method returns here, which also skips the camera and DC
            // auto-connect steps.
            if (config.Devices.Count == 0)
            {
                System.Console.WriteLine($"[MainViewModel] 无持久化设备配置，跳过加载");
                return;
            }

            System.Console.WriteLine($"[MainViewModel] 加载持久化配置: {config.Devices.Count} 个设备");

            // ========== 相机设备 ==========
            var cameraRecords = config.Devices.Where(r =>
                r.DeviceType == DeviceType.Camera && r.VideoCaptureIndex >= 0).ToList();

            // Each camera record has its own try, so one camera that fails to restore is logged
            // and the loop moves on to the next.
            foreach (var record in cameraRecords)
            {
                System.Console.WriteLine($"[MainViewModel] 恢复相机: {record.DeviceName} (Index={record.VideoCaptureIndex})");

                try
                {
                    var usbService = new UsbCameraService();
                    // The same adapter instance goes to the device manager and to the camera view,
                    // so both work through one UsbCameraService per record.
                    var adapter = new ChipViewer.UI.Adapters.UsbCameraServiceAdapter(usbService);
                    await deviceManager.AddUsbCameraAsync(record.VideoCaptureIndex, record.DeviceName, adapter);

                    // The ID is built from the capture index; for example, index 2 gives
                    // "CAM_INDEX_2". The selection step below rebuilds the same string to find
                    // this camera again.
                    string managedDeviceId = $"CAM_INDEX_{record.VideoCaptureIndex}";

                    // Invoke blocks until the UI thread has added the camera, so that camera is in
                    // the view before the next record starts.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Camera.AddCamera(record.DeviceName, managedDeviceId, adapter);
                        System.Console.WriteLine($"[MainViewModel] 相机已同步到首页: {record.DeviceName}");
                    });
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine($"[MainViewModel] 恢复相机失败 {record.DeviceName}: {ex.Message}");
                }
            }

            // ========== DC 电源设备 ==========
            var dcRecords = config.Devices.Where(r =>
                r.DeviceType == DeviceType.DcPower && !string.IsNullOrEmpty(r.PortName)).ToList();

            foreach (var record in dcRecords)
            {
                System.Console.WriteLine($"[MainViewModel] 恢复 DC 电源: {record.DeviceName} (COM:{record.PortName}, 波特率:{record.BaudRate}, 地址:{record.Address})");

                try
                {
                    // The entry keeps the saved DeviceId, which the auto-connect loop uses to find
                    // it again. It starts Offline until a connection succeeds. For example, port
                    // "COM3" gives the ConnectionInfo "COM:COM3".
                    var managedDevice = new ManagedDevice
                    {
                        DeviceId = record.DeviceId,
                        DeviceName = record.DeviceName,
                        DeviceType = DeviceType.DcPower,
                        Status = DeviceStatus.Offline,
                        ConnectionInfo = $"COM:{record.PortName}",
                        PortName = record.PortName,
                        BaudRate = record.BaudRate,
                        Address = record.Address,
                        Model = record.Model,
                        SoftwareVersion = record.SoftwareVersion
                    };

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // The managed device list is changed only on the UI thread.
                        deviceManager.ManagedDevices.Add(managedDevice);
                    });

                    System.Console.WriteLine($"[MainViewModel] DC 电源已添加到设备列表: {record.DeviceName}");
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine($"[MainViewModel] 恢复 DC 电源失败 {record.DeviceName}: {ex.Message}");
                }
            }

            // ========== 自动连接（延迟 1 秒） ==========
            await Task.Delay(1000);

            // 1. 恢复上次选中的相机
            if (!string.IsNullOrEmpty(config.LastSelectedCameraId))
            {
                // The saved ID is matched against the filtered camera records only. If it names a
                // camera whose index was negative, or no camera at all, nothing is selected or
                // connected.
                var selectedRecord = cameraRecords.FirstOrDefault(r => 
                    r.DeviceId == config.LastSelectedCameraId);
                if (selectedRecord != null)
                {
                    string managedDeviceId = $"CAM_INDEX_{selectedRecord.VideoCaptureIndex}";
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Camera.SelectCameraById(managedDeviceId);
                    });

                    System.Console.WriteLine($"[MainViewModel] 恢复上次选中: {selectedRecord.DeviceName}");

                    // 自动连接上次选中的相机
                    try
                    {
                        System.Console.WriteLine($"[MainViewModel] 自动连接相机: {selectedRecord.DeviceName}...");
                        // The steps run in order: connect, a 300 ms pause, then start live
                        // preview. IsConnected is set only after both calls succeed. If either
                        // call throws, the error is logged and the flag is left unchanged.
                        await Camera.ActiveCameraService.ConnectAsync(selectedRecord.VideoCaptureIndex);
                        System.Console.WriteLine($"[MainViewModel] 相机连接成功...");
                        
                        await Task.Delay(300);
                        
                        System.Console.WriteLine($"[MainViewModel] 启动 Live 预览...");
                        await Camera.ActiveCameraService.StartLiveAsync();
                        
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Camera.IsConnected = true;
                        });
                        
                        System.Console.WriteLine($"[MainViewModel] Live 预览已自动启动 ✅");
                    }
                    catch (Exception ex)
                    {
                        System.Console.WriteLine($"[MainViewModel] 自动连接相机失败: {ex.Message}");
                    }
                }
            }

            // 2. 自动连接 DC 电源
            foreach (var record in dcRecords)
            {
                try
                {
                    // If restoring this record failed above, no entry has this ID, and the record
                    // is skipped without a log line.
                    var managedDevice = deviceManager.ManagedDevices.FirstOrDefault(m => 
                        m.DeviceId == record.DeviceId);
                    
                    if (managedDevice != null)
                    {
                        // 配置并连接 DC 电源服务
                        System.Console.WriteLine($"[MainViewModel] 自动连接 DC 电源: {record.DeviceName}...");
                        
                        // 通过 App 获取 DC 服务
                        if (Application.Current is App app && app.Services != null)
                        {
                            // GetRequiredService throws if IDcService is not registered; the
                            // per-record catch logs that. Only a ModbusDcService is configured and
                            // connected. Any other implementation makes this record do nothing.
                            var dcService = app.Services.GetRequiredService<IDcService>();
                            if (dcService is ChipViewer.Infrastructure.Modbus.ModbusDcService modbusDc)
                            {
                                // 先断开（如果已连接）
                                if (modbusDc.IsConnected)
                                    await modbusDc.DisconnectAsync();
                                
                                // The null-forgiving operator relies on the earlier filter, which
                                // keeps only DC records with a non-empty PortName.
                                modbusDc.Configure(record.PortName!, record.Address, record.BaudRate);
                                // If the connection fails, the per-record catch logs it. The entry
                                // then stays Offline and Dc.IsConnected is not set.
                                await modbusDc.ConnectAsync();
                                
                                // 读取当前设定值
                                try
                                {
                                    // The read is in its own try so a failed readback still leaves
                                    // the device marked connected; the set values were read back by
                                    // ConnectAsync.
                                    await modbusDc.ExecuteCommandAsync();
                                    // The first channel is read; an empty channel list would throw
                                    // here and is caught by the inner catch.
                                    var ch = modbusDc.Channels[0];
                                    // Voltage uses two decimals and current four; for example, 5 V
                                    // and 0.1 A print as "V=5.00V, I=0.1000A".
                                    System.Console.WriteLine($"[MainViewModel] 读取设定值: V={ch.Voltage:F2}V, I={ch.Current:F4}A");
                                }
                                catch (Exception ex)
                                {
                                    System.Console.WriteLine($"[MainViewModel] 读取设定值失败: {ex.Message}");
                                }
                                
                                // The DC view and the managed entry are marked connected and
                                // online only after ConnectAsync has succeeded, even if the
                                // readback above failed.
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    Dc.IsConnected = true;
                                    Dc.DeviceName = managedDevice.DeviceName;
                                    managedDevice.Status = DeviceStatus.Online;
                                    managedDevice.IsHeartbeatActive = true;
                                });
                                
                                System.Console.WriteLine($"[MainViewModel] DC 电源自动连接成功 ✅");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine($"[MainViewModel] 自动连接 DC 电源失败 {record.DeviceName}: {ex.Message}");
                }
            }

            System.Console.WriteLine($"[MainViewModel] 持久化设备加载完成");
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[MainViewModel] 加载持久化设备失败: {ex.Message}");
        }
    }

    /// <summary>
    /// In this file only ConnectAll and DisconnectAll set the four IsXxxConnected flags. The
    /// startup loader sets the child view models' own IsConnected instead.
    /// </summary>
    [RelayCommand]
    public async Task ConnectAll()
    {
        // Devices connect one after another in this order. Each flag copies the child's
        // IsConnected even when CanExecute was false, so the flag shows the child's state. An
        // exception from an awaited command stops the later devices from being tried.
        if (Dc.ConnectCommand.CanExecute(null)) await Dc.ConnectCommand.ExecuteAsync(null);
        IsDcConnected = Dc.IsConnected;

        if (Smu.ConnectCommand.CanExecute(null)) await Smu.ConnectCommand.ExecuteAsync(null);
        IsSmuConnected = Smu.IsConnected;

        if (Camera.ConnectCommand.CanExecute(null)) await Camera.ConnectCommand.ExecuteAsync(null);
        IsCameraConnected = Camera.IsConnected;

        if (Mechanical.ConnectCommand.CanExecute(null)) await Mechanical.ConnectCommand.ExecuteAsync(null);
        IsMechanicalConnected = Mechanical.IsConnected;
    }

    [RelayCommand]
    public async Task DisconnectAll()
    {
        if (Dc.DisconnectCommand.CanExecute(null)) await Dc.DisconnectCommand.ExecuteAsync(null);
        // Each flag is cleared whether or not the command could run or succeeded.
        IsDcConnected = false;

        if (Smu.DisconnectCommand.CanExecute(null)) await Smu.DisconnectCommand.ExecuteAsync(null);
        IsSmuConnected = false;

        if (Camera.DisconnectCommand.CanExecute(null)) await Camera.DisconnectCommand.ExecuteAsync(null);
        IsCameraConnected = false;

        if (Mechanical.DisconnectCommand.CanExecute(null)) await Mechanical.DisconnectCommand.ExecuteAsync(null);
        IsMechanicalConnected = false;
    }
}
