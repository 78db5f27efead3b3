using CommunityToolkit.Mvvm.ComponentModel;
using ChipViewer.Core.Models;

namespace ChipViewer.Core.Models;

/// <summary>
/// 设备状态模型（状态管理实体）
/// 
/// 设计目的：
/// - 封装设备实时状态的完整数据结构
/// - 实现状态字段的精细化管理和监控
/// - 复用的设备状态模型，用于统一数据结构
/// </summary>
public partial class DeviceBase : ObservableObject
{
    /// <summary>
    /// 设备连接状态（UI绑定字段）
    /// </summary>
    [ObservableProperty]
    private bool _isConnected;

    /// <summary>
    /// 当前心跳状态（关联的状态实体）
    /// </summary>
    [ObservableProperty]
    private Heartbeat _currentHeartbeat = null!;

    /// <summary>
    /// 设备配置信息（组合关系：整体配置集合）
    /// </summary>
    [ObservableProperty]
    private DeviceInfo _configuration = null!;
}
