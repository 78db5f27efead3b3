/*
 * Tracks a device that has been taken into management: its identity, type, connection details and
 * online status, along with heartbeat bookkeeping such as the last heartbeat time and a count of
 * consecutive timeouts. Serial-port fields hold details for devices reached over a COM port. The
 * computed properties derive display colour and text from Status alone.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ChipViewer.Core.Enums;

namespace ChipViewer.Core.Models;

/// <summary>
/// 已接入的设备（由调度员管理）
/// </summary>
public partial class ManagedDevice : ObservableObject
{
    [ObservableProperty]
    private string _deviceId = string.Empty;
    
    [ObservableProperty]
    private string _deviceName = string.Empty;
    
    [ObservableProperty]
    private DeviceType _deviceType = DeviceType.Unknown;
    
    [ObservableProperty]
    private DeviceStatus _status = DeviceStatus.Offline;
    
    [ObservableProperty]
    private string _connectionInfo = string.Empty;
    
    [ObservableProperty]
    private string _lastHeartbeatTime = string.Empty;
    
    [ObservableProperty]
    private int _consecutiveTimeouts;
    
    [ObservableProperty]
    private bool _isHeartbeatActive;

    // 串口设备专用属性
    [ObservableProperty]
    private string _portName = string.Empty;

    [ObservableProperty]
    private int _baudRate;

    [ObservableProperty]
    private int _address;

    [ObservableProperty]
    private string _model = string.Empty;

    [ObservableProperty]
    private string _softwareVersion = string.Empty;

    /// <summary>
    /// Each of the three statuses maps to its own hex colour; the fallback arm is reached only by a
    /// value outside the defined statuses, such as a cast integer.
    /// </summary>
    public string StatusColor => Status switch
    {
        DeviceStatus.Online => "#4CAF50",
        DeviceStatus.Offline => "#F44336",
        DeviceStatus.Error => "#FF9800",
        _ => "#9E9E9E"
    };
    
    public string StatusText => Status switch
    {
        DeviceStatus.Online => "在线",
        DeviceStatus.Offline => "离线",
        DeviceStatus.Error => "异常",
        _ => "未知"
    };
    
    /// <summary>
    /// Only Online offers the disconnect label "断开"; Offline and Error both offer "连接". The button
    /// colour below follows the same single test.
    /// </summary>
    public string ConnectionButtonText => Status == DeviceStatus.Online ? "断开" : "连接";
    
    public string ConnectionButtonColor => Status == DeviceStatus.Online ? "#E28200" : "#3BE2C8";
}
