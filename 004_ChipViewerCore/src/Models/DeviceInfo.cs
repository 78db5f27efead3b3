using CommunityToolkit.Mvvm.ComponentModel;
using System;

namespace ChipViewer.Core.Models;

/// <summary>
/// 设备信息模型（使用MVVM Toolkit生成属性）
/// </summary>
public partial class DeviceInfo : ObservableObject
{
    /// <summary>
    /// 设备唯一标识（自动实现INotifyPropertyChanged）
    /// </summary>
    [ObservableProperty]
    private string _deviceName = "";
    
    /// <summary>
    /// 设备类型（如Power、Camera等）
    /// </summary>
    [ObservableProperty]
    private string _deviceType = ""; // 使用TypeName字符串

    /// <summary>
    /// 设备连接信息描述
    /// </summary>
    [ObservableProperty]
    private string _connectionInfo = "";
    
    /// <summary>
    /// 设备支持的协议类型（如USB（EP0）、UART）
    /// </summary>
    [ObservableProperty]
    private string _protocol = "";

    /// <summary>
    /// Vendor text for display; this model places no format or length rule on it and defaults to an
    /// empty string rather than null.
    /// </summary>
    [ObservableProperty]
    private string _vendorInfo = ""; //厂商信息

    /// <summary>
    /// Station number, defaulting to 1 so a fresh instance never reports station 0; nothing here
    /// rejects zero or negative values.
    /// </summary>
    [ObservableProperty]
    private int _deviceId = 1; //工位号

    /// <summary>
    /// Plain flag with no logic attached here; bound views are notified whenever it flips, so the
    /// setter raises change events.
    /// </summary>
    [ObservableProperty]
    private bool _isAdded;//确认条件判断

    #region 配置参数
    /// <summary>
    /// 相机配置参数 - Video Capture Index
    /// </summary>
    [ObservableProperty]
    private int _videoCaptureIndex;

    /// <summary>
    /// 视频信息字符串
    /// </summary>
    [ObservableProperty]
    private string _videoInfo = "";

    /// <summary>
    /// COM端口号
    /// </summary>
    [ObservableProperty]
    private string _portName = "";

    /// <summary>
    /// 波特率
    /// </summary>
    [ObservableProperty]
    private string _baudRate = "";

    /// <summary>
    /// 设备地址
    /// </summary>
    [ObservableProperty]
    private string _address = "";

    /// <summary>
    /// 软件版本
    /// </summary>
    [ObservableProperty]
    private string _softwareVersion = "";
    #endregion
}
