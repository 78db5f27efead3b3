namespace ChipViewer.Core.Enums;

/// <summary>
/// 设备类型
/// </summary>
public enum DeviceType
{
    /// <summary>
    /// Unknown comes first so that default(DeviceType) and unset fields mean Unknown.
    /// </summary>
    Unknown,
    DcPower,      // JWIPC-100EF-A
    Smu,          // 2461/2460/2450 or 4200A-SCS
    Camera,       // USB摄像头
    Mechanical    // NSC X轴机械平台
}

/// <summary>
/// 设备状态
/// </summary>
public enum DeviceStatus
{
    /// <summary>
    /// Offline is value zero, so a default DeviceStatus reads as Offline.
    /// </summary>
    Offline,      // 离线
    Online,       // 在线
    Error         // 异常
}
