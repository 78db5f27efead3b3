#pragma warning disable CA1416
using System;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ChipViewer.Core.Models;
using ChipViewer.Core.Services;

namespace ChipViewer.Infrastructure.Modbus
{
    public class ModbusDcService : IDcService
    {
        /// <summary>
        /// Null until ConnectAsync opens a port, and set back to null when connecting fails and on
        /// DisconnectAsync; every Modbus helper throws while it is null.
        /// </summary>
        private SerialPort? _serialPort;
        private bool _isConnected = false;
        /// <summary>
        /// Mirrors the last output state written to REG_OUTPUT; ExecuteCommandAsync uses it for its
        /// mode fallback and DisconnectAsync to decide whether to switch output off first.
        /// </summary>
        private bool _powerOn = false;
        /// <summary>
        /// The only channel; Channels wraps this same object, so changes made here reach anything
        /// bound to Channels.
        /// </summary>
        private readonly DcChannelState _channel1;

        /// <summary>
        /// Defaults used by ConnectAsync unless Configure is called first; a new value takes effect
        /// only at the next ConnectAsync.
        /// </summary>
        private string _portName = "COM1";
        private int _slaveAddress = 1;
        private int _baudRate = 9600;

        /// <summary>
        /// Serialises every request and its reply, so the chart poll and a panel command never
        /// interleave on the port and one request's DiscardInBuffer never drops another's reply.
        /// </summary>
        private readonly SemaphoreSlim _commandLock = new(1, 1);

        // ---- 寄存器映射 ----
        private const int REG_REMOTE_MODE = 0x0000;
        /// <summary>
        /// The V set and A set values each span two registers holding one float, so A set sits at V
        /// set + 2 and a four-register read from V set returns both; V out and A out are laid out
        /// the same way.
        /// </summary>
        private const int REG_V_SET = 0x0001;
        private const int REG_A_SET = 0x0003;
        private const int REG_OUTPUT = 0x0005;
        private const int REG_V_OUT = 0x0006;
        private const int REG_A_OUT = 0x0008;
        private const int REG_CVCC = 0x000A;

        public ObservableCollection<DcChannelState> Channels { get; }
        public bool PowerOn => _powerOn;
        public bool IsConnected => _isConnected;

        public ModbusDcService()
        {
            _channel1 = new DcChannelState
            {
                Name = "CH1",
                Voltage = 0,
                Current = 0,
                ActualVoltage = 0,
                ActualCurrent = 0,
                IsRunning = false,
                IsConnected = false,
                Status = "STANDBY"
            };

            Channels = new ObservableCollection<DcChannelState> { _channel1 };
        }

        public void Configure(string portName, int slaveAddress = 1, int baudRate = 9600)
        {
            _portName = portName;
            _slaveAddress = slaveAddress;
            _baudRate = baudRate;
        }

