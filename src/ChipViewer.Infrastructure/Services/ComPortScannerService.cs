/*
 * Lists the machine's serial ports and fills each with device details. Each port is looked up
 * first through WMI's Win32_SerialPort, then through a Win32_PnPEntity caption match, then through
 * the registry SERIALCOMM map. The collected text is then matched against keywords to flag likely
 * Modbus or SMU devices. IdentifyModbusDeviceAsync is a separate probe that opens a port, sends
 * one Modbus read to slave 1 and reports a device when a reply arrives.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace ChipViewer.Infrastructure.Services;

/// <summary>
/// Plain data holder. The scanner fills port, description, name, id and type fields; BaudRate and
/// Address keep their defaults here.
/// </summary>
public class ComPortInfo
{
    public string PortName { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string VendorId { get; set; } = string.Empty;
    public string ProductId { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string FriendlyName { get; set; } = string.Empty;
    public int BaudRate { get; set; } = 9600;
    public int Address { get; set; } = 1;
    public string SoftwareVersion { get; set; } = string.Empty;
    public string DetectedType { get; set; } = "Unknown";
    public bool IsModbusDevice { get; set; }
    public bool IsSmuDevice { get; set; }
}

public class ComPortScannerService
{
    public List<ComPortInfo> ScanComPorts()
    {
        // Ports are only queried, never opened, so a port in use by another program still appears.
        var results = new List<ComPortInfo>();
        var portNames = SerialPort.GetPortNames();

        Console.WriteLine($"[ComPortScanner] 发现 {portNames.Length} 个 COM 端口");

        foreach (var portName in portNames)
        {
            try
            {
                var info = new ComPortInfo
                {
                    PortName = portName,
                    DeviceName = portName,
                    Description = "未知设备"
                };

                // A failed lookup returns null and the port is still listed with the default
                // description. An exception thrown later in this body drops only that port.
                var deviceInfo = GetPortDeviceInfo(portName);
                if (deviceInfo != null)
                {
                    info.Description = deviceInfo.Description ?? info.Description;
                    info.VendorId = deviceInfo.VendorId ?? string.Empty;
                    info.ProductId = deviceInfo.ProductId ?? string.Empty;
                    info.DeviceId = deviceInfo.DeviceId ?? string.Empty;
                    info.FriendlyName = deviceInfo.FriendlyName ?? string.Empty;

                    DetectDeviceType(info);

                    // A found friendly name replaces the port name shown as DeviceName. Otherwise
                    // DetectDeviceType may have set a Modbus label.
                    if (!string.IsNullOrEmpty(info.FriendlyName))
                    {
                        info.DeviceName = info.FriendlyName;
                    }
                }

                results.Add(info);
                Console.WriteLine($"[ComPortScanner] {portName}: {info.DeviceName} ({info.DetectedType})");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ComPortScanner] 扫描 {portName} 失败: {ex.Message}");
            }
        }

        return results;
    }

    private PortDeviceDetail? GetPortDeviceInfo(string portName)
    {
        try
        {
            // Backslashes and single quotes are escaped so the port name stays inside the WQL
            // string literal.
            var escapedPortName = portName.Replace("\\", "\\\\").Replace("'", "\\'");
            using var searcher = new ManagementObjectSearcher(
                $"SELECT * FROM Win32_SerialPort WHERE DeviceID = '{escapedPortName}'");
            
            // The first matching row wins. This source gives no VendorId or ProductId.
            foreach (ManagementObject port in searcher.Get())
            {
                return new PortDeviceDetail
                {
                    Description = port["Description"]?.ToString(),
                    DeviceId = port["DeviceID"]?.ToString(),
                    FriendlyName = port["Name"]?.ToString()
                };
            }

            // Fallback for adapters with no Win32_SerialPort entry. It matches by the port name in
            // parentheses in the caption or name, as in "USB-SERIAL CH340 (COM1)", so "COM1" does
            // not match "(COM10)".
            using var pnpSearcher = new ManagementObjectSearcher(
                "SELECT * FROM Win32_PnPEntity WHERE Caption LIKE '%Serial%' OR Caption LIKE '%COM%' OR Caption LIKE '%485%'");
            
            foreach (ManagementObject device in pnpSearcher.Get())
            {
                var caption = device["Caption"]?.ToString() ?? "";
                var name = device["Name"]?.ToString() ?? "";
                
                if (caption.Contains($"({portName})") || name.Contains($"({portName})"))
                {
                    return new PortDeviceDetail
                    {
                        Description = device["Description"]?.ToString(),
                        DeviceId = device["DeviceID"]?.ToString(),
                        FriendlyName = caption,
                        VendorId = device["Manufacturer"]?.ToString()
                    };
                }
            }

            return GetPortInfoFromRegistry(portName);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ComPortScanner] WMI 查询 {portName} 失败: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// The 64-bit registry view is read. SERIALCOMM maps device value names to port names, so the
    /// value whose data equals portName supplies the DeviceId. With no match DeviceId stays null
    /// and the method returns null.
    /// </summary>
    private PortDeviceDetail? GetPortInfoFromRegistry(string portName)
    {
        try
        {
            var detail = new PortDeviceDetail();
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey?.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM");
            if (key != null)
            {
                foreach (var valueName in key.GetValueNames())
                {
                    var mappedPort = key.GetValue(valueName)?.ToString();
                    if (mappedPort == portName)
                    {
                        detail.DeviceId = valueName;
                        ExtractDeviceInfoFromPath(valueName, detail);
                        break;
                    }
                }
            }
            return detail.DeviceId != null ? detail : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Scans all USB PnP entities and takes the first whose caption holds one of the listed
    /// keywords. That row supplies description, friendly name and manufacturer, and any query
    /// failure leaves the detail with only its DeviceId.
    /// </summary>
    private void ExtractDeviceInfoFromPath(string devicePath, PortDeviceDetail detail)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE '%USB%'");
            
            foreach (ManagementObject device in searcher.Get())
            {
                var id = device["DeviceID"]?.ToString() ?? "";
                var caption = device["Caption"]?.ToString() ?? "";

                if (id.Contains("USB") && (caption.Contains("Serial") || caption.Contains("485") || caption.Contains("CH340") || caption.Contains("CP2102") || caption.Contains("FTDI") || caption.Contains("Prolific") || caption.Contains("博瑞")))
                {
                    detail.Description = caption;
                    detail.FriendlyName = caption;
                    detail.VendorId = device["Manufacturer"]?.ToString() ?? "";
                    
                    if (caption.Contains("博瑞") || caption.Contains("485") || caption.Contains("Modbus"))
                    {
                        detail.FriendlyName = "博瑞程控电源 (Modbus)";
                    }
                    break;
                }
            }
        }
        catch { }
    }

    private void DetectDeviceType(ComPortInfo info)
    {
        // Case is folded for the Latin keywords. The broad "serial" keyword marks most USB
        // adapters as Modbus.
        var desc = $"{info.Description} {info.FriendlyName} {info.DeviceName}".ToLower();

        if (desc.Contains("博瑞") || desc.Contains("485") || desc.Contains("modbus") ||
            desc.Contains("serial") || desc.Contains("usb-ser") || desc.Contains("ch340") ||
            desc.Contains("cp2102") || desc.Contains("ftdi") || desc.Contains("prolific"))
        {
            info.IsModbusDevice = true;
            info.DetectedType = "Modbus设备 (电源/仪表)";
        }

        // Runs after the Modbus check, so text such as "usb serial 2450" sets both flags and
        // DetectedType ends as the SMU label.
        if (desc.Contains("smu") || desc.Contains("keithley") || desc.Contains("2450"))
        {
            info.IsSmuDevice = true;
            info.DetectedType = "SMU设备";
        }

        if (info.IsModbusDevice && string.IsNullOrEmpty(info.FriendlyName))
        {
            info.DeviceName = $"Modbus设备 ({info.PortName})";
        }
    }

    public async Task<ComPortInfo?> IdentifyModbusDeviceAsync(string portName, int timeoutMs = 1000)
    {
        // Probes at 9600 baud, no parity, which differs from the 19200 baud, even-parity default
        // of BrDcModbusService.
        var port = new SerialPort(portName, 9600, Parity.None, 8, StopBits.One)
        {
            ReadTimeout = timeoutMs,
            WriteTimeout = timeoutMs
        };

        try
        {
            port.Open();
            
            // Slave 1, function 0x03, start register 0x0001, count 2. The last two bytes are
            // filled with the CRC below.
            byte[] request = { 0x01, 0x03, 0x00, 0x01, 0x00, 0x02, 0x00, 0x00 };
            var crc = Crc16(request, 6);
            request[6] = crc[0];
            request[7] = crc[1];

            port.DiscardInBuffer();
            port.Write(request, 0, 8);

            var response = new byte[1024];
            int total = 0;
            var sw = System.Diagnostics.Stopwatch.StartNew();

            // Waits until at least 8 bytes have arrived or timeoutMs has passed, checking every 10
            // ms. A complete two-register reply is 9 bytes, but 8 are enough here.
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                if (port.BytesToRead > 0)
                {
                    int read = port.Read(response, total, port.BytesToRead);
                    total += read;
                    if (total >= 8) break;
                }
                await Task.Delay(10);
            }

            // Only the slave id and function code are checked. The CRC and register data are
            // ignored, and an exception reply such as 0x83 fails the check.
            if (total >= 8 && response[0] == 0x01 && response[1] == 0x03)
            {
                return new ComPortInfo
                {
                    PortName = portName,
                    DeviceName = "博瑞程控电源",
                    Description = "Modbus RTU 电源 (已识别)",
                    DetectedType = "Modbus电源",
                    IsModbusDevice = true
                };
            }

            return null;
        }
        catch
        {
            // An open failure, for example a port already in use, or any I/O error reports no
            // device rather than throwing.
            return null;
        }
        finally
        {
            port?.Close();
            port?.Dispose();
        }
    }

    /// <summary>
    /// The same Modbus CRC-16 as BrDcModbusService.CalculateCrc, returned as two bytes with the low
    /// byte first, ready to append to a frame.
    /// </summary>
    private static byte[] Crc16(byte[] data, int length)
    {
        ushort crc = 0xFFFF;
        for (int i = 0; i < length; i++)
        {
            crc ^= data[i];
            for (int j = 0; j < 8; j++)
            {
                if ((crc & 0x0001) != 0)
                {
                    crc >>= 1;
                    crc ^= 0xA001;
                }
                else
                {
                    crc >>= 1;
                }
            }
        }
        return new byte[] { (byte)(crc & 0xFF), (byte)((crc >> 8) & 0xFF) };
    }

    public void Dispose() { }
}

/// <summary>
/// Intermediate lookup result whose fields stay null when a source has no value; ScanComPorts
/// replaces those nulls with empty strings.
/// </summary>
internal class PortDeviceDetail
{
    public string? Description { get; set; }
    public string? DeviceId { get; set; }
    public string? FriendlyName { get; set; }
    public string? VendorId { get; set; }
    public string? ProductId { get; set; }
}
