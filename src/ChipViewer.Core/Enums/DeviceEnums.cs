namespace ChipViewer.Core.Enums;

/// <summary>
/// Device type enumeration
/// </summary>
public enum DeviceType
{
    Unknown,
    /// <summary>
    /// Order matters only if values are stored as numbers; inserting a member shifts later values.
    /// </summary>
    DcPower,
    Smu,
    Camera,
    Mechanical
}

/// <summary>
/// Device connection status
/// </summary>
public enum DeviceStatus
{
    /// <summary>
    /// Offline is the default value of this enum.
    /// </summary>
    Offline,
    Online,
    Error
}
