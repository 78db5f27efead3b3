/*
 * Talks Modbus RTU over one serial port to a power supply presented as a single channel "DC1".
 * ConnectAsync opens the port, switches the device to remote mode and then starts a background
 * poll loop that reads voltage, current and output status into Channels[0]. Set and power commands
 * build a frame, send it and wait for an 8-byte reply under the same lock the poll loop uses.
 * DisconnectAsync cancels polling before sending power-off and local-mode frames. Floats travel as
 * two 16-bit registers with the high word first.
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
/// Drives one Modbus RTU power supply exposed as the single channel "DC1". All traffic is request
/// then reply on one serial port, serialised by _serialLock, so the poll loop and the set commands
/// never interleave frames on the wire.
/// </summary>
public class BrDcModbusService : IDcService, IDisposable
{
    /// <summary>
    /// Created by ConnectAsync and set back to null by a failed connect or by DisconnectAsync;
    /// every frame method assumes it is open.
    /// </summary>
    private SerialPort? _serialPort;
    private bool _isConnected;
    private bool _disposed;

    private readonly string _portName;
    private readonly int _baudRate;
    private readonly int _slaveId;
    /// <summary>
    /// Pause in milliseconds after each poll, so one cycle lasts the read time plus this delay.
    /// </summary>
    private readonly int _readIntervalMs;

    public ObservableCollection<DcChannelState> Channels { get; }

    public bool IsConnected => _isConnected;

    /// <summary>
    /// Changes only after an acknowledged output write, or is reset to false on disconnect; the
    /// poll loop does not update it.
    /// </summary>
    private bool _powerOn;
    public bool PowerOn => _powerOn;
    private bool _isRemoteMode = false;

    private CancellationTokenSource? _readLoopCts;
    /// <summary>
    /// One permit, so at most one request/reply exchange is on the wire at a time.
    /// </summary>
    private readonly SemaphoreSlim _serialLock = new(1, 1);

    /// <summary>
    /// Floats take two registers each, so voltage set occupies 0x0001–0x0002 and current set starts
    /// at 0x0003; 0x001D–0x0022 is one contiguous block that the poll loop reads in a single
    /// request.
    /// </summary>
    private const int REG_VOLTAGE_SET = 0x0001;
    private const int REG_CURRENT_SET = 0x0003;
    private const int REG_OUTPUT_CONTROL = 0x001B;
    private const int REG_VOLTAGE_READ = 0x001D;
    private const int REG_CURRENT_READ = 0x001F;
    private const int REG_OUTPUT_STATUS = 0x0021;
    private const int REG_MODE_SWITCH = 0x0022;

    public BrDcModbusService(string portName = "COM3", int baudRate = 19200,
                          int slaveId = 1, int readIntervalMs = 100)
    {
        _portName = portName;
        _baudRate = baudRate;
        _slaveId = slaveId;
        _readIntervalMs = readIntervalMs;
        // Channels holds exactly one entry, which the poll loop reaches as Channels[0] and the set
        // methods find by the name "DC1".
        Channels = new ObservableCollection<DcChannelState>
        {
            new DcChannelState { Name = "DC1", Voltage = 0, Current = 0, IsRunning = false }
        };
        Console.WriteLine($"[BrDcModbusService] Initialized - Port: {portName}, Baud: {baudRate}, SlaveID: {slaveId}");
    }

    public async Task ConnectAsync(CancellationToken ct = default)
    {
        try
        {
            // 8 data bits, even parity and one stop bit; each blocking read or write on the port
            // gives up after 1000 ms.
            _serialPort = new SerialPort(_portName, _baudRate, Parity.Even, 8, StopBits.One)
            {
                ReadTimeout = 1000,
                WriteTimeout = 1000,
                DtrEnable = true,
                RtsEnable = true
            };
            _serialPort.Open();
            _isConnected = true;

            // Remote mode is set before the poll loop starts, so the mode frame has the port to
            // itself. If the 8-byte reply does not arrive within 500 ms, the TimeoutException
            // reaches the catch below and the connect fails.
            await SetRemoteModeAsync(true, ct);

            _readLoopCts = new CancellationTokenSource();
            // The loop task is not awaited; it ends when its token is cancelled or when the port
            // is found closed or null.
            _ = Task.Run(() => ReadLoopAsync(_readLoopCts.Token));

            Console.WriteLine($"[BrDcModbusService] Connected to {_portName}, switched to remote mode");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BrDcModbusService] Connect failed: {ex.Message}");
            // The port is released, so a failed connect leaves nothing open and shows not connected.
            _serialPort?.Close();
            _serialPort?.Dispose();
            _serialPort = null;
            _isConnected = false;
            throw;
        }
    }

    public async Task DisconnectAsync(CancellationToken ct = default)
    {
        // Polling is cancelled first so its requests do not mix with the power-off and local-mode
        // frames. An in-flight poll read still finishes, as the frames below wait for the serial
        // lock.
        _readLoopCts?.Cancel();

        try
        {
            // TogglePowerAsync throws when the device does not acknowledge; that exception and any
            // mode-switch failure are swallowed, so disconnect always closes the port.
            if (_powerOn)
                await TogglePowerAsync(false, ct);
            await SetRemoteModeAsync(false, ct);
        }
        catch { }

        _serialPort?.Close();
        _serialPort?.Dispose();
        _serialPort = null;
        _isConnected = false;
        // Reset even if the power-off write failed, because the link to the device is gone.
        _powerOn = false;

        Console.WriteLine("[BrDcModbusService] Disconnected");
    }

    public Task SetVoltageAsync(string channelName, double voltage, CancellationToken ct = default)
    {
        // Not connected, an empty name or an unknown channel name makes this a silent no-op.
        if (!_isConnected || string.IsNullOrEmpty(channelName))
            return Task.CompletedTask;

        var channel = Channels.FirstOrDefault(c => c.Name == channelName);
        if (channel == null)
            return Task.CompletedTask;

        // The requested value is stored on the channel before the frame is sent. The write's
        // success flag is not passed back, so a failure shows only in the log from
        // WriteRegistersAsync.
        channel.Voltage = voltage;
        // Example: 12.0 V is 0x41400000 as a float, sent as registers 0x4140 then 0x0000.
        ushort[] registers = FloatToRegisters((float)voltage);
        return WriteRegistersAsync(REG_VOLTAGE_SET, 2, registers, ct);
    }

    public Task SetCurrentAsync(string channelName, double current, CancellationToken ct = default)
    {
        if (!_isConnected || string.IsNullOrEmpty(channelName))
            return Task.CompletedTask;

        var channel = Channels.FirstOrDefault(c => c.Name == channelName);
        if (channel == null)
            return Task.CompletedTask;

        channel.Current = current;
        ushort[] registers = FloatToRegisters((float)current);
        return WriteRegistersAsync(REG_CURRENT_SET, 2, registers, ct);
    }

    public Task SetChannelAsync(string channelName, double voltage, double currentLimit, CancellationToken ct = default)
    {
        // The voltage and current writes are started together. Each takes the serial lock for its
        // frame and reply, so they go out one after the other.
        return Task.WhenAll(
            SetVoltageAsync(channelName, voltage, ct),
            SetCurrentAsync(channelName, currentLimit, ct)
        );
    }

    public async Task TogglePowerAsync(bool on, CancellationToken ct = default)
    {
        if (!_isConnected)
            return;

        ushort value = on ? (ushort)1 : (ushort)0;
        // The local flag changes only once the device acknowledges the write; otherwise the
        // caller gets the failure and PowerOn keeps its old state.
        if (!await WriteSingleRegisterAsync(REG_OUTPUT_CONTROL, value, ct))
            throw new IOException($"Output {(on ? "on" : "off")} was not acknowledged");
        _powerOn = on;
    }

    public async Task StartChannelAsync(string channelName, CancellationToken ct = default)
    {
        var channel = Channels.FirstOrDefault(c => c.Name == channelName);
        if (channel == null) return;

        // IsRunning follows the output state. The stored set-points are sent again only when the
        // output is on.
        channel.IsRunning = _powerOn;
        if (_powerOn)
        {
            // Awaited one after the other, so voltage is written before current.
            await SetVoltageAsync(channelName, channel.Voltage, ct);
            await SetCurrentAsync(channelName, channel.Current, ct);
        }
    }

    public Task StopChannelAsync(string channelName, CancellationToken ct = default)
    {
        var channel = Channels.FirstOrDefault(c => c.Name == channelName);
        if (channel != null)
            channel.IsRunning = false;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Always acts on the single channel "DC1".
    /// </summary>
    public Task ExecuteCommandAsync(CancellationToken ct = default)
    {
        return StartChannelAsync("DC1", ct);
    }

    private async Task SetRemoteModeAsync(bool remote, CancellationToken ct = default)
    {
        ushort value = remote ? (ushort)1 : (ushort)0;

        // The frame is built before the lock is taken because it depends only on the slave id and
        // value.
        byte[] frame = BuildWriteSingleRegisterFrame(REG_MODE_SWITCH, value);
        Console.WriteLine($"[BrDcModbusService] Setting mode: {(remote ? "remote" : "local")}, sending: {BitConverter.ToString(frame)}");

        await _serialLock.WaitAsync(ct);
        try
        {
            // Bytes left from a reply that came too late are dropped, so they are not taken as this
            // request's reply.
            _serialPort!.DiscardInBuffer();
            _serialPort.Write(frame, 0, frame.Length);

            byte[] response = new byte[8];
            int read = await ReadWithTimeoutAsync(response, 0, 8, 500, ct);
            if (read >= 8)
            {
                Console.WriteLine($"[BrDcModbusService] Mode response: {BitConverter.ToString(response, 0, read)}");
                // Recorded only after a full 8-byte reply; the reply contents are not checked.
                _isRemoteMode = remote;
            }
            else
            {
                Console.WriteLine($"[BrDcModbusService] Mode switch timeout, read {read} bytes");
            }
        }
        finally { _serialLock.Release(); }
    }

    /// <summary>
    /// Modbus function 0x06, whose reply is an 8-byte echo of the request. Success needs the full 8
    /// bytes and a matching slave id and function code. The CRC and echoed value are not compared,
    /// and an exception reply from the device fails the match.
    /// </summary>
    private async Task<bool> WriteSingleRegisterAsync(ushort address, ushort value, CancellationToken ct = default)
    {
        await _serialLock.WaitAsync(ct);
        try
        {
            byte[] frame = BuildWriteSingleRegisterFrame(address, value);
            _serialPort!.DiscardInBuffer();
            _serialPort.Write(frame, 0, frame.Length);

            byte[] response = new byte[8];
            int read = await ReadWithTimeoutAsync(response, 0, 8, 500, ct);

            return read >= 8 && frame[0] == response[0] && frame[1] == response[1];
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BrDcModbusService] Write register {address:X4} failed: {ex.Message}");
            // A timeout or port error becomes false after logging, but a cancellation while
            // waiting for the lock is thrown from WaitAsync before the try.
            return false;
        }
        finally { _serialLock.Release(); }
    }

    /// <summary>
    /// Modbus function 0x10. The reply echoes slave, function, start address and register count, 8
    /// bytes in all, and only its first two bytes are compared with the request.
    /// </summary>
    private async Task<bool> WriteRegistersAsync(ushort address, int registerCount, ushort[] values, CancellationToken ct = default)
    {
        await _serialLock.WaitAsync(ct);
        try
        {
            byte[] frame = BuildWriteMultipleRegistersFrame(address, registerCount, values);
            _serialPort!.DiscardInBuffer();
            _serialPort.Write(frame, 0, frame.Length);

            byte[] response = new byte[8];
            int read = await ReadWithTimeoutAsync(response, 0, 8, 500, ct);

            return read >= 8 && frame[0] == response[0] && frame[1] == response[1];
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BrDcModbusService] Write registers {address:X4} failed: {ex.Message}");
            return false;
        }
        finally { _serialLock.Release(); }
    }

    private async Task ReadLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                // A disconnect that closed or nulled the port ends the loop even without
                // cancellation.
                if (_serialPort == null || !_serialPort.IsOpen)
                {
                    break;
                }

                // Reads six registers from 0x001D: voltage (2), current (2), output status (1) and
                // the remote/local mode switch (1). The status shown is the output status, index 4
                // equal to 1 meaning the output is on.
                ushort[]? values = await ReadRegistersAsync(REG_VOLTAGE_READ, 6, token);
                if (values != null && values.Length >= 6)
                {
                    float voltage = RegistersToFloat(values[0], values[1]);
                    float current = RegistersToFloat(values[2], values[3]);
                    // Any status value other than 1, including unexpected codes, is shown as
                    // STANDBY.
                    bool isOn = values[4] == 1;

                    var channel = Channels[0];
                    channel.ActualVoltage = voltage;
                    channel.ActualCurrent = current;
                    channel.Status = isOn ? "OUTPUT" : "STANDBY";
                }
            }
            catch (OperationCanceledException)
            {
                // Raised when the lock wait is cancelled; a cancel during the delay below instead
                // escapes the loop and ends the discarded task.
                break;
            }
            catch (TimeoutException)
            {
            }
            catch (Exception)
            {
            }

            await Task.Delay(_readIntervalMs, token);
        }
    }

    private async Task<ushort[]?> ReadRegistersAsync(ushort address, int count, CancellationToken ct = default)
    {
        await _serialLock.WaitAsync(ct);
        try
        {
            byte[] frame = BuildReadRegistersFrame(address, count);
            _serialPort!.DiscardInBuffer();
            _serialPort.Write(frame, 0, frame.Length);

            byte[] response = new byte[256];
            // The read waits for the whole reply, even one that arrives split, and is not cut short
            // by cancellation, so no part of the reply is left to meet the next request. A
            // six-register reply needs 3 + 12 + 2 = 17 bytes.
            int read = await ReadWithTimeoutAsync(response, 0, 5 + count * 2, 1000, CancellationToken.None);

            // ReadWithTimeoutAsync returns only after the full 5 + 2 × count bytes arrive. A short
            // reply, such as a 5-byte exception frame, times out after 1000 ms and ends as null in
            // the catch.
            if (read < 5) return null;

            int bytesCount = response[2];
            // The byte-count field must equal 2 × count (12 for six registers), otherwise the
            // reply is treated as not understood.
            if (bytesCount != count * 2) return null;

            var values = new ushort[count];
            for (int i = 0; i < count; i++)
            {
                // Each register is big-endian: bytes 0x41, 0x40 give 0x4140.
                values[i] = (ushort)((response[3 + i * 2] << 8) | response[4 + i * 2]);
            }
            return values;
        }
        catch
        {
            return null;
        }
        finally { _serialLock.Release(); }
    }

    /// <summary>
    /// Function 0x03, with address and count big-endian and the CRC low byte first. Example:
    /// address 0x001D, count 6 gives slave, 03, 00, 1D, 00, 06, then two CRC bytes.
    /// </summary>
    private byte[] BuildReadRegistersFrame(ushort address, int count)
    {
        byte[] frame = new byte[8];
        frame[0] = (byte)_slaveId;
        frame[1] = 0x03;
        frame[2] = (byte)(address >> 8);
        frame[3] = (byte)(address & 0xFF);
        frame[4] = (byte)(count >> 8);
        frame[5] = (byte)(count & 0xFF);
        ushort crc = CalculateCrc(frame, 6);
        frame[6] = (byte)(crc & 0xFF);
        frame[7] = (byte)(crc >> 8);
        return frame;
    }

    private byte[] BuildWriteSingleRegisterFrame(ushort address, ushort value)
    {
        byte[] frame = new byte[8];
        frame[0] = (byte)_slaveId;
        frame[1] = 0x06;
        frame[2] = (byte)(address >> 8);
        frame[3] = (byte)(address & 0xFF);
        frame[4] = (byte)(value >> 8);
        frame[5] = (byte)(value & 0xFF);
        ushort crc = CalculateCrc(frame, 6);
        frame[6] = (byte)(crc & 0xFF);
        frame[7] = (byte)(crc >> 8);
        return frame;
    }

    /// <summary>
    /// Layout: slave, 0x10, address (2), count (2), byte count, data, CRC (2), so the frame is 9 +
    /// 2 × count bytes, 13 for one float. values must hold at least count entries.
    /// </summary>
    private byte[] BuildWriteMultipleRegistersFrame(ushort address, int count, ushort[] values)
    {
        int dataLen = count * 2;
        byte[] frame = new byte[9 + dataLen];
        frame[0] = (byte)_slaveId;
        frame[1] = 0x10;
        frame[2] = (byte)(address >> 8);
        frame[3] = (byte)(address & 0xFF);
        frame[4] = (byte)(count >> 8);
        frame[5] = (byte)(count & 0xFF);
        // One byte, so the frame holds at most 127 registers.
        frame[6] = (byte)dataLen;
        for (int i = 0; i < count; i++)
        {
            frame[7 + i * 2] = (byte)(values[i] >> 8);
            frame[8 + i * 2] = (byte)(values[i] & 0xFF);
        }
        ushort crc = CalculateCrc(frame, frame.Length - 2);
        frame[frame.Length - 2] = (byte)(crc & 0xFF);
        frame[frame.Length - 1] = (byte)(crc >> 8);
        return frame;
    }

    /// <summary>
    /// Modbus CRC-16: start value 0xFFFF and the reflected polynomial 0xA001, run over the first
    /// length bytes. The caller puts the low byte first.
    /// </summary>
    private ushort CalculateCrc(byte[] data, int length)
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
        return crc;
    }

    private ushort[] FloatToRegisters(float value)
    {
        // Assumes a little-endian host, so bytes[3] is the float's most significant byte and lands
        // in the first register's high byte.
        byte[] bytes = BitConverter.GetBytes(value);
        return new ushort[]
        {
            (ushort)((bytes[3] << 8) | bytes[2]),
            (ushort)((bytes[1] << 8) | bytes[0])
        };
    }

    /// <summary>
    /// The inverse of FloatToRegisters: reg1 is the high word. Example: 0x4140, 0x0000 gives 12.0.
    /// </summary>
    private float RegistersToFloat(ushort reg1, ushort reg2)
    {
        byte[] bytes = new byte[4];
        bytes[3] = (byte)(reg1 >> 8);
        bytes[2] = (byte)(reg1 & 0xFF);
        bytes[1] = (byte)(reg2 >> 8);
        bytes[0] = (byte)(reg2 & 0xFF);
        return BitConverter.ToSingle(bytes, 0);
    }

    private async Task<int> ReadWithTimeoutAsync(byte[] buffer, int offset, int count, int timeoutMs, CancellationToken ct)
    {
        // The timeout covers the whole reply rather than each byte, and the caller's token can end
        // the wait sooner.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeoutMs);

        try
        {
            // Takes only the bytes already buffered until count have arrived, so a reply split
            // across reads is read whole and no read is left pending to consume a later reply.
            int read = 0;
            while (read < count)
            {
                // The port is checked every 10 ms. Each read takes at most what is buffered, so
                // Read does not block waiting for bytes.
                int available = _serialPort!.BytesToRead;
                if (available > 0)
                    read += _serialPort.Read(buffer, offset + read, Math.Min(available, count - read));
                else
                    await Task.Delay(10, timeoutCts.Token);
            }
            // Equals count whenever the method returns normally; a shortfall always ends in the
            // TimeoutException below.
            return read;
        }
        catch (OperationCanceledException)
        {
            // Cancellation through the caller's token is also reported as a timeout here.
            throw new TimeoutException($"Read timeout after {timeoutMs}ms");
        }
    }

    public void Dispose()
    {
        // A second call does nothing. The first call blocks on DisconnectAsync until the power-off
        // and local-mode frames are done.
        if (_disposed) return;
        _disposed = true;
        DisconnectAsync().Wait();
        _serialPort?.Dispose();
    }
}
