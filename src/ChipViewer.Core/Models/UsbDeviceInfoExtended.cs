/*
 * Declares an empty subclass that adds no members to DeviceInfo.
 */
namespace ChipViewer.Core.Models
{
    public class UsbDeviceInfoExtended : DeviceInfo
    {
    }
}
