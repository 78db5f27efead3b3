using ChipViewer.Core.Enums;
using ChipViewer.Core.Models;
using ChipViewer.Core.Services;

namespace ChipViewer.Infrastructure.Mock;

/// <summary>
/// 设备基类：所有硬件 Mock 的通用逻辑
/// </summary>
public abstract class MockHardwareDevice : IHardwareDevice
{
    public string DeviceId { get; }
    public string DeviceName { get; }
    public DeviceType Type { get; }
    public string ConnectionInfo { get; }
    /// <summary>
    /// New devices start Disconnected, so the first Connect returns true.
    /// </summary>
    public DeviceStatus Status { get; set; } = DeviceStatus.Disconnected;

    /// <summary>
    /// 连接设备
    /// </summary>
    /// <returns>连接成功返回 true，设备已连接返回 false</returns>
    public bool Connect()
    {
        // A second Connect returns false and leaves Status alone. Any status other than Connected,
        // including Unknown, is overwritten with Connected.
        if (Status == DeviceStatus.Connected) return false;
        Status = DeviceStatus.Connected;
        return true;
    }

    /// <summary>
    /// 断开设备
    /// </summary>
    /// <returns>断开成功返回 true，设备已断开返回 false</returns>
    public bool Disconnect()
    {
        // Any status other than Disconnected, such as Unknown, is treated as connected here and
        // reset, so the call returns true.
        if (Status == DeviceStatus.Disconnected) return false;
        Status = DeviceStatus.Disconnected;
        return true;
    }

    /// <summary>
    /// 检测设备是否可达
    /// </summary>
    /// <returns>设备已连接或状态未知返回 true，否则返回 false</returns>
    public bool Ping()
    {
        // The timestamp updates on every ping, even one that returns false, and uses local time.
        LastPingTime = DateTime.Now;
        // Unknown counts as reachable, so a device whose status was set to Unknown pings true
        // without ever having connected.
        return Status is DeviceStatus.Connected or DeviceStatus.Unknown;
    }

    /// <summary>
    /// Set at construction, so until the first Ping this holds the creation time rather than a real
    /// ping time.
    /// </summary>
    public DateTime LastPingTime { get; private set; } = DateTime.Now;
}

/// <summary>
/// DC 电源设备
/// </summary>
public class MockDcDevice : MockHardwareDevice
{
    /// <summary>
    /// Constant descriptive text; none of these classes read it.
    /// </summary>
    public string VendorInfo { get; } = "Keithley 2400 (GPIB::0)";
}

/// <summary>
/// SMU 源测量单元设备
/// </summary>
public class MockSmuDevice : MockHardwareDevice
{
    /// <summary>
    /// Same pattern as the DC device: a fixed string that nothing here reads.
    /// </summary>
    public string VendorInfo { get; } = "Keysight B1500A (GPIB::1)";
}

/// <summary>
/// 相机设备
/// </summary>
public class MockCameraDevice : MockHardwareDevice
{
    /// <summary>
    /// Fixed model text for display only; camera behaviour comes from the base class.
    /// </summary>
    public string ModelInfo { get; } = "Hamamatsu ORCA-Fusion C15440 (USB::0)";
}

/// <summary>
/// 机械台服务（Mock）
/// </summary>
public class MockMechanicalService : IMechanicalService
{
    /// <summary>机械台当前状态</summary>
    public MechanicalState State { get; }

    /// <summary>连接到机械台</summary>
    public Task ConnectAsync(CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>断开机械台连接</summary>
    public Task DisconnectAsync(CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>初始化机械台</summary>
    public Task InitializeAsync(CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>归零（回到机械原点）</summary>
    public Task HomeAsync(CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>移动到绝对位置</summary>
    public Task MoveToAsync(double x, double y, CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>紧急停止</summary>
    public Task EmergencyStopAsync(CancellationToken ct = default) => Task.CompletedTask;
}

/// <summary>
/// SMU 测量服务（Mock）
/// </summary>
public class MockSmuService : ISmuService
{
    /// <summary>SMU 当前状态</summary>
    public SmuChannelState State { get; }

    /// <summary>SMU 当前工作模式（"voltage" 或 "current"）</summary>
    public string Mode { get; } = "voltage";

    /// <summary>SMU 是否正在输出</summary>
    public bool IsRunning { get; internal set; }

    /// <summary>连接到 SMU 设备</summary>
    public Task ConnectAsync(CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>断开 SMU 设备连接</summary>
    public Task DisconnectAsync(CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>设置工作模式（"voltage" 或 "current"）</summary>
    public Task SetModeAsync(string mode, CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>设置电压/电流源和限值</summary>
    public Task SetSourceAsync(double level, double compliance, CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>启动 SMU 输出</summary>
    public Task StartAsync(CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>停止 SMU 输出</summary>
    public Task StopAsync(CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>刷新测量数据</summary>
    public Task RefreshAsync(CancellationToken ct = default) => Task.CompletedTask;
}
