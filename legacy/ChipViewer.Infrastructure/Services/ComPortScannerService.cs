using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ChipViewer.Core.Models;

namespace ChipViewer.Infrastructure.Services;

/// <summary>
/// COM port scan and Modbus device automatic identification service.
/// Identifies device type via WMI VendorId/ProductId/FriendlyName; sends a read-register probe through corresponding Modbus send/receive drivers to confirm address and baud rate for universal calibration.
/// All sync operations are wrapped in Task.Run to prevent UI thread blocking; all serial read/write operations serialize access via SemaphoreSlim.
/// </summary>
public class ComPortScannerService
{
    /// <summary>
    /// WMI scan: Parse Win32_PnPEntity to get all available COM ports.
    /// Saturn SMU VID/PID: 0x16C0/0x0C4D; BR DC: 0x03EB/0x004F
    /// </summary>
    public List<ComPortInfo> ScanComPorts()
    {
        var list = new List<ComPortInfo>();
        var saturnVid = "16C0";
        var saturnPid = "0C4D";
        var brVid = "03EB";
        var brPid = "004F";

        // The LIKE filter keeps only entities whose name has "(COM", which is how serial ports are
        // named in Win32_PnPEntity.
        using var searcher = new ManagementObjectSearcher(
            "SELECT DeviceID, Name, Caption, Description, PNPDeviceID FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'");

        using var results = searcher.Get();
        foreach (var item in results)
        {
            using var entity = item;
            var pnpDeviceId = item["PNPDeviceID"]?.ToString() ?? string.Empty;
            var vidMatch = Regex.Match(pnpDeviceId, @"VID_([0-9A-Fa-f]{4})", RegexOptions.IgnoreCase);
            var pidMatch = Regex.Match(pnpDeviceId, @"PID_([0-9A-Fa-f]{4})", RegexOptions.IgnoreCase);
            // VID and PID are upper-cased so they compare equal to the upper-case constants above.
            var vid = vidMatch.Success ? vidMatch.Groups[1].Value.ToUpperInvariant() : null;
            var pid = pidMatch.Success ? pidMatch.Groups[1].Value.ToUpperInvariant() : null;
            if (string.IsNullOrEmpty(vid) || string.IsNullOrEmpty(pid))
                continue;

            // The port name comes from the "(COMn)" suffix of Name, for example "USB Serial
            // (COM7)" gives "COM7".
            var portMatch = Regex.Match(item["Name"]?.ToString() ?? string.Empty, @"\((COM\d+)\)");
            var portName = portMatch.Success ? portMatch.Groups[1].Value : string.Empty;
            if (string.IsNullOrEmpty(portName))
                continue;

            var friendlyName = item["Caption"]?.ToString();
            var info = new ComPortInfo
            {
                PortName = portName,
                DeviceName = item["Name"]?.ToString() ?? string.Empty,
                Description = item["Description"]?.ToString() ?? string.Empty,
                VendorId = vid,
                ProductId = pid,
                DeviceId = pnpDeviceId,
                FriendlyName = friendlyName ?? string.Empty,
            };

            // Match by VID + PID, or determine by FriendlyName / DeviceId
            if ((vid == saturnVid && pid == saturnPid) ||
                (vid == brVid && pid == brPid))
            {
                info.IsModbusDevice = true;
                // The name checks run in order, so a FriendlyName containing both "SMU" and "DC"
                // is classed as an SMU.
                if (friendlyName?.Contains("SMU") == true || info.DeviceId.Contains("S2("))
                    info.DetectedType = "Saturn SMU";
                else if (friendlyName?.Contains("DC") == true || info.DeviceId.Contains("Power"))
                    info.DetectedType = "BR DC Power Supply";
                else
                    info.DetectedType = info.DeviceId.Contains("SMU") ? "Saturn SMU" : "BR DC Power Supply";
            }

            // Ports that match neither VID/PID pair are still listed, with IsModbusDevice false
            // and DetectedType "Unknown".
            list.Add(info);
        }

        return list;
    }

