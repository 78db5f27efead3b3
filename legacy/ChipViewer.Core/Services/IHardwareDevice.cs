/*
 * Minimal synchronous device contract: read-only identity and connection details, a settable
 * Status, and Connect, Disconnect and Ping methods that each report success as a bool.
 */
using ChipViewer.Core.Enums;

namespace ChipViewer.Core.Services;

/// <summary>
/// 硬件设备基础接口
/// </summary>
public interface IHardwareDevice
{
    string DeviceId { get; }
    string DeviceName { get; }
    DeviceType Type { get; }
    DeviceStatus Status { get; set; }
    string ConnectionInfo { get; }
    
    bool Connect();
    bool Disconnect();
    bool Ping();
}
