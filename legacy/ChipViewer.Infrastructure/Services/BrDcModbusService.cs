/*
 * Drives a four-channel DC supply over Modbus RTU. ConnectAsync probes COM1 through
 * ComPortScannerService, opens a ModbusSerialMaster with the probed port, baud rate and slave
 * address, and then rebuilds the channel list. The setter methods find a channel by name and turn
 * volts or amps into millivolt or milliamp register values. Every register write goes through
 * WriteRegisterAsync, which holds a one-slot semaphore so only one serial transaction runs at a
 * time. The setter and channel methods call EnsureConnected first, which throws
 * InvalidOperationException when no open master exists.
 */
using System;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ChipViewer.Core.Models;
using ChipViewer.Core.Services;

namespace ChipViewer.Infrastructure.Services;

/// <summary>
/// BR N-14 series DC power supply serial Modbus RTU implementation.
/// 9600 bps serial port, standard Modbus frame (address + function code + data + CRC).
/// All sync operations are wrapped in Task.Run to prevent UI thread blocking; all serial read/write operations serialize access via SemaphoreSlim.
/// </summary>
public class BrDcModbusService : IDcService, IDisposable
{
    private readonly ComPortScannerService _scanner = new();
    /// <summary>
    /// WriteRegisterAsync awaits this one-slot semaphore, so concurrent callers queue up instead of
    /// interleaving frames on the port.
    /// </summary>
    private readonly SemaphoreSlim _serialLock = new(1, 1);
    private ModbusSerialMaster? _modbusMaster;
    private bool _isDisposed;

    private ObservableCollection<DcChannelState> _channels = new();
    public ObservableCollection<DcChannelState> Channels => _channels;

    /// <summary>
    /// True whenever a master object exists, even a closed one; EnsureConnected also checks IsOpen.
    /// </summary>
    public bool IsConnected => _modbusMaster != null;
    public bool PowerOn { get; private set; }

    public async Task ConnectAsync(CancellationToken ct = default)
    {
        // Returns early when an open master already exists, so a second call neither reprobes the
        // port nor resets the channels.
        if (_modbusMaster?.IsOpen == true) return;

        // Probe the serial port (9600 bps)
        var device = await _scanner.IdentifyModbusDeviceAsync("COM1", 1000).ConfigureAwait(false);
        if (device == null || !device.IsModbusDevice)
            throw new InvalidOperationException("BR DC power supply device not detected");

        // The slave address comes from the probe result; ComPortInfo defaults it to 1 and the
        // probe does not set it.
        _modbusMaster = new ModbusSerialMaster(device.PortName, device.BaudRate, device.Address);
        _modbusMaster.Open();

        // Initialize channel states
        await InitChannelsAsync().ConfigureAwait(false);
    }

    public async Task DisconnectAsync(CancellationToken ct = default)
    {
        // After this, IsConnected is false and every setter throws until ConnectAsync runs again.
        _modbusMaster?.Close();
        _modbusMaster = null;
        await Task.CompletedTask.ConfigureAwait(false);
    }

    #region IDcService Implementation

    public Task SetVoltageAsync(string channelName, double voltage, CancellationToken ct = default)
    {
        EnsureConnected();
        // The lookup is an exact, case-sensitive match on the names built by InitChannelsAsync,
        // "CH1" to "CH4".
        var ch = _channels.FirstOrDefault(c => c.Name == channelName);
        if (ch == null) throw new ArgumentException($"Channel not found: {channelName}");

        // BR series: register address = channel number, value = mV, rounded to the nearest mV
        return WriteRegisterAsync((ushort)ch.Id, (ushort)Math.Round(voltage * 1000), ct);
    }

    public Task SetCurrentAsync(string channelName, double current, CancellationToken ct = default)
    {
        EnsureConnected();
        var ch = _channels.FirstOrDefault(c => c.Name == channelName);
        if (ch == null) throw new ArgumentException($"Channel not found: {channelName}");

        // Current limits sit eight registers above the channel's voltage register, so CH2 at 0.5 A
        // writes 500 to register 10.
        return WriteRegisterAsync((ushort)(ch.Id + 8), (ushort)Math.Round(current * 1000), ct);
    }

    public async Task SetChannelAsync(string channelName, double voltage, double currentLimit, CancellationToken ct = default)
    {
        EnsureConnected();
        var ch = _channels.FirstOrDefault(c => c.Name == channelName);
        if (ch == null) throw new ArgumentException($"Channel not found: {channelName}");

        // Voltage is written before the current limit as two separate locked writes, so another
        // caller's write can fall between them.
        await SetVoltageAsync(channelName, voltage, ct).ConfigureAwait(false);
        await SetCurrentAsync(channelName, currentLimit, ct).ConfigureAwait(false);
    }

    public Task TogglePowerAsync(bool on, CancellationToken ct = default)
    {
        EnsureConnected();
        // PowerOn is set before the write completes, so it shows the requested state even if the
        // write then fails.
        PowerOn = on;
        // BR series output control register 0x001B (registers 1..4 are the channel voltages):
        // 0x0001 = on, 0x0000 = off
        return WriteRegisterAsync(0x001B, (ushort)(on ? 1 : 0), ct);
    }

    public async Task StartChannelAsync(string channelName, CancellationToken ct = default)
    {
        EnsureConnected();
        var ch = _channels.FirstOrDefault(c => c.Name == channelName);
        if (ch == null) return;

        // Only the cached status changes; no register is written.
        ch.Status = "On";
        await Task.CompletedTask.ConfigureAwait(false);
    }

    public Task StopChannelAsync(string channelName, CancellationToken ct = default)
    {
        EnsureConnected();
        var ch = _channels.FirstOrDefault(c => c.Name == channelName);
        if (ch == null) return Task.CompletedTask;

        // The readings are zeroed in the cache only; no register is written, so the output stays
        // as it was set.
        ch.Status = "Off";
        ch.Vout = 0;
        ch.Iout = 0;
        return Task.CompletedTask;
    }

    public Task ExecuteCommandAsync(CancellationToken ct = default)
    {
        return Task.CompletedTask;
    }

    #endregion

    private async Task InitChannelsAsync()
    {
        // Clearing on each connect drops any state from an earlier session. The channels get ids 1
        // to 4, which double as their voltage register addresses.
        Channels.Clear();
        for (int i = 1; i <= 4; i++)
        {
            Channels.Add(new DcChannelState
            {
                Id = i,
                Name = $"CH{i}",
                Status = "Off",
                Mode = "C.V"
            });
        }
        await Task.CompletedTask.ConfigureAwait(false);
    }

    private async Task WriteRegisterAsync(ushort address, ushort value, CancellationToken ct)
    {
        EnsureConnected();
        // The cancellation token applies to waiting for the lock; once the lock is held, Task.Run
        // skips the write only if cancellation came before it started.
        await _serialLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await Task.Run(() => _modbusMaster!.WriteSingleRegister((byte)_modbusMaster!.Address, address, value), ct).ConfigureAwait(false);
        }
        finally { _serialLock.Release(); }
    }

    private void EnsureConnected()
    {
        if (_modbusMaster == null || !_modbusMaster.IsOpen)
            throw new InvalidOperationException("BR DC power supply not connected");
    }

    public void Dispose()
    {
        // Closes the port on every call, including repeated ones.
        _ = DisconnectAsync();
        if (_isDisposed) return;
        _isDisposed = true;
        GC.SuppressFinalize(this);
    }
}
