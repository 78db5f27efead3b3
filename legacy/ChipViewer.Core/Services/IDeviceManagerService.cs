using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ChipViewer.Core.Models;
using ChipViewer.Core.Enums;
using System.Threading;
using System.Threading.Tasks;

namespace ChipViewer.Core.Services;

/// <summary>
/// 设备管理服务接口（调度员核心）
/// 负责：设备发现、设备接入、状态监控、设备保活
/// </summary>
public interface IDeviceManagerService
{
    /// <summary>
    /// 已发现的设备列表
    /// </summary>
    ObservableCollection<DeviceInfo> DiscoveredDevices { get; }
    
    /// <summary>
    /// 已接入的设备列表
    /// </summary>
    ObservableCollection<ManagedDevice> ManagedDevices { get; }

    /// <summary>
    /// USB设备列表（用于视频捕获）
    /// </summary>
    List<UsbDeviceInfoExtended> UsbDevices { get; }
    
    /// <summary>
    /// 设备状态变化事件
    /// </summary>
    event Action<string, DeviceStatus>? OnDeviceStatusChanged;
    
    /// <summary>
    /// 扫描可用设备
    /// </summary>
    Task ScanDevicesAsync(CancellationToken ct = default);
    
    /// <summary>
    /// 扫描USB摄像头设备
    /// </summary>
    Task ScanUsbCamerasAsync(CancellationToken ct = default);
    
    /// <summary>
    /// 接入设备
    /// </summary>
    Task AddDeviceAsync(DeviceInfo device, CancellationToken ct = default);

    /// <summary>
    /// 接入USB摄像头（带ICameraService参数）
    /// </summary>
    Task AddUsbCameraAsync(int cameraIndex, string cameraName, ICameraService cameraService, CancellationToken ct = default);

    /// <summary>
    /// 移除设备
    /// </summary>
    Task RemoveDeviceAsync(string deviceId, CancellationToken ct = default);
    
    /// <summary>
    /// 刷新设备状态
    /// </summary>
    Task RefreshDeviceStatusAsync(string deviceId, CancellationToken ct = default);
    
    /// <summary>
    /// 检查所有设备是否在线
    /// </summary>
    bool AreAllDevicesOnline(DeviceType requiredType);
    
    /// <summary>
    /// 检查是否所有必需设备都在线（DC电源、SMU、相机）
    /// </summary>
    bool AreAllRequiredDevicesOnline();
}
