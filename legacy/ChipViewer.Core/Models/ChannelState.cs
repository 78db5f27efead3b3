/*
 * Observable state models for the DC supply channels, the SMU channel and the camera. Each
 * [ObservableProperty] field becomes a generated public property that notifies bindings when it is
 * set. The service interfaces expose these objects, so views bound to them refresh without
 * polling. DcChannelState keeps the requested setpoints apart from the values read back from the
 * instrument, so the two can differ while a channel settles or is off.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ChipViewer.Core.Models;

/// <summary>
/// DC电源通道状态
/// </summary>
public partial class DcChannelState : ObservableObject
{
    [ObservableProperty]
    private string _name = string.Empty;
    
    /// <summary>
    /// This is the setpoint; the value the device reports is held separately in ActualVoltage, and
    /// likewise for current.
    /// </summary>
    [ObservableProperty]
    private double _voltage;
    
    [ObservableProperty]
    private double _current;
    
    [ObservableProperty]
    private bool _isRunning;
    
    [ObservableProperty]
    private bool _isConnected;

    // 实际测量值（从设备读回）
    [ObservableProperty]
    private double _actualVoltage;
    
    [ObservableProperty]
    private double _actualCurrent;

    // 状态文本
    [ObservableProperty]
    private string _status = "未连接";
}

/// <summary>
/// SMU源表通道状态
/// </summary>
public partial class SmuChannelState : ObservableObject
{
    [ObservableProperty]
    private string _name = string.Empty;
    
    [ObservableProperty]
    private double _voltage; // 源：电压(V); 测：已测量电压(V)
    
    [ObservableProperty]
    private double _current; // 源：电流合规(A); 测：已测量电流(A)
    
    /// <summary>
    /// Starts as the 4200-A variant until another mode is chosen; ISmuService.SetModeAsync takes
    /// the mode as a plain string.
    /// </summary>
    [ObservableProperty]
    private string _mode = "4200-A"; // 4200-A, 2450, or 2460/2461
    
    [ObservableProperty]
    private bool _isRunning;
    
    [ObservableProperty]
    private bool _isConnected;
}

/// <summary>
/// 相机状态
/// </summary>
public partial class CameraState : ObservableObject
{
    [ObservableProperty]
    private bool _isConnected;

    [ObservableProperty]
    private bool _isLive;
    
    /// <summary>
    /// Starts at 1, meaning a single frame; ICameraService.SetPatternIntegAsync takes the same
    /// setting as a frame count.
    /// </summary>
    [ObservableProperty]
    private int _patternInteg = 1;
    
    [ObservableProperty]
    private double _exposureValue;
    
    [ObservableProperty]
    private double _emission;
    
    [ObservableProperty]
    private bool _emissionRunning;
    
    [ObservableProperty]
    private int _frameRate;
    
    [ObservableProperty]
    private string _model = string.Empty;
    
    [ObservableProperty]
    private int _width;
    
    [ObservableProperty]
    private int _height;
    
    [ObservableProperty]
    private double _sensorTemperature;
}
