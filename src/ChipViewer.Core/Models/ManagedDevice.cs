/*
 * Holds the observable state of one device in the managed device list: its identity, connection
 * type, serial parameters, heartbeat counters, and model and version text. The toolkit source
 * generator turns each underscored field into a property that raises change notifications. Status
 * is the only field that also notifies four computed display properties, so bound UI refreshes the
 * status color, status label, button text and button color whenever Status changes. The computed
 * properties store nothing and read Status on every get.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ChipViewer.Core.Enums;

namespace ChipViewer.Core.Models
{
    /// <summary>
    /// 已管理的设备模型
    /// 用于管理已添加到设备列表的设备
    /// </summary>
    public partial class ManagedDevice : ObservableObject
    {
        /// <summary>
        /// 设备唯一标识（COM端口或IP:端口）
        /// </summary>
        [ObservableProperty]
        private string _deviceId = string.Empty;

        /// <summary>
        /// 设备名称
        /// </summary>
        [ObservableProperty]
        private string _deviceName = string.Empty;

        /// <summary>
        /// 设备类型（串口/网络）
        /// </summary>
        [ObservableProperty]
        private DeviceType _deviceType;

        /// <summary>
        /// 设备状态（在线/脱机/异常）
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(StatusColor), nameof(StatusText), nameof(ConnectionButtonText), nameof(ConnectionButtonColor))]
        private DeviceStatus _status = DeviceStatus.Offline;

        /// <summary>
        /// 连接信息（显示用的字符串）
        /// </summary>
        [ObservableProperty]
        private string _connectionInfo = string.Empty;

        /// <summary>
        /// 最后心跳时间
        /// </summary>
        [ObservableProperty]
        private string _lastHeartbeatTime = string.Empty;

        /// <summary>
        /// 连续超时次数
        /// </summary>
        [ObservableProperty]
        private int _consecutiveTimeouts = 0;

        /// <summary>
        /// 是否正在进行心跳检测
        /// </summary>
        [ObservableProperty]
        private bool _isHeartbeatActive = false;

        /// <summary>
        /// 状态对应的颜色（绿色/灰色/红色）
        /// </summary>
        public string StatusColor
        {
            get
            {
                // Maps each status to a hex color string; any value outside the three named states
                // falls back to the same gray as Offline.
                return Status switch
                {
                    DeviceStatus.Online => "#00FF00",  // 绿色
                    DeviceStatus.Offline => "#808080",  // 灰色
                    DeviceStatus.Error => "#FF0000",  // 红色
                    _ => "#808080"
                };
            }
        }

        /// <summary>
        /// 状态文本
        /// </summary>
        public string StatusText
        {
            get
            {
                // The discard arm gives the unknown label for an unlisted enum value, so this
                // getter never throws a switch exception.
                return Status switch
                {
                    DeviceStatus.Online => "在线",
                    DeviceStatus.Offline => "脱机",
                    DeviceStatus.Error => "异常",
                    _ => "未知"
                };
            }
        }

        /// <summary>
        /// 按钮文本（根据状态动态变化）
        /// </summary>
        public string ConnectionButtonText
        {
            get
            {
                // Only Online offers disconnect; Offline and Error both show the connect label, so
                // a device in Error is offered a connect action.
                return Status == DeviceStatus.Online ? "点击断开" : "点击连接";
            }
        }

        /// <summary>
        /// 按钮颜色
        /// </summary>
        public string ConnectionButtonColor
        {
            get
            {
                // Dark red pairs with the disconnect text and green with the connect text; both
                // getters test the same condition, so text and color always agree.
                return Status == DeviceStatus.Online ? "#8B0000" : "#008A00";
            }
        }

        /// <summary>
        /// 串口参数 - 端口名
        /// </summary>
        [ObservableProperty]
        private string _portName = string.Empty;

        /// <summary>
        /// 串口参数 - 波特率
        /// </summary>
        [ObservableProperty]
        private int _baudRate = 9600;

        /// <summary>
        /// 串口参数 - 设备地址
        /// </summary>
        [ObservableProperty]
        private int _address = 1;

        /// <summary>
        /// 设备型号名称（如 SPPS-K3010）
        /// </summary>
        [ObservableProperty]
        private string _model = "SPPS-K3010";

        /// <summary>
        /// 设备软件版本（如 V1.00）
        /// </summary>
        [ObservableProperty]
        private string _softwareVersion = "V1.00";
    }
}
