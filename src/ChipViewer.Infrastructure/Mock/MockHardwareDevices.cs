/*
 * Simulated hardware devices: an abstract base implements the IHardwareDevice connect, disconnect
 * and ping behaviour, and three subclasses only pick the device type, build a display name and
 * keep one extra descriptive string. Connect sets a private flag, sets Status to Online and stamps
 * the ping time. Disconnect clears the flag and sets Offline. Ping fails while disconnected and
 * otherwise answers at random, moving LastPingTime forward only on success.
 */
using System;
using ChipViewer.Core.Enums;
using ChipViewer.Core.Services;

namespace ChipViewer.Infrastructure.Mock
{
    /// <summary>
    /// Base class for simulated devices. Connect always succeeds after a 100 ms blocking sleep.
    /// </summary>
    public abstract class MockHardwareDevice : IHardwareDevice
    {
        public string DeviceId { get; }
        public string DeviceName { get; }
        public DeviceType Type { get; }
        public string ConnectionInfo { get; }
        /// <summary>
        /// The setter is public, so other code may change Status; inside this class only Connect,
        /// Disconnect and a disconnected Ping write it.
        /// </summary>
        public DeviceStatus Status { get; set; }

        private bool _isConnected = false;
        /// <summary>
        /// MinValue stays until the first Connect, which lets LastPingTime show that the device was
        /// never reached.
        /// </summary>
        private DateTime _lastPingTime = DateTime.MinValue;

        protected MockHardwareDevice(string deviceId, string deviceName, DeviceType type, string connectionInfo)
        {
            DeviceId = deviceId;
            DeviceName = deviceName;
            Type = type;
            ConnectionInfo = connectionInfo;
            Status = DeviceStatus.Offline;
        }

        public bool Connect()
        {
            // The sleep blocks the calling thread for 100 ms and cannot be cancelled.
            System.Threading.Thread.Sleep(100);
            _isConnected = true;
            Status = DeviceStatus.Online;
            _lastPingTime = DateTime.Now;
            Console.WriteLine($"[Mock] {DeviceName} ({ConnectionInfo}) 已连接");
            return true;
        }

        public bool Disconnect()
        {
            _isConnected = false;
            Status = DeviceStatus.Offline;
            Console.WriteLine($"[Mock] {DeviceName} ({ConnectionInfo}) 已断开");
            return true;
        }

        public bool Ping()
        {
            // A disconnected device forces Status back to Offline even if outside code set it to
            // something else.
            if (!_isConnected)
            {
                Status = DeviceStatus.Offline;
                return false;
            }

            // A new Random is made on every call, so the roll of 0 to 99 is drawn fresh each ping;
            // a roll of 99 is the only failing value.
            var rnd = new Random();
            // The simulated device answers 99% of the time. Ping changes no status here; the
            // caller (HeartbeatMonitor) records the result.
            bool answered = rnd.Next(100) < 99;
            if (answered)
            {
                _lastPingTime = DateTime.Now;
                return true;
            }
            else
            {
                return false;
            }
        }

        public DateTime LastPingTime => _lastPingTime;
    }

    public class MockDcDevice : MockHardwareDevice
    {
        /// <summary>
        /// The display name is built from the port and the port is also the ConnectionInfo, while
        /// vendorInfo is kept only in VendorInfo.
        /// </summary>
        public MockDcDevice(string deviceId, string vendorInfo, string comPort)
            : base(deviceId, $"DC电源-{comPort}", DeviceType.DcPower, comPort)
        {
            VendorInfo = vendorInfo;
        }

        public string VendorInfo { get; }
    }

    public class MockSmuDevice : MockHardwareDevice
    {
        /// <summary>
        /// Unlike the DC device, the name is built from vendorInfo and the HID path serves as
        /// ConnectionInfo.
        /// </summary>
        public MockSmuDevice(string deviceId, string vendorInfo, string hidPath)
            : base(deviceId, $"SMU源表-{vendorInfo}", DeviceType.Smu, hidPath)
        {
            VendorInfo = vendorInfo;
        }

        public string VendorInfo { get; }
    }

    public class MockCameraDevice : MockHardwareDevice
    {
        /// <summary>
        /// The name joins a fixed prefix with modelInfo, and the USB path becomes ConnectionInfo.
        /// </summary>
        public MockCameraDevice(string deviceId, string modelInfo, string usbPath)
            : base(deviceId, $"C-RED2-{modelInfo}", DeviceType.Camera, usbPath)
        {
            ModelInfo = modelInfo;
        }

        public string ModelInfo { get; }
    }
}
