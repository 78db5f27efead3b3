/*
 * Drives a single-channel DC supply over a Modbus serial link. Each setter first updates the local
 * DcChannelState, then builds a frame with ModbusTransport and sends it through ModbusPortSender.
 * A one-slot semaphore serializes every send so frames from concurrent calls never interleave.
 * Configure forwards port settings to the transport. ConnectAsync opens the transport and, like a
 * power toggle, then sends the execute frame.
 */
using System.Collections.ObjectModel;
using ChipViewer.Core.Models;
using ChipViewer.Core.Services;

namespace ChipViewer.Infrastructure.Modbus;

/// <summary>
/// Modbus 串口 DC 电源服务（P(3) 单通道）。
///
/// 数值缩放：×10000 (2 bytes u16 BE)
/// </summary>
public class ModbusDcService : IDcService
{
    private readonly ModbusPortSender _portSender;
    private readonly ModbusTransport _transport;
    private readonly ObservableCollection<DcChannelState> _channels;
    /// <summary>
    /// Initial and maximum count of 1: at most one frame send is in progress across all methods.
    /// </summary>
    private readonly SemaphoreSlim _commandLock = new(1, 1);

    public ModbusDcService(ModbusPortSender portSender, ModbusTransport transport)
    {
        _portSender = portSender;
        _transport = transport;
        _channels = new ObservableCollection<DcChannelState>
        {
            new DcChannelState { Name = "P(3)", Level = 3.3, Compliance = 0.7 }
        };
    }

    public bool PowerOn { get; internal set; }
    public ObservableCollection<DcChannelState> Channels => _channels;
    /// <summary>
    /// Connection state comes from the transport, while PowerOn is only tracked locally.
    /// </summary>
    public bool IsConnected => _transport.IsConnected;

    /// <summary>
    /// The transport takes baud rate before slave address, so the arguments are reordered here.
    /// </summary>
    public void Configure(string portName, int slaveAddress = 1, int baudRate = 9600)
        => _transport.Configure(portName, baudRate, slaveAddress);

    public async Task ConnectAsync(CancellationToken ct = default)
    {
        _transport.Open();
        await ExecuteCommandAsync(ct);
    }

    public async Task DisconnectAsync(CancellationToken ct = default)
    {
        // PowerOn is cleared locally and no power-off frame is sent before the port closes.
        PowerOn = false;
        _transport.Close();
        await Task.CompletedTask;
    }

    public async Task TogglePowerAsync(bool on, CancellationToken ct = default)
    {
        // A request for the current state returns without sending. PowerOn is set before awaiting
        // the lock, so a concurrent second call with the same value also returns early.
        if (PowerOn == on) return;
        PowerOn = on;
        await _commandLock.WaitAsync(ct);
        try
        {
            // 通道控制：开 Cmd='E'(0x45)，关 Cmd='F'(0x46)
            var payload = new byte[] { (byte)(on ? 0x45 : 0x46), 0x00, 0x02 };
            // Uses isXmodem: true, unlike the setpoint frames below, which take BuildMasterFrame's
            // default.
            var frame = _transport.BuildMasterFrame(payload, isXmodem: true);
            await _portSender.SendFrameAsync(frame, ct);
        }
        finally { _commandLock.Release(); }
        // Runs after the lock is released because ExecuteCommandAsync takes the same semaphore,
        // which is not reentrant; calling it inside the try would wait forever.
        await ExecuteCommandAsync(ct);
    }

    public async Task SetChannelAsync(string channelName, double voltage, double currentLimit, CancellationToken ct = default)
    {
        // Sends two separate frames, voltage first. Each takes the lock on its own, so another
        // command can run between them.
        await SetVoltageAsync(channelName, voltage, ct);
        await SetCurrentAsync(channelName, currentLimit, ct);
    }

    public async Task SetVoltageAsync(string channelName, double voltage, CancellationToken ct = default)
    {
        // Only "P(3)", in any case, is accepted; other names return without error and send no
        // frame.
        if (!string.Equals(channelName, "P(3)", StringComparison.OrdinalIgnoreCase)) return;
        // The local level changes before the send, so it stays updated even if sending fails or is
        // cancelled.
        _channels[0].Level = voltage;

        await _commandLock.WaitAsync(ct);
        try
        {
            // Scaling example: 3.3 becomes 33000, which is 0x80E8, sent as 0x80 then 0x E8. Only
            // the low 16 bits are kept, so values from 0 to 6.5535 are carried intact.
            var scaled = (int)Math.Round(voltage * 10000);
            // Four fixed leading bytes, then the scaled value high byte first.
            var payload = new byte[] { 0x3F, 0x02, 0x72, 0x00,
                                        (byte)((scaled >> 8) & 0xFF), (byte)(scaled & 0xFF) };
            var frame = _transport.BuildMasterFrame(payload);
            await _portSender.SendFrameAsync(frame, ct);
        }
        finally { _commandLock.Release(); }
    }

    public async Task SetCurrentAsync(string channelName, double current, CancellationToken ct = default)
    {
        if (!string.Equals(channelName, "P(3)", StringComparison.OrdinalIgnoreCase)) return;
        _channels[0].Compliance = current;

        await _commandLock.WaitAsync(ct);
        try
        {
            // Same ×10000 scaling: 0.7 becomes 7000, which is 0x1B58, sent as 0x1B then 0x58.
            var scaled = (int)Math.Round(current * 10000);
            // Differs from the voltage frame only in the second and third header bytes.
            var payload = new byte[] { 0x3F, 0x03, 0x70, 0x00,
                                        (byte)((scaled >> 8) & 0xFF), (byte)(scaled & 0xFF) };
            var frame = _transport.BuildMasterFrame(payload);
            await _portSender.SendFrameAsync(frame, ct);
        }
        finally { _commandLock.Release(); }
    }

    public Task StartChannelAsync(string channelName, CancellationToken ct = default)
    {
        if (!string.Equals(channelName, "P(3)", StringComparison.OrdinalIgnoreCase)) return Task.CompletedTask;
        // Delegates to TogglePowerAsync, so starting a channel that is already powered sends
        // nothing.
        return TogglePowerAsync(true, ct);
    }

    public Task StopChannelAsync(string channelName, CancellationToken ct = default)
    {
        if (!string.Equals(channelName, "P(3)", StringComparison.OrdinalIgnoreCase)) return Task.CompletedTask;
        return TogglePowerAsync(false, ct);
    }

    public async Task ExecuteCommandAsync(CancellationToken ct = default)
    {
        await _commandLock.WaitAsync(ct);
        try
        {
            // An empty payload, so the frame holds only what BuildMasterFrame adds around it.
            var frame = _transport.BuildMasterFrame(Array.Empty<byte>(), isXmodem: true);
            await _portSender.SendFrameAsync(frame, ct);
        }
        finally { _commandLock.Release(); }
    }

    public void Dispose()
    {
        // Releases the lock and the sender; the transport is not disposed here.
        _commandLock.Dispose();
        _portSender.Dispose();
    }
}
