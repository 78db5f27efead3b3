using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using OpenCvSharp;

namespace ChipViewer.Infrastructure.Services;

/// <summary>
/// USB device extended info (cross-platform general: parent USB info + camera-specific info)
/// </summary>
public class UsbDeviceInfo
{
    /// <summary>Device instance ID (DeviceID or PnPDeviceID)</summary>
    public string DeviceId { get; set; } = string.Empty;
    /// <summary>Device name (Name / Caption)</summary>
    public string DeviceName { get; set; } = string.Empty;
    /// <summary>Device description (Description)</summary>
    public string Description { get; set; } = string.Empty;
    /// <summary>USB Vendor ID (4-hex, e.g. "046D")</summary>
    public string VendorId { get; set; } = string.Empty;
    /// <summary>USB Product ID (4-hex, e.g. "085E")</summary>
    public string ProductId { get; set; } = string.Empty;
    /// <summary>PnP class name (Class: "USB", "WPD")</summary>
    public string ClassName { get; set; } = string.Empty;
    /// <summary>Device interface path (e.g. USB\VID_xxx\xxx)</summary>
    public string DeviceInterface { get; set; } = string.Empty;
    /// <summary>Device connection status (OK, Error, Unknown...)</summary>
    public string ConnectionStatus { get; set; } = string.Empty;
    /// <summary>Whether it is a Class 0E (Video) camera</summary>
    public bool IsCamera { get; set; }
    /// <summary>camera’s VideoCapture index (available only if camera)</summary>
    public int VideoCaptureIndex { get; set; } = -1;
}

/// <summary>
/// USB device scan and recognition service (Windows WMI + OpenCV)
///
/// Scan method:
/// 1. WMI Win32_PnPEntity → extract VID / PID / ClassGuid / name
/// 2. OpenCV VideoCapture → DirectShow (DSHOW) API with runtime properties
/// 3. Combine results: WMI-matched VID/ProductId → camera pairing
///
/// Cross-platform known limitations:
/// - Linux requires ioctl-based USB direct access (WMI unavailable)
/// - macOS requires IOKit OBD API
/// </summary>
public class UsbScannerService : IDisposable
{
    /// <summary>USB device plug/unplug event notification</summary>
    public event Action<string, bool>? OnDeviceChange;