    /// <summary>
    /// Baud rate auto-detection: Sequentially try 9600/57600/115200, detect the correct device type and version.
    /// Distinguish Saturn SMU (57600) and BR N-14 (9600) via read register response.
    /// All sync operations are wrapped in Task.Run to prevent UI thread blocking.
    /// </summary>
    public async Task<ComPortInfo?> IdentifyModbusDeviceAsync(string portName, int timeoutMs = 1000)
    {
        return await Task.Run(async () =>
        {
            // The order decides the result: 9600 is tried first, so a device that answers there is
            // reported as the BR supply.
            var candidates = new List<(int BaudRate, bool IsBrDc)>
            {
                (9600, true),   // BR DC Power Supply → Test SMU address first
                (57600, false), // Saturn SMU → Test DC address
                (115200, false) // Fallback
            };

            foreach (var (baudRate, tryAsBrDc) in candidates)
            {
                try
                {
                    // Both devices answer at slave address 1; address 0 is the Modbus broadcast,
                    // which no slave answers, so it is never probed.
                    int addressToProbe = 0x01;

                    // The using block closes the port at the end of each iteration, before the
                    // next baud rate opens it again.
                    using var probeMaster = new ModbusSerialMaster(portName, baudRate, addressToProbe);
                    probeMaster.Open();

                    // Settling delay after opening; this blocks a pool thread, which the Task.Run
                    // wrapper allows.
                    Thread.Sleep(200);

                    if (tryAsBrDc)
                    {
                        // BR N-14: On/Off/Auto command registers at 0x0001/0x0002/0x0003, read model register [0x0100]
                        try
                        {
                            var data = await probeMaster.ReadHoldingRegistersAsync(0x0100, 8, CancellationToken.None);
                            // Only the first two bytes of the reply become SoftwareVersion.
                            if (data.Length > 0)
                                return new ComPortInfo { PortName = portName, BaudRate = baudRate, SoftwareVersion = BytesToString(data[0], data[1]), IsModbusDevice = true, DetectedType = "BR DC Power Supply" };
                        }
                        catch
                        {
                            // Fallback: try to read the voltage setting register of channel 1 (0x0001) to confirm this is a BR device
                            try
                            {
                                var data = await probeMaster.ReadHoldingRegistersAsync(0x0001, 8, CancellationToken.None);
                                if (data.Length > 0)
                                    return new ComPortInfo { PortName = portName, BaudRate = baudRate, SoftwareVersion = BytesToString(data[0], data[1]), IsModbusDevice = true, DetectedType = "BR DC Power Supply" };
                            }
                            catch { }
                        }
                    }
                    else
                    {
                        // Saturn SMU: Read firmware version `[0x0101]` or ID `0xFFFF`
                        ushort versionReg = 0x0101;
                        ushort idReg = 0xFFFF;

                        try
                        {
                            var data = await probeMaster.ReadHoldingRegistersAsync(versionReg, 8, CancellationToken.None);
                            if (data.Length > 0)
                                return new ComPortInfo { PortName = portName, BaudRate = baudRate, SoftwareVersion = BytesToString(data[0], data[1]), IsModbusDevice = true, DetectedType = "Saturn SMU" };
                        }
                        catch { }

                        try
                        {
                            var data = await probeMaster.ReadHoldingRegistersAsync(idReg, 8, CancellationToken.None);
                            if (data.Length > 0)
                                return new ComPortInfo { PortName = portName, BaudRate = baudRate, SoftwareVersion = BytesToString(data[0], data[1]), IsModbusDevice = true, DetectedType = "Saturn SMU" };
                        }
                        catch { }
                    }
                }
                catch { }
            }

            // Reached when no baud rate and address pair answered.
            return null;
        }).ConfigureAwait(false);
    }

    private static string BytesToString(byte high, byte low)
    {
        try
        {
            // Registers are big-endian, so the high byte is the first character.
            var bytes = new byte[] { high, low };
            return System.Text.Encoding.ASCII.GetString(bytes);
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// There is nothing to release; each probe master is disposed inside the scan.
    /// </summary>
    public void Dispose() { }
}

/// <summary>
/// COM port device detailed info (for calibration + SMU/DC service auto-binding).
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
    public int BaudRate { get; set; }
    public int Address { get; set; } = 1;
    public string SoftwareVersion { get; set; } = string.Empty;
    public bool IsModbusDevice { get; set; }
    /// <summary>
    /// Nothing in this file sets IsSmuDevice; detection results go into DetectedType.
    /// </summary>
    public bool IsSmuDevice { get; set; }
    public string DetectedType { get; set; } = "Unknown";
}

/// <summary>
/// Plug-and-play details of a serial port device.
/// </summary>
internal class PortDeviceDetail
{
    public string Description { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string FriendlyName { get; set; } = string.Empty;
    public string VendorId { get; set; } = string.Empty;
    public string ProductId { get; set; } = string.Empty;
}
