using CommunityToolkit.Mvvm.ComponentModel;
using ChipViewer.Core.Enums;

namespace ChipViewer.Core.Models
{
    /// <summary>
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

        [ObservableProperty]
        private DeviceType _deviceType;

        [ObservableProperty]
        private string _connectionInfo = string.Empty;

        // 串口参数
        [ObservableProperty]
        private string _portName = string.Empty;

        /// <summary>
        /// A new device starts at 9600 baud until the caller sets a different rate.
        /// </summary>
        [ObservableProperty]
        private int _baudRate = 9600;

        /// <summary>
        /// 指示设备是否通过COM口连接
        /// </summary>
        public bool IsComPort => !string.IsNullOrEmpty(PortName);

        /// <summary>
        /// The device address defaults to 1.
        /// </summary>
        [ObservableProperty]
        private int _address = 1;

        [ObservableProperty]
        private string _softwareVersion = string.Empty;

        /// <summary>
        /// 通信协议
        /// </summary>
        [ObservableProperty]
        private string _protocol = string.Empty;

        /// <summary>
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
        /// 是否已添加到预览列表
        /// </summary>
        [ObservableProperty]
        private bool _isAdded = false;

        /// <summary>
        /// The value -1 is kept until a capture index is assigned.
        /// </summary>
        [ObservableProperty]
        private int _videoCaptureIndex = -1;

        [ObservableProperty]
        private string _videoInfo = string.Empty;
    }
}