        public async Task ConnectAsync(CancellationToken ct = default)
        {
            try
            {
                // Normalises the port name: COM numbers of 10 and above get the \\.\ device prefix
                // and lower ones are used bare, e.g. COM12 becomes \\.\COM12 and COM3 stays COM3.
                string portName = _portName;
                if (portName.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
                {
                    var comMatch = System.Text.RegularExpressions.Regex.Match(portName, @"(COM\d+)");
                    if (comMatch.Success)
                    {
                        int comNum = int.Parse(comMatch.Groups[1].Value.Substring(3));
                        if (comNum >= 10)
                            portName = @"\\.\" + comMatch.Groups[1].Value;
                        else
                            portName = comMatch.Groups[1].Value;
                    }
                }

                // The reverse case: a prefixed name below 10 loses its prefix, e.g. \\.\COM5
                // becomes COM5; the seven characters skipped are the prefix plus COM.
                if (portName.StartsWith(@"\\.\COM", StringComparison.OrdinalIgnoreCase))
                {
                    var portPart = portName.Substring(7);
                    if (int.TryParse(portPart, out var portNum) && portNum < 10)
                    {
                        portName = portName.Substring(4);
                    }
                }

                Console.WriteLine($"[ModbusDC] 使用端口名: {portName}");

                // A port left from an earlier connect is closed and disposed before the new one
                // replaces it; a failing Close is swallowed so Dispose still runs.
                if (_serialPort != null)
                {
                    try { if (_serialPort.IsOpen) _serialPort.Close(); } catch { }
                    _serialPort.Dispose();
                }

                // 从站设备要求 8-N-1, 与电脑匹配才能通讯
                _serialPort = new SerialPort(portName, _baudRate, Parity.None, 8, StopBits.One)
                {
                    ReadTimeout = 1000,
                    WriteTimeout = 1000,
                    ReceivedBytesThreshold = 1
                };

                _serialPort.Open();
                // Set as soon as the port is open, because ExecuteCommandAsync in the refresh
                // below returns at once while this is false.
                _isConnected = true;
                Console.WriteLine($"[ModbusDC] 串口 {portName} 已打开");

                await Task.Delay(500);

                // 【关键】切换到远程模式 (LOCK灯亮) — 失败不中断连接, 因为设备可能已经是远程模式
                bool remoteModeOk = false;
                int retry = 0;
                // Up to three attempts, each writing 1 to the remote-mode register and reading it
                // back; only a read-back of exactly 1 counts. A 500 ms pause follows only a thrown
                // error on the first two attempts, while a wrong read-back retries at once.
                while (retry < 3 && !remoteModeOk)
                {
                    try
                    {
                        Console.WriteLine($"[ModbusDC] 切换到远程模式 (尝试 {retry + 1}/3)...");
                        await WriteRegisterAsync(REG_REMOTE_MODE, 0x0001, default);
                        var val = await ReadRegisterAsync(REG_REMOTE_MODE, 0x03, default);
                        if (val == 0x0001)
                        {
                            remoteModeOk = true;
                            Console.WriteLine("[ModbusDC] ✓ 远程模式切换成功 (LOCK灯应亮起)");
                        }
                        else
                        {
                            Console.WriteLine($"[ModbusDC] ✗ 远程模式确认失败, 读回值={val}, 重试...");
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[ModbusDC] ✗ 远程模式切换失败: {ex.Message}, 重试...");
                        if (retry < 2) await Task.Delay(500);
                    }
                    retry++;
                }

                // Failing remote mode still leaves the port open and the channel marked connected;
                // only Status tells the two cases apart.
                if (!remoteModeOk)
                {
                    Console.WriteLine($"[ModbusDC] ⚠⚠⚠ 远程模式切换失败! LOCK灯不会亮起.");
                    Console.WriteLine($"[ModbusDC] 请检查: 1)设备是否上电 2)COM端口是否正确 3)地址是否为1 4)前面板REMOTE/LOCAL开关");
                    // 继续连接, 标记为"连接成功但远程模式失败"
                    _channel1.IsConnected = true;
                    _channel1.Status = "连接(远程模式失败)";
                }
                else
                {
                    _channel1.IsConnected = true;
                    _channel1.Status = "已连接";
                }

                Console.WriteLine($"[ModbusDC] 已连接 {portName}, 从站地址 {_slaveAddress}");

                // 连接成功后立即读取一次状态, 刷新显示
                try
                {
                    // Reads back the setpoints (V set and A set, four registers, each float high
                    // word first) and the current state right away so the channel shows real values
                    // after connecting.
                    var set = await ReadRegistersAsync(REG_V_SET, 4, 0x03, ct);
                    _channel1.Voltage = System.Buffers.Binary.BinaryPrimitives.ReadSingleBigEndian(set);
                    _channel1.Current = System.Buffers.Binary.BinaryPrimitives.ReadSingleBigEndian(set.AsSpan(4));
                    // On success this replaces Status with the read mode; if it throws, the catch
                    // below overwrites Status but the connection stays up.
                    await ExecuteCommandAsync(ct);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[ModbusDC] 初始状态刷新失败: {ex.Message}");
                    _channel1.Status = "已连接(状态未知)";
                }
            }
            catch (Exception ex)
            {
                // Every failure from here on, including a failed Open, lands in this catch, so a
                // thrown ConnectAsync leaves the service disconnected with no port.
                _channel1.Status = $"连接失败: {ex.Message}";
                _channel1.IsConnected = false;
                _isConnected = false;
                _serialPort?.Close();
                _serialPort?.Dispose();
                _serialPort = null;
                Console.WriteLine($"[ModbusDC] 连接失败: {ex.Message}");
                throw;
            }
        }

        public async Task DisconnectAsync(CancellationToken ct = default)
        {
            try
            {
                // Output is switched off before remote mode is released, and a failure in either
                // step is logged rather than thrown.
                if (_powerOn) await TogglePowerAsync(false, ct);
                if (_isConnected && _serialPort != null)
                    await WriteRegisterAsync(REG_REMOTE_MODE, 0x0000, ct);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ModbusDC] 断开失败: {ex.Message}");
            }
            finally
            {
                // This cleanup runs even if a write above fails, so the port is released and the
                // flags are cleared.
                _serialPort?.Close();
                _serialPort?.Dispose();
                _serialPort = null;
                _isConnected = false;
                _powerOn = false;
                _channel1.IsConnected = false;
                _channel1.IsRunning = false;
                _channel1.Status = "已断开";
            }
        }

        public async Task TogglePowerAsync(bool on, CancellationToken ct = default)
        {
            // Only the port write can fail here; if it throws, _powerOn and the channel keep their
            // previous values.
            if (!_isConnected) throw new InvalidOperationException("电源未连接");
            await WriteRegisterAsync(REG_OUTPUT, on ? (ushort)0x0001 : (ushort)0x0000, ct);
            _powerOn = on;
            _channel1.IsRunning = on;
            if (on)
                _channel1.Status = "OUTPUT ON";
            else
                _channel1.Status = "STANDBY";
        }

        public async Task SetChannelAsync(string channelName, double voltage, double currentLimit, CancellationToken ct = default)
        {
            if (!_isConnected) throw new InvalidOperationException("电源未连接");
            // Only the name CH1 is acted on; any other name returns with nothing written.
            if (channelName == "CH1")
            {
                // The value is narrowed to a 32-bit float and its bytes put in big-endian order,
                // e.g. 12.0 gives 41-40-00-00, which WriteFloatAsync sends as given.
                var vBytes = BitConverter.GetBytes((float)voltage);
                if (BitConverter.IsLittleEndian) Array.Reverse(vBytes);
                Console.WriteLine($"[ModbusDC] 写电压: {voltage}V -> 寄存器{REG_V_SET}, 字节: {BitConverter.ToString(vBytes)}");
                // Voltage is written and stored before the current; if the current write then
                // throws, the device and Voltage keep the new voltage while Current is unchanged.
                await WriteFloatAsync(REG_V_SET, vBytes, ct);
                _channel1.Voltage = voltage;

                var aBytes = BitConverter.GetBytes((float)currentLimit);
                if (BitConverter.IsLittleEndian) Array.Reverse(aBytes);
                Console.WriteLine($"[ModbusDC] 写电流: {currentLimit}A -> 寄存器{REG_A_SET}, 字节: {BitConverter.ToString(aBytes)}");
                await WriteFloatAsync(REG_A_SET, aBytes, ct);
                _channel1.Current = currentLimit;
                
                Console.WriteLine($"[ModbusDC] 参数设置完成: V={voltage}V, A={currentLimit}A");
            }
        }

        public async Task SetVoltageAsync(string channelName, double voltage, CancellationToken ct = default)
        {
            if (!_isConnected) throw new InvalidOperationException("电源未连接");
            if (channelName == "CH1")
            {
                var bytes = BitConverter.GetBytes((float)voltage);
                if (BitConverter.IsLittleEndian) Array.Reverse(bytes);
                await WriteFloatAsync(REG_V_SET, bytes, ct);
                _channel1.Voltage = voltage;
            }
        }

        public async Task SetCurrentAsync(string channelName, double current, CancellationToken ct = default)
        {
            if (!_isConnected) throw new InvalidOperationException("电源未连接");
            if (channelName == "CH1")
            {
                var bytes = BitConverter.GetBytes((float)current);
                if (BitConverter.IsLittleEndian) Array.Reverse(bytes);
                await WriteFloatAsync(REG_A_SET, bytes, ct);
                _channel1.Current = current;
            }
        }

        /// <summary>
        /// Both ignore channelName and switch the whole output through TogglePowerAsync, so both
        /// throw when not connected.
        /// </summary>
        public Task StartChannelAsync(string channelName, CancellationToken ct = default) => TogglePowerAsync(true, ct);
        public Task StopChannelAsync(string channelName, CancellationToken ct = default) => TogglePowerAsync(false, ct);

        /// <summary>
        /// Refreshes the actual values and mode from the device. A failed read reaches the caller
        /// and leaves the channel's values as they were.
        /// </summary>
        public async Task ExecuteCommandAsync(CancellationToken ct = default)
        {
            // Returns quietly when no port is open, unlike the setters, which throw.
            if (!_isConnected || _serialPort == null) return;
            double v = 0, a = 0;
            string mode = "STANDBY";
            try
            {
                // Reads the measured output, a two-register float, high word first. For example,
                // 41 40 00 00 decodes as 12.0.
                var vBytes = await ReadRegistersAsync(REG_V_OUT, 2, 0x03, ct);
                // The device sends the float big-endian, so on a little-endian host the bytes are
                // reversed before ToSingle.
                if (BitConverter.IsLittleEndian) Array.Reverse(vBytes);
                v = BitConverter.ToSingle(vBytes, 0);
                Console.WriteLine($"[ModbusDC] 电压曲线: {v:F2}V (从输出寄存器 0x{REG_V_OUT:X4} 读取)");

                var aBytes = await ReadRegistersAsync(REG_A_OUT, 2, 0x03, ct);
                if (BitConverter.IsLittleEndian) Array.Reverse(aBytes);
                a = BitConverter.ToSingle(aBytes, 0);
                Console.WriteLine($"[ModbusDC] 电流曲线: {a:F2}A (从输出寄存器 0x{REG_A_OUT:X4} 读取)");

                // 读取CV/CC模式
                try
                {
                    // The mode is read from REG_CVCC. A value of 1 is taken as CC and anything else
                    // as CV.
                    var cvcc = await ReadRegisterAsync(REG_CVCC, 0x03, ct);
                    mode = cvcc == 0x0001 ? "CC" : "CV";
                }
                catch
                {
                    // A failed mode read does not abort the refresh: the mode falls back to OUTPUT
                    // or STANDBY from the last output state written.
                    mode = _powerOn ? "OUTPUT" : "STANDBY";
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ModbusDC] 读取失败: {ex.Message}");
                throw;
            }
            _channel1.ActualVoltage = v;
            _channel1.ActualCurrent = a;
            _channel1.Status = mode;
        }

        // ---- Modbus 底层 ----
        private async Task<ushort> ReadRegisterAsync(int address, int functionCode = 0x03, CancellationToken ct = default)
        {
            var data = await ReadRegistersAsync(address, 1, functionCode, ct);
            // Combines the two data bytes high byte first, e.g. 00 01 gives 1.
            return (ushort)((data[0] << 8) | data[1]);
        }

        private async Task<byte[]> ReadRegistersAsync(int address, int count, int functionCode = 0x03, CancellationToken ct = default)
        {
            if (_serialPort == null) throw new InvalidOperationException("串口未打开");

            // The null check runs before the lock is taken; the finally below releases the lock on
            // every exit, including cancellation and each thrown error.
            await _commandLock.WaitAsync(ct);
            try
            {
                // Request layout: slave address, function code, then start address and register
                // count each as high then low byte, then the CRC, e.g. slave 1 reading two
                // registers at 0x0006 sends 01 03 00 06 00 02 followed by two CRC bytes.
                var request = new byte[8];
                request[0] = (byte)_slaveAddress;
                request[1] = (byte)functionCode;
                request[2] = (byte)((address >> 8) & 0xFF);
                request[3] = (byte)(address & 0xFF);
                request[4] = (byte)((count >> 8) & 0xFF);
                request[5] = (byte)(count & 0xFF);
                Array.Copy(Crc16(request, 6), 0, request, 6, 2);

                // Stale bytes are dropped first so that the reply parsed below begins at its slave
                // address byte.
                _serialPort.DiscardInBuffer();
                _serialPort.Write(request, 0, 8);
                Console.WriteLine($"[ModbusDC] 发送读请求: 站址={_slaveAddress}, 功能码=0x{functionCode:X2}, 地址=0x{address:X4}, 数量={count}");

                var response = new byte[1024];
                int total = 0;
                var sw = System.Diagnostics.Stopwatch.StartNew();
            
                // 循环读取直到收集完整响应或超时
                while (sw.ElapsedMilliseconds < 2000)
                {
                    // Polls every 10 ms for up to 2 seconds, appending whatever bytes are waiting
                    // at the current end of the buffer.
                    if (_serialPort.BytesToRead > 0)
                    {
                        int read = _serialPort.Read(response, total, _serialPort.BytesToRead);
                        total += read;
                        if (total >= 5)
                        {
                            // Once the header is in, the full length follows from the byte-count
                            // field: data bytes plus address, function, count and two CRC bytes,
                            // e.g. two registers give a byte count of 4 and a 9-byte reply.
                            int expectedLen = response[2] + 5; // 地址(1)+功能码(1)+字节数(1)+数据(N)+CRC(2)
                            if (total >= expectedLen)
                            {
                                break; // 完整接收
                            }
                            else if (total >= 3)
                            {
                                Console.WriteLine($"[ModbusDC] 已接收 {total}/{expectedLen} 字节: {BitConverter.ToString(response[..total])}");
                            }
                        }
                    }
                    await Task.Delay(10, ct);
                }

                if (total > 0 && total < 5)
                {
                    Console.WriteLine($"[ModbusDC] 不完整响应: {total} 字节, {BitConverter.ToString(response[..total])}");
                }

                // Fewer than 5 bytes cannot form a frame, so that case is reported as a timeout.
                if (total < 5) throw new TimeoutException($"Modbus 响应超时 (等待{sw.ElapsedMilliseconds}ms, 收到{total}字节)");

                var respBytes = response[..total];
                // Checks run in order: slave address, then the exception form of the function
                // (function | 0x80, e.g. 0x83 for 03) with its exception code at index 2, then a
                // CRC over every byte but the last two, compared low byte first.
                if (respBytes[0] != _slaveAddress) throw new Exception($"错误的从站地址: {respBytes[0]}, 期望 {_slaveAddress}");
                int expectedError = functionCode | 0x80;
                if (respBytes[1] == (byte)expectedError) throw new Exception($"Modbus 异常: 功能码0x{functionCode:X2}失败, 异常码 {respBytes[2]}");
                var crcCheck = Crc16(respBytes, total - 2);
                if (crcCheck[0] != respBytes[total - 2] || crcCheck[1] != respBytes[total - 1])
                    throw new Exception("CRC 校验失败");

                // The data starts after the three header bytes and is returned without the CRC;
                // its length is the device's byte count.
                int byteCount = respBytes[2];
                var data = new byte[byteCount];
                Array.Copy(respBytes, 3, data, 0, byteCount);
                return data;
            }
            finally { _commandLock.Release(); }
        }

        /// <summary>
        /// Function 06 writes a single register; the request carries the value where a read carries
        /// the count.
        /// </summary>
        private async Task WriteRegisterAsync(int address, ushort value, CancellationToken ct = default)
        {
            if (_serialPort == null) throw new InvalidOperationException("串口未打开");

            await _commandLock.WaitAsync(ct);
            try
            {
                var request = new byte[8];
                request[0] = (byte)_slaveAddress;
                request[1] = 0x06;
                request[2] = (byte)((address >> 8) & 0xFF);
                request[3] = (byte)(address & 0xFF);
                request[4] = (byte)((value >> 8) & 0xFF);
                request[5] = (byte)(value & 0xFF);
                Array.Copy(Crc16(request, 6), 0, request, 6, 2);

                _serialPort.DiscardInBuffer();
                _serialPort.Write(request, 0, 8);

                // A null reply, meaning nothing complete arrived in time, becomes a
                // TimeoutException while the lock is still held, and the finally then releases it.
                var respBytes = await ReadWriteReplyAsync(0x06, ct) ?? throw new TimeoutException("Modbus 写寄存器超时");
                if (respBytes[1] == 0x86) throw new Exception($"Modbus 写异常: 异常码 {respBytes[2]}");
            }
            finally { _commandLock.Release(); }
        }

        private async Task WriteFloatAsync(int address, byte[] floatBytes, CancellationToken ct = default)
        {
            if (_serialPort == null) throw new InvalidOperationException("串口未打开");

            await _commandLock.WaitAsync(ct);
            try
            {
                // Function 16 request for one float: address, 0x10, start register, a count of 2
                // registers, a byte count of 4, the four float bytes in the order passed, then the
                // CRC at bytes 11 and 12, 13 bytes in all.
                var request = new byte[13];
                request[0] = (byte)_slaveAddress;
                request[1] = 0x10;
                request[2] = (byte)((address >> 8) & 0xFF);
                request[3] = (byte)(address & 0xFF);
                request[4] = 0x00;
                request[5] = 0x02;
                request[6] = 0x04;
                request[7] = floatBytes[0];
                request[8] = floatBytes[1];
                request[9] = floatBytes[2];
                request[10] = floatBytes[3];
                Array.Copy(Crc16(request, 11), 0, request, 11, 2);

                Console.WriteLine($"[ModbusDC] 发送写命令: 站址={_slaveAddress}, 寄存器=0x{address:X4}, 数据={BitConverter.ToString(request)}");
                _serialPort.DiscardInBuffer();
                _serialPort.Write(request, 0, 13);

                var respBytes = await ReadWriteReplyAsync(0x10, ct) ?? throw new TimeoutException($"Modbus 写寄存器超时 (0x{address:X4})");
                Console.WriteLine($"[ModbusDC] 收到响应: {BitConverter.ToString(respBytes)}");
                if (respBytes[1] == 0x90) 
                    throw new Exception($"Modbus 写异常: 异常码 {respBytes[2]}");
                Console.WriteLine($"[ModbusDC] 写入成功: 寄存器 0x{address:X4}");
            }
            finally { _commandLock.Release(); }
        }

        /// <summary>
        /// Waits up to 500 ms for the reply to a write of the given function: 8 bytes, or 5 for an
        /// exception reply, whose function code has 0x80 set (0x86 for 06, 0x90 for 16). Returns
        /// the bytes received, or null when the reply is not complete in time.
        /// </summary>
        private async Task<byte[]?> ReadWriteReplyAsync(int functionCode, CancellationToken ct)
        {
            // Called only while the caller holds _commandLock and has just written its request, so
            // it reads from the port without locking.
            var response = new byte[1024];
            int total = 0;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // 写响应通常固定 8 字节, 收到后直接退出, 缩短等待时间
            while (sw.ElapsedMilliseconds < 500)
            {
                if (_serialPort!.BytesToRead > 0)
                {
                    int read = _serialPort.Read(response, total, _serialPort.BytesToRead);
                    total += read;
                    // Until byte 1 has arrived it reads as 0 in the fresh buffer, so 8 bytes are
                    // awaited; once it shows the exception form, 5 bytes are enough.
                    if (total >= (response[1] == (functionCode | 0x80) ? 5 : 8)) return response[..total]; // 完整响应, 立即退出
                }
                await Task.Delay(10, ct);
            }
            return null;
        }

        private static byte[] Crc16(byte[] data, int length)
        {
            // Modbus RTU CRC-16 over the first length bytes: start at 0xFFFF, then for each bit
            // shift right and XOR with 0xA001 whenever the bit shifted out was 1.
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int j = 0; j < 8; j++)
                {
                    if ((crc & 0x0001) != 0) { crc >>= 1; crc ^= 0xA001; }
                    else crc >>= 1;
                }
            }
            // Returned low byte first, the order Modbus RTU frames carry it in, which is how the
            // callers append it and compare it.
            return new byte[] { (byte)(crc & 0xFF), (byte)((crc >> 8) & 0xFF) };
        }

        /// <summary>
        /// Releases the port only; the connection flags and channel state stay as they were,
        /// whereas DisconnectAsync clears them.
        /// </summary>
        public void Dispose()
        {
            _serialPort?.Close();
            _serialPort?.Dispose();
        }
    }
}
#pragma warning restore CA1416