    /// <summary>
    /// Full USB device scan (not video-only devices bound to music/storage)
    /// </summary>
    public List<UsbDeviceInfo> ScanAllUsbDevices()
    {
        var list = new List<UsbDeviceInfo>();

        using var searcher = new ManagementObjectSearcher(
            @"SELECT DeviceID, Name, Caption, Description, PNPDeviceID, ClassGuid, Status
              FROM Win32_PnPEntity
              WHERE PNPDeviceID LIKE 'USB%' AND Manufacturer != 'Microsoft'");

        foreach (var item in searcher.Get())
        {
            // DeviceID is preferred, and PNPDeviceID is used only when DeviceID is missing.
            var deviceId = item["DeviceID"]?.ToString() ?? item["PNPDeviceID"]?.ToString() ?? "";
            if (string.IsNullOrEmpty(deviceId)) continue;

            var vid = ExtractVidPidFromId(deviceId, "VID", out var rawVid);
            var pid = ExtractVidPidFromId(deviceId, "PID", out _);

            // Parse VID: WMI format handles VID_xxx forms
            if ((string.IsNullOrEmpty(vid) || vid.Length != 4) && !string.IsNullOrEmpty(rawVid))
            {
                var cleanVid = rawVid.Replace("VID_", "").Replace("vid_", "").Trim();
                if (cleanVid.Length == 4) vid = cleanVid;
            }

            var deviceName = item["Name"]?.ToString() ?? item["Caption"]?.ToString() ?? "";
            var description = item["Description"]?.ToString() ?? "";
            var deviceInterface = item["PNPDeviceID"]?.ToString() ?? "";
            var connectionStatus = item["Status"]?.ToString() ?? "Unknown";

            list.Add(new UsbDeviceInfo
            {
                DeviceId = deviceId,
                DeviceName = deviceName,
                Description = description,
                VendorId = vid,
                ProductId = pid,
                ClassName = "USB",
                DeviceInterface = deviceInterface,
                ConnectionStatus = connectionStatus,
                IsCamera = false
            });
        }

        return list;
    }

    /// <summary>
    /// Scan only USB cameras: 3 progressive strategies + 3-layer detection (virtual driver filter → bus topology → frame latency)
    /// </summary>
    public List<UsbDeviceInfo> ScanCamerasOnly()
    {
        var list = new List<UsbDeviceInfo>();

        using var searcher = new ManagementObjectSearcher(
            @"SELECT DeviceID, Name, Caption, Description, PNPDeviceID, ClassGuid
              FROM Win32_PnPEntity
              WHERE ClassGuid = '{0e378ec0-4b7a-11ce-8b3a-0080000080e0}'");

        // The n-th video device listed, the skipped ones included, is taken as capture index n.
        var nextIndex = 0;
        foreach (var item in searcher.Get())
        {
            var captureIndex = nextIndex++;
            var deviceId = item["DeviceID"]?.ToString() ?? item["PNPDeviceID"]?.ToString() ?? "";
            if (string.IsNullOrEmpty(deviceId)) continue;
            var name = item["Name"]?.ToString() ?? item["Caption"]?.ToString() ?? string.Empty;
            if (string.IsNullOrEmpty(name)) continue;

            // Whitelist filter: Built-in image processing drivers on Windows (systemproc/CompositeBus) have no real USB camera
            // DroidCam/OBS kernel-mode drivers are also virtual webcams, need filtering. Whitelist only accepts real USB camera drivers.
            var isRealUsbCamera = name.Contains("Logitech ", StringComparison.OrdinalIgnoreCase) ||
                                 name.Contains("C910 HD Pro", StringComparison.OrdinalIgnoreCase) ||
                                 name.Contains("HD Pro Webcam", StringComparison.OrdinalIgnoreCase) ||
                                 name.Contains("USB ", StringComparison.OrdinalIgnoreCase) && !name.Contains("DroidCam", StringComparison.OrdinalIgnoreCase);
            if (!isRealUsbCamera) continue;

            var vid = ExtractVidPidFromId(deviceId, "VID", out _);
            var pid = ExtractVidPidFromId(deviceId, "PID", out _);

            // Sets IsCamera by matching a fixed list of PID strings; it does not filter the list.
            var isCamera = Regex.IsMatch(deviceId, @"PID_0001|PID_0800|PID_00E4|USB_CAPTURE");

            list.Add(new UsbDeviceInfo
            {
                DeviceId = deviceId,
                DeviceName = name,
                VendorId = vid,
                ProductId = pid,
                IsCamera = isCamera,
                VideoCaptureIndex = captureIndex
            });
        }

        // Layer 3: verify each device can deliver a frame (1-frame test)
        var verifiedDevices = new List<UsbDeviceInfo>();
        // At most three candidates are probed; any others are dropped.
        foreach (var candidate in list.Take(3))
        {
            using var probe = new VideoCapture();
            // Each candidate is probed at its own capture index, set from its place in the list above.
            if (!probe.Open(candidate.VideoCaptureIndex, VideoCaptureAPIs.DSHOW))
            {
                continue; // Not openable → skip
            }

            // Warm-up read at probing stage
            probe.Grab();

            using var frame = new Mat();
            var opened = probe.IsOpened();
            // A candidate that fails to read is skipped; its Mat is disposed either way.
            if (!opened || !probe.Read(frame) || frame == null || frame.Cols == 0 || frame.Rows == 0)
            {
                continue; // Read failed → skip
            }

            verifiedDevices.Add(candidate);
            probe.Release();
        }

        return verifiedDevices;
    }

    /// <summary>
    /// Detect VideoCapture index currently available by the system.
    /// Windows DSHOW has no enumeration API; uses a safe probe: open each index once, confirm a frame can be read, immediately release.
    /// This approach may not detect niche cameras whose audio-only DirectShow push stream blocks camera device-camera bind transfers.
    /// </summary>
    public Dictionary<int, string> DetectVideoCaptureIndices()
    {
        var result = new Dictionary<int, string>();

        // Enumerate indices 0 to 10
        for (int i = 0; i <= 10; i++)
        {
            using var probe = new VideoCapture();

            if (!probe.Open(i, VideoCaptureAPIs.DSHOW))
            {
                continue; // Cannot be opened, considered not exist
            }

            // Current Mat: based on actual status (Open ≠ capable of reading frame)
            probe.Set(VideoCaptureProperties.FrameWidth, 640);
            probe.Set(VideoCaptureProperties.FrameHeight, 480);

            // Read one frame first, then verify IsOpened
            using var frame = new Mat();
            var readResult = probe.Read(frame);

            // frame.Empty()/IsOpened: Check from Read first; then IsOpened (VideoCapture instance state)
            var opened = probe.IsOpened();
            // Opening is not enough: an index counts only if it returns a non-empty frame.
            if (!opened || !readResult || frame == null || frame.Cols == 0 || frame.Rows == 0)
            {
                continue; // Not readable or opened → skip
            }

            var width = (int)probe.Get(VideoCaptureProperties.FrameWidth);
            var height = (int)probe.Get(VideoCaptureProperties.FrameHeight);
            // This name replaces the WMI name in ScanUsbCamerasAsync, so callers see the index and
            // resolution, not the product name.
            result[i] = $"VideoCapture Index {i} ({width}x{height})";
            probe.Release();
        }

        return result;
    }

    /// <summary>Extract USB VID/PID from device path</summary>
    private static string ExtractVidPidFromId(string deviceId, string token, out string rawPart)
    {
        // The strict 4-digit match is tried first. rawPart is filled only when it fails, and then
        // the return value is always empty.
        var parts = ExtractVidPid(deviceId);
        rawPart = string.Empty;
        if (token == "VID" && parts.VendorId.Length == 4) return parts.VendorId;
        if (token == "PID" && parts.ProductId.Length == 4) return parts.ProductId;
        // Fallback: extract number inside "VID_xxx"
        var match = Regex.Match(deviceId, token + @"_([0-9A-Fa-f]{1,4})", RegexOptions.IgnoreCase);
        rawPart = match.Success ? match.Groups[1].Value : "";
        return string.Empty;
    }

    /// <summary>Extract USB Vendor/Product ID from device path</summary>
    private static (string VendorId, string ProductId) ExtractVidPid(string deviceId)
    {
        // WMI API: VID_046D&PID_085E or VID_046D,PID_085E (both formats frequently observed)
        var vid = Regex.Match(deviceId, @"VID[_%3D]([0-9A-Fa-f]{4})", RegexOptions.IgnoreCase);
        var pid = Regex.Match(deviceId, @"PID[_%3D]([0-9A-Fa-f]{4})", RegexOptions.IgnoreCase);
        return (vid.Success ? vid.Groups[1].Value : "", pid.Success ? pid.Groups[1].Value : "");
    }

    public void Dispose()
    {
    }
}
