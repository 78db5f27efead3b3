/*
 * Sets up the application when it starts. It initializes the theme and language singletons, builds
 * a dependency-injection container, uses the container to create MainViewModel for the main
 * window, and then starts a five-second heartbeat timer. The container holds a Modbus-backed DC
 * supply, mock SMU, camera and mechanical services, and the view models. Most of these are
 * singletons, so the main window, the heartbeat and every device-manager window share the same
 * instances. `_services` must be built before the window or the timer reads it.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using ChipViewer.Core.Services;
using ChipViewer.Infrastructure.Mock;
using ChipViewer.UI.ViewModels;
using ChipViewer.UI.Locale;

namespace ChipViewer.UI;

public partial class App : Application
{
    /// <summary>
    /// Holds null until OnStartup assigns the built provider, so neither `Services` nor the
    /// heartbeat may be used before startup runs.
    /// </summary>
    private IServiceProvider _services = null!;
    private System.Windows.Threading.DispatcherTimer? _heartbeatTimer;

    public IServiceProvider Services => _services;

    public App()
    {
    }

    private void OnStartup(object sender, StartupEventArgs e)
    {
        // 初始化主题和语言
        ThemeService.Instance.Initialize();
        LanguageService.Instance.Initialize();

        var services = new ServiceCollection();
        RegisterServices(services);

        // Singletons are created on first resolution, not here, so the COM-port probing in the
        // IDcService factory runs only when something first asks for IDcService.
        _services = services.BuildServiceProvider();

        // 创建并显示主窗口
        var mainWindow = new MainWindow(_services.GetRequiredService<MainViewModel>());
        mainWindow.Show();

        // Started after `_services` is assigned, because each tick reads the container.
        StartHeartbeatMonitor();
    }

    /// <summary>
    /// 启动设备心跳检测
    /// </summary>
    private void StartHeartbeatMonitor()
    {
        // A DispatcherTimer raises Tick on the dispatcher thread it was created on, so
        // OnHeartbeatTick runs on the UI thread.
        _heartbeatTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(5)  // 每 5 秒检查一次
        };
        _heartbeatTimer.Tick += OnHeartbeatTick;
        _heartbeatTimer.Start();

        System.Console.WriteLine("[Heartbeat] 心跳检测器启动");
    }

    /// <summary>
    /// 心跳检测回调
    /// </summary>
    private void OnHeartbeatTick(object? sender, EventArgs e)
    {
        // Keeps an exception thrown while reading connection state from escaping the tick handler
        // onto the dispatcher.
        try
        {
            // Returns the singleton already passed to MainWindow rather than building a new one.
            var mainVm = _services.GetService<MainViewModel>();
            if (mainVm == null) return;

            // 检查各设备在线状态
            if (mainVm.Dc.IsConnected)
            {
                System.Console.WriteLine($"[Heartbeat] DC电源: 在线");
            }

            if (mainVm.Smu.IsConnected)
            {
                System.Console.WriteLine($"[Heartbeat] SMU: 在线");
            }

            if (mainVm.Camera.IsConnected)
            {
                System.Console.WriteLine($"[Heartbeat] 相机: 在线");
            }
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[Heartbeat] 检测失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 注册依赖注入服务
    /// </summary>
    private static void RegisterServices(IServiceCollection services)
    {
        // 设备服务
        // DC 电源：使用真实的 ModbusDcService
        services.AddSingleton<IDcService>(sp =>
        {
            // 从系统获取 COM 端口
            var ports = System.IO.Ports.SerialPort.GetPortNames();
            // COM3 stays the choice when none of COM3, COM4 or COM5 is present, even if COM3
            // itself is absent. Otherwise the first match in enumeration order wins: for ports
            // COM1, COM5, COM4 the result is COM5.
            var portName = "COM3"; // 默认测试端口
            foreach (var p in ports)
            {
                if (p == "COM3" || p == "COM4" || p == "COM5")
                {
                    portName = p;
                    break;
                }
            }
            System.Console.WriteLine($"[App] 可用 COM 端口: {string.Join(", ", ports)}");
            System.Console.WriteLine($"[App] DC 电源使用端口: {portName}");
            var dc = new ChipViewer.Infrastructure.Modbus.ModbusDcService();
            // The configured instance is cached as the IDcService singleton, so every consumer
            // shares this port, slave address 1 and 9600 baud.
            dc.Configure(portName, slaveAddress: 1, baudRate: 9600);
            return dc;
        });
        services.AddSingleton<ISmuService, MockSmuService>();

        // 相机服务（Mock 版本 + 适配器）
        services.AddSingleton<MockCameraService>();
        // Resolves to the same MockCameraService instance, and the adapter below wraps that
        // instance too, so both interfaces share one camera state.
        services.AddSingleton<ICameraService>(sp => sp.GetRequiredService<MockCameraService>());
        services.AddSingleton<ChipViewer.UI.Services.ICameraServiceEx>(sp =>
            new ChipViewer.UI.Adapters.MockCameraServiceAdapter(sp.GetRequiredService<MockCameraService>()));

        // CameraViewModel 使用 MockCredCameraService
        services.AddSingleton<CameraViewModel>(sp =>
        {
            // CameraViewModel receives MockCredCameraService, not CredCameraService. Both are
            // registered further down, which works because this factory runs only at resolution
            // time.
            var cred = sp.GetRequiredService<ChipViewer.UI.Services.MockCredCameraService>();
            return new CameraViewModel(cred);
        });

        // Cred 相机服务
        services.AddSingleton<ChipViewer.UI.Services.CredCameraService>();
        services.AddSingleton<ChipViewer.UI.Services.MockCredCameraService>();

        // 机械组件服务
        services.AddSingleton<IMechanicalService, MockMechanicalService>();

        // 设备管理服务
        services.AddSingleton<IDeviceManagerService, ChipViewer.Infrastructure.Services.DeviceManagerService>();

        // 设备持久化服务
        services.AddSingleton<ChipViewer.Infrastructure.Services.DevicePersistenceService>();

        // ViewModels（单例保证页面状态共享）
        services.AddSingleton<DcViewModel>();
        services.AddSingleton<SmuViewModel>();
        // CameraViewModel 已在相机服务区块注册（使用 MockCredCameraService）
        services.AddSingleton<MechanicalViewModel>();
        // Built from the same singleton view models that other consumers resolve, so page state
        // set through MainViewModel is what they see.
        services.AddSingleton<MainViewModel>(sp =>
        {
            var persistence = sp.GetRequiredService<ChipViewer.Infrastructure.Services.DevicePersistenceService>();
            var deviceManager = sp.GetRequiredService<IDeviceManagerService>();
            return new MainViewModel(
                sp.GetRequiredService<DcViewModel>(),
                sp.GetRequiredService<SmuViewModel>(),
                sp.GetRequiredService<CameraViewModel>(),
                sp.GetRequiredService<MechanicalViewModel>(),
                persistence,
                deviceManager);
        });

        // 设备管理 ViewModel（每次创建）
        services.AddTransient<DeviceManagerViewModel>(sp =>
        {
            // The view model itself is transient, so each resolution creates a new one, but every
            // dependency it receives is a shared singleton. Because CredCameraService is
            // registered above, the optional lookup below returns that singleton.
            var camera = sp.GetRequiredService<CameraViewModel>();
            var persistence = sp.GetRequiredService<ChipViewer.Infrastructure.Services.DevicePersistenceService>();
            // Optional lookup. The constructor also accepts null here.
            var cred = sp.GetService<ChipViewer.UI.Services.CredCameraService>();
            return new DeviceManagerViewModel(
                sp.GetRequiredService<IDeviceManagerService>(),
                camera,
                persistence,
                cred,
                sp.GetRequiredService<IDcService>());
        });
    }
}
