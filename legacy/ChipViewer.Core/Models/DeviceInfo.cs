/*
 * Describes a device found during scanning: name, type, connection string, protocol and vendor
 * text. It also carries fields used only by USB cameras, such as the capture index, or by serial
 * devices, such as port, baud rate and address. IsComPort is computed from ConnectionInfo and is
 * true when that text starts with "COM", for example "COM3" but not "com3". UsbDeviceInfoExtended
 * is a DeviceInfo whose type is preset to Camera.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ChipViewer.Core.Enums;

namespace ChipViewer.Core.Models;

/// <summary>
/// 发现的设备信息（从硬件层获取）
/// </summary>
public partial class DeviceInfo : ObservableObject
{
    [ObservableProperty]
    private string _deviceName = string.Empty;
    
    [ObservableProperty]
    private DeviceType _deviceType = DeviceType.Unknown;
    
    [ObservableProperty]
    private string _connectionInfo = string.Empty;

    [ObservableProperty]
    private string _protocol = string.Empty;

    [ObservableProperty]
    private string _vendorInfo = string.Empty;

    /// <summary>
    /// 是否为COM口设备
    /// </summary>
    public bool IsComPort => ConnectionInfo.StartsWith("COM");
    
    [ObservableProperty]
    private string _deviceId = string.Empty;
    
    [ObservableProperty]
    private bool _isAdded;
    
    // USB摄像头专用属性
    [ObservableProperty]
    private int _videoCaptureIndex;
    
    [ObservableProperty]
    private string _videoInfo = string.Empty;
    
    // 串口设备专用属性
    [ObservableProperty]
    private string _portName = string.Empty;
    
    [ObservableProperty]
    private int _baudRate;
    
    [ObservableProperty]
    private int _address;
    
    [ObservableProperty]
    private string _softwareVersion = string.Empty;
}

/// <summary>
/// 扩展的USB设备信息（用于视频捕获）
/// </summary>
public class UsbDeviceInfoExtended : DeviceInfo
{
    public UsbDeviceInfoExtended()
    {
        // Every instance therefore starts as a camera, while the base class default stays Unknown.
        DeviceType = DeviceType.Camera;
    }
}
