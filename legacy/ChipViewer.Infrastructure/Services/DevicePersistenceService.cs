using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using ChipViewer.Core.Enums;
using ChipViewer.Core.Models;

namespace ChipViewer.Infrastructure.Services;

/// <summary>
/// Device persistence service.
/// Write multi-cam device config to Files/devices.json after scan.
/// On startup, if saved list exists, clean config is preferred; falls back to scan if not.
/// </summary>
public class DevicePersistenceService
{
    private readonly string _configPath;

    public DevicePersistenceService()
    {
        // The path is based on BaseDirectory, so the file lives beside the executable and not in
        // the working directory.
        var exePath = AppDomain.CurrentDomain.BaseDirectory;
        // Write to installation dir Files/ directory (co-located with exe)
        var filesDir = Path.Combine(exePath, "Files");
        if (!Directory.Exists(filesDir))
        {
            // A failure to create the folder is ignored; Save then fails quietly as well and Load
            // finds no file.
            try { Directory.CreateDirectory(filesDir); } catch { /* ignore */ }
        }

        _configPath = Path.Combine(filesDir, "devices.json");
    }

    /// <summary>Read saved device config</summary>
    public DeviceConfig Load()
    {
        // A missing file, unreadable JSON or a JSON null all give an empty config, so Load never
        // returns null and never throws.
        if (!File.Exists(_configPath))
            return new DeviceConfig();

        try
        {
            var json = File.ReadAllText(_configPath);
            // Case-insensitive matching lets the camelCase names written by Save map back onto the
            // PascalCase properties.
            return JsonSerializer.Deserialize<DeviceConfig>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            }) ?? new DeviceConfig();
        }
        catch
        {
            return new DeviceConfig();
        }
    }

    /// <summary>Save current managed device list to file</summary>
    public void Save(DeviceConfig config)
    {
        try
        {
            var json = JsonSerializer.Serialize(config, new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });
            // The file is overwritten in place, so a failed write can leave it truncated; Load
            // then falls back to an empty config.
            File.WriteAllText(_configPath, json);
        }
        catch
        {
            // Do not break startup flow if saving fails
        }
    }

    /// <summary>Extract device config from ManagedDevice list</summary>
    public DeviceConfig BuildFromManagedDevices(IEnumerable<ManagedDevice> managedDevices, string? lastSelectedId)
    {
        var config = new DeviceConfig();

        foreach (var dev in managedDevices)
        {
            config.Devices.Add(new DeviceRecord
            {
                DeviceId = dev.DeviceId,
                DeviceName = dev.DeviceName,
                DeviceType = dev.DeviceType,
                VideoCaptureIndex = dev.Info.VideoCaptureIndex,
                WasLastSelected = dev.DeviceId == lastSelectedId,
                // COM-specific info (from ComPortService)
                PortName = dev.DeviceId.StartsWith("COM") ? dev.DeviceId : null,
                BaudRate = (dev.DeviceType == DeviceType.Laser || dev.DeviceType == DeviceType.Motion) ? 0 : 0
            });
        }

        return config;
    }

    /// <summary>Device persistence record</summary>
    public class DeviceRecord
    {
        public string DeviceId { get; set; } = string.Empty;
        public string DeviceName { get; set; } = string.Empty;
        public DeviceType DeviceType { get; set; }
        /// <summary>USB video capture index (cameras only)</summary>
        public int VideoCaptureIndex { get; set; } = -1;
        public bool WasLastSelected { get; set; }
        // SMU / COM port specific fields
        public string? PortName { get; set; }  // e.g. "COM3"
        public int BaudRate { get; set; }
        public int Address { get; set; }
        public string? Model { get; set; }
        public string? SoftwareVersion { get; set; }
    }

    /// <summary>Device config container</summary>
    public class DeviceConfig
    {
        public List<DeviceRecord> Devices { get; set; } = new();
        public string? LastSelectedCameraId { get; set; }
    }
}
