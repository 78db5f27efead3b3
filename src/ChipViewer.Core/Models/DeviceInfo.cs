using CommunityToolkit.Mvvm.ComponentModel;
using ChipViewer.Core.Enums;
using System;

namespace ChipViewer.Core.Models;

/// <summary>
/// 设备信息模型（使用MVVM Toolkit生成属性）
/// 设备信息实体类
/// </summary>
public partial class DeviceInfo : ObservableObject
{
    /// <summary>
    /// Each [ObservableProperty] field makes a public property, such as DeviceName, that raises
    /// PropertyChanged when it is set.
    /// </summary>
    [ObservableProperty]
    private string _deviceName = string.Empty;
    
    /// <summary>
    /// 设备类型（如Power、Camera等）
    /// </summary>
    [ObservableProperty]
    private DeviceType _deviceType;

    /// <summary>
    /// 设备连接信息描述
    /// </summary>
    [ObservableProperty]
    private string _connectionInfo = string.Empty;
    
    /// <summary>
    /// 设备支持的协议类型（如USB（EP0）、UART）
    /// 通信协议
    /// </summary>
    [ObservableProperty]
    private string _protocol = string.Empty;

    /// <summary>
    /// Vendor text for display; this model places no format or length rule on it and defaults to an
    /// empty string rather than null.
    /// 生产厂商信息
    /// </summary>
    [ObservableProperty]
    private string _vendorInfo = string.Empty;

    /// <summary>
    /// 设备唯一标识
    /// </summary>
    [ObservableProperty]
    private string _deviceId = string.Empty;

    /// <summary>
    /// Plain flag with no logic attached here; bound views are notified whenever it flips, so the
    /// setter raises change events.
    /// 是否已添加到预览列表
    /// </summary>
    [ObservableProperty]
    private bool _isAdded = false;

    #region 配置参数
    /// <summary>
    /// 相机配置参数 - Video Capture Index
    /// The value -1 is kept until a capture index is assigned.
    /// </summary>
    [ObservableProperty]
    private int _videoCaptureIndex = -1;

    /// <summary>
    /// 视频信息字符串
    /// </summary>
    [ObservableProperty]
    private string _videoInfo = string.Empty;

    // 串口参数
    /// <summary>
    /// COM端口号
    /// </summary>
    [ObservableProperty]
    private string _portName = string.Empty;

    /// <summary>
    /// 指示设备是否通过COM口连接
    /// </summary>
    public bool IsComPort => !string.IsNullOrEmpty(PortName);

    /// <summary>
    /// 波特率
    /// A new device starts at 9600 baud until the caller sets a different rate.
    /// </summary>
    [ObservableProperty]
    private int _baudRate = 9600;

    /// <summary>
    /// 设备地址
    /// The device address defaults to 1.
    /// </summary>
    [ObservableProperty]
    private int _address = 1;

    /// <summary>
    /// 软件版本
    /// </summary>
    [ObservableProperty]
    private string _softwareVersion = string.Empty;
    #endregion
}
