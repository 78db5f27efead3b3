/*
 * Finds cameras by combining WMI Plug and Play queries with probing OpenCV capture indices, and
 * reports device arrival and removal. ScanAllUsbDevices first gathers camera-like Win32_PnPEntity
 * entries, then adds Win32_USBHub entries whose DeviceID is not yet listed. It then probes indices
 * 0 to 9 and gives each open index to the first unmatched Image/Camera entry, or adds a new entry
 * for it. The result lists cameras first, each group sorted by name. WMI and probe failures are
 * logged or swallowed, so a scan returns whatever was found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace ChipViewer.Infrastructure.Services
{
    /// <summary>
    /// USB 设备信息模型
    /// </summary>
    public class UsbDeviceInfo
    {
        /// <summary>
        /// Unknown values stay as empty strings rather than null; ParseVidPid fills VendorId and
        /// ProductId only when the ID contains them.
        /// </summary>
        public string DeviceId { get; set; } = string.Empty;
        public string DeviceName { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string VendorId { get; set; } = string.Empty;
        public string ProductId { get; set; } = string.Empty;
        public string ClassName { get; set; } = string.Empty;
        /// <summary>
        /// Holds VID_xxxx&amp;PID_xxxx, the raw device ID, or "Index n" once a capture index is
        /// assigned.
        /// </summary>
        public string DeviceInterface { get; set; } = string.Empty;
        public string ConnectionStatus { get; set; } = string.Empty;
        
        /// <summary>
        /// 是否为相机设备（根据 ClassName 或 DeviceName 判断）
        /// </summary>
        public bool IsCamera { get; set; } = false;
        
        /// <summary>
        /// 对应的 VideoCapture 索引（如果匹配成功）
        /// </summary>
        public int VideoCaptureIndex { get; set; } = -1;
    }

    /// <summary>
    /// USB 设备扫描服务 - 使用 WMI 和 VideoCapture API 扫描连接的相机
    /// </summary>
    public class UsbScannerService : IDisposable
    {
        /// <summary>
        /// Left null when the constructor's WMI setup throws; Dispose copes with that through
        /// null-conditional calls.
        /// </summary>
        private readonly ManagementEventWatcher _deviceChangeWatcher;

        /// <summary>
        /// Raised on a WMI thread with a fixed label, true for EventType 2 and false for the other
        /// accepted type; no device detail is passed.
        /// </summary>
        public event Action<string, bool>? OnDeviceChange;

        public UsbScannerService()
        {
            try
            {
                var query = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2 OR EventType = 3", TimeSpan.FromSeconds(1));
                _deviceChangeWatcher = new ManagementEventWatcher(query);
                _deviceChangeWatcher.EventArrived += (sender, e) =>
                {
                    int eventType = Convert.ToInt32(e.NewEvent["EventType"]);
                    OnDeviceChange?.Invoke("USB Device", eventType == 2); // 2 is Insert
                };
                // Every scanner instance starts a watcher here, including the short-lived one made
                // by UsbCameraService.EnumerateCameras.
                _deviceChangeWatcher.Start();
                Console.WriteLine("[UsbScanner] WMI 设备热插拔监听已启动");
            }
            catch (Exception ex)
            {
                // On failure no watcher exists, but the scan methods do not depend on it.
                Console.WriteLine("[UsbScanner] WMI 热插拔监听启动失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 扫描所有 USB 设备（使用 WMI）
        /// </summary>
        public List<UsbDeviceInfo> ScanAllUsbDevices()
        {
            var devices = new List<UsbDeviceInfo>();

            // 1. 优先通过 WMI 查询相机设备（显示友好名称）
            var cameraDevices = QueryWmiCameras();
            // Camera entries go in first, so when a hub entry shares their DeviceId the camera
            // entry and its class name are kept.
            devices.AddRange(cameraDevices);

            // 2. 查询所有 USB 设备
            var wmiDevices = QueryWmiUsbDevices();
            foreach (var usb in wmiDevices)
            {
                // DeviceId is compared exactly, with a linear search of the list for each hub
                // entry.
                if (!devices.Any(d => d.DeviceId == usb.DeviceId))
                    devices.Add(usb);
            }

            // 3. 通过 VideoCapture 验证相机可用性
            var videoCaptureIndices = DetectVideoCaptureIndices();

            foreach (var (index, description) in videoCaptureIndices)
            {
                // Indices are given to unmatched cameras of the Image or Camera device class in list
                // order, so the pairing assumes WMI order matches index order; no name or ID is
                // compared. Devices listed only for a camera-like name get no index.
                var matchedCamera = devices.FirstOrDefault(d => d.IsCamera && d.ClassName == "Image/Camera" && d.VideoCaptureIndex < 0);
                // An assigned index is no longer negative, so each entry gets at most one index.
                // Example: two Image/Camera entries and indices 0, 1 and 2 pair 0 and 1 in list
                // order, and index 2 becomes a new entry named USB Camera (Index 2).
                if (matchedCamera != null)
                {
                    matchedCamera.VideoCaptureIndex = index;
                    matchedCamera.DeviceInterface = $"Index {index}";
                    matchedCamera.Description = description;
                    Console.WriteLine($"[UsbScanner] 匹配摄像头: {matchedCamera.DeviceName} -> Index {index}");
                }
                else
                {
                    // New entries carry a DeviceId of the form VIDEO_CAP_n and no VID or PID.
                    devices.Add(new UsbDeviceInfo
                    {
                        DeviceName = $"USB Camera (Index {index})",
                        Description = description,
                        ClassName = "Camera",
                        ConnectionStatus = "OK",
                        IsCamera = true,
                        VideoCaptureIndex = index,
                        DeviceId = $"VIDEO_CAP_{index}",
                        DeviceInterface = $"Index {index}"
                    });
                }
            }

            // 按名称排序，相机设备在前
            return devices
                .OrderBy(d => d.IsCamera ? 0 : 1)
                .ThenBy(d => d.DeviceName)
                .ToList();
        }

        /// <summary>
        /// 只扫描相机设备
        /// </summary>
        public List<UsbDeviceInfo> ScanCamerasOnly()
        {
            // Runs the full scan, including the ten-index probe, and then drops non-camera
            // entries.
            return ScanAllUsbDevices().Where(d => d.IsCamera).ToList();
        }

        /// <summary>
        /// 检测可用的 VideoCapture 索引
        /// </summary>
        public Dictionary<int, string> DetectVideoCaptureIndices()
        {
            var result = new Dictionary<int, string>();

            // Probes indices 0 through 9 with DirectShow only, unlike ConnectAsync, which falls
            // back to any backend; an index that stays closed or throws is absent from the result.
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    using var capture = new OpenCvSharp.VideoCapture(i, OpenCvSharp.VideoCaptureAPIs.DSHOW);
                    if (capture.IsOpened())
                    {
                        double fps = capture.Fps;
                        int width = capture.FrameWidth;
                        int height = capture.FrameHeight;
                        string description = $"Camera #{i} ({width}x{height} @ {fps:F1}fps)";
                        // Keyed by index; index 1 at 1280x720 and 30 fps maps to "Camera #1
                        // (1280x720 @ 30.0fps)".
                        result[i] = description;
                        Console.WriteLine($"[UsbScanner] VideoCapture index {i}: {description}");
                        // Release frees the device here; the using declaration then disposes the
                        // wrapper at the end of the try block.
                        capture.Release();
                    }
                }
                catch { }
            }

            return result;
        }

        /// <summary>
        /// 通过 WMI 查询相机设备
        /// </summary>
        private List<UsbDeviceInfo> QueryWmiCameras()
        {
            var devices = new List<UsbDeviceInfo>();

            try
            {
                // 查询 Win32_PnPEntity 获取相机友好名称
                using var searcher = new ManagementObjectSearcher(@"
                    SELECT Name, DeviceID, ClassGuid, Manufacturer, Status, PNPDeviceID
                    FROM Win32_PnPEntity 
                    WHERE (ClassGuid = '{6bdd1fc6-810f-11d0-bec7-08002be2092f}' 
                           OR ClassGuid = '{ca3e7ab9-b4c3-4ae6-8201-5c49d0146a46}')
                      OR (Name LIKE '%camera%' OR Name LIKE '%webcam%' 
                           OR Name LIKE '%km2010%' OR Name LIKE '%imaging%'
                           OR Name LIKE '%sony%' OR Name LIKE '%logitech%')
                ");

                // The WHERE clause matches either of two class GUIDs or any of several name
                // substrings, so non-camera devices with a matching name are returned too.
                using var results = searcher.Get();

                foreach (var obj in results)
                {
                    try
                    {
                        // GetWmiProperty gives null for missing values, so each falls back to the
                        // default after ??, with Status falling back to Unknown.
                        string name = GetWmiProperty(obj, "Name")?.Trim() ?? string.Empty;
                        string deviceId = GetWmiProperty(obj, "DeviceID")?.Trim() ?? string.Empty;
                        string manufacturer = GetWmiProperty(obj, "Manufacturer")?.Trim() ?? string.Empty;
                        string status = GetWmiProperty(obj, "Status")?.Trim() ?? "Unknown";
                        string pnpDeviceId = GetWmiProperty(obj, "PNPDeviceID")?.Trim() ?? string.Empty;
                        string classGuid = GetWmiProperty(obj, "ClassGuid")?.Trim() ?? string.Empty;

                        // Nameless entries are skipped because DeviceName is the sort key and
                        // display name.
                        if (string.IsNullOrEmpty(name))
                            continue;

                        // Every row of this query is flagged as a camera; only ClassName separates
                        // class matches from name matches for index pairing.
                        var device = new UsbDeviceInfo
                        {
                            DeviceId = deviceId,
                            DeviceName = name,
                            Description = manufacturer,
                            ConnectionStatus = status,
                            IsCamera = true,
                            // Entries matched by name alone may be other devices (a mouse, a
                            // headset), so only the two imaging classes are named Image/Camera.
                            ClassName = classGuid.Equals("{6bdd1fc6-810f-11d0-bec7-08002be2092f}", StringComparison.OrdinalIgnoreCase)
                                || classGuid.Equals("{ca3e7ab9-b4c3-4ae6-8201-5c49d0146a46}", StringComparison.OrdinalIgnoreCase) ? "Image/Camera" : "PnP",
                            VideoCaptureIndex = -1
                        };

                        // VID and PID come from PNPDeviceID, while DeviceId keeps the DeviceID
                        // value used for de-duplication.
                        ParseVidPid(device, pnpDeviceId);
                        devices.Add(device);
                        Console.WriteLine($"[UsbScanner] WMI 发现摄像头: {name} (PNP: {pnpDeviceId})");
                    }
                    catch { }
                    finally { obj.Dispose(); }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[UsbScanner] WMI 摄像头查询失败: " + ex.Message);
            }

            return devices;
        }

        /// <summary>
        /// 通过 WMI 查询所有 USB 设备（使用 Win32_USBHub）
        /// </summary>
        private List<UsbDeviceInfo> QueryWmiUsbDevices()
        {
            var devices = new List<UsbDeviceInfo>();

            try
            {
                // 使用 Win32_USBHub 替代 Win32_USBDevice
                using var searcher = new ManagementObjectSearcher(@"
                    SELECT DeviceID, Name, Manufacturer, Description, Status
                    FROM Win32_USBHub
                ");

                using var results = searcher.Get();

                foreach (var obj in results)
                {
                    try
                    {
                        string name = GetWmiProperty(obj, "Name")?.Trim() ?? string.Empty;
                        string deviceId = GetWmiProperty(obj, "DeviceID")?.Trim() ?? string.Empty;
                        string manufacturer = GetWmiProperty(obj, "Manufacturer")?.Trim() ?? string.Empty;
                        string description = GetWmiProperty(obj, "Description")?.Trim() ?? string.Empty;
                        string status = GetWmiProperty(obj, "Status")?.Trim() ?? "Unknown";

                        if (string.IsNullOrEmpty(name))
                            continue;

                        // Hub entries count as cameras only through IsCameraDeviceString on name
                        // and description, and their ClassName "USB" keeps them out of index
                        // pairing.
                        var device = new UsbDeviceInfo
                        {
                            DeviceId = deviceId,
                            DeviceName = name,
                            Description = description,
                            ClassName = "USB",
                            ConnectionStatus = status,
                            IsCamera = IsCameraDeviceString(name + " " + description),
                            VideoCaptureIndex = -1
                        };

                        // The DeviceID itself is parsed here, since this query selects no
                        // PNPDeviceID.
                        ParseVidPid(device, deviceId);
                        devices.Add(device);
                    }
                    catch { }
                    finally { obj.Dispose(); }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[UsbScanner] WMI USB 查询失败: " + ex.Message);
            }

            return devices;
        }

        /// <summary>
        /// Returns null for an absent property, a null or DBNull value, or any exception from the
        /// indexer, so callers can chain ?.Trim() and a default.
        /// </summary>
        private static string? GetWmiProperty(ManagementBaseObject obj, string propertyName)
        {
            try
            {
                object value = obj[propertyName];
                if (value != null && !value.Equals(DBNull.Value))
                    return value.ToString();
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Takes the first four hex digits after VID_ and PID_, with the prefixes matched
        /// case-sensitively. Example: "USB\VID_1A2B&amp;PID_3C4D\7&amp;1" gives VendorId 1A2B,
        /// ProductId 3C4D and DeviceInterface VID_1A2B&amp;PID_3C4D; without both parts
        /// DeviceInterface keeps the raw ID.
        /// </summary>
        private static void ParseVidPid(UsbDeviceInfo info, string deviceId)
        {
            var vidMatch = Regex.Match(deviceId, @"VID_([0-9A-Fa-f]{4})");
            var pidMatch = Regex.Match(deviceId, @"PID_([0-9A-Fa-f]{4})");

            if (vidMatch.Success)
                info.VendorId = vidMatch.Groups[1].Value;
            if (pidMatch.Success)
                info.ProductId = pidMatch.Groups[1].Value;

            if (!string.IsNullOrEmpty(info.VendorId) && !string.IsNullOrEmpty(info.ProductId))
                info.DeviceInterface = "VID_" + info.VendorId + "&PID_" + info.ProductId;
            else
                info.DeviceInterface = deviceId;
        }

        /// <summary>
        /// Lower-cases once and tests plain substrings, so "USB Video Device" matches through the
        /// usb-and-video rule, and any text merely containing one of the words is flagged too.
        /// </summary>
        private static bool IsCameraDeviceString(string text)
        {
            string lower = text.ToLowerInvariant();
            return lower.Contains("camera") || lower.Contains("webcam")
                || (lower.Contains("usb") && (lower.Contains("video") || lower.Contains("imaging")))
                || lower.Contains("km2010") || lower.Contains("km-2010")
                || lower.Contains("sony") || lower.Contains("imaging")
                || (lower.Contains("microsoft") && lower.Contains("camera"))
                || lower.Contains("logicool") || lower.Contains("logitech")
                || lower.Contains("realtek");
        }

        /// <summary>
        /// Stops event delivery before releasing the watcher; the null-conditional calls cover a
        /// constructor whose WMI setup failed.
        /// </summary>
        public void Dispose()
        {
            _deviceChangeWatcher?.Stop();
            _deviceChangeWatcher?.Dispose();
        }
    }
}
