using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ChipViewer.Core.Models;

/// <summary>
/// 心跳监测模型（状态管理实体）
/// </summary>
public partial class Heartbeat : ObservableObject
{
    /// <summary>
    /// 最后心跳接收时间
    /// </summary>
    [ObservableProperty]
    private DateTime _lastHeartbeatTime;

    /// <summary>
    /// 连续超时计数
    /// </summary>
    [ObservableProperty]
    private int _consecutiveTimeouts;

    /// <summary>
    /// 心跳监测是否激活
    /// </summary>
    [ObservableProperty]
    private bool _isHeartbeatActive;
}
