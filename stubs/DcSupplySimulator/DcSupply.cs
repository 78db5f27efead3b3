// Stand-in for the DC power supply: a Modbus RTU slave (address 1) holding the registers that
// ModbusDcService and BrDcModbusService read and write, with a fixed resistive load on its output.
using System.IO.Ports;

namespace DcSupplySimulator;

/// <summary>The supply model served: the two drivers use different register maps.</summary>
public enum SupplyModel { ModbusDc, BrDc }

public class DcSupply
{
    public const byte Address = 1;
    public const double LoadOhms = 10;

    /// <summary>Holding registers by address; a float spans two, high word first.</summary>
    public Dictionary<int, ushort> Registers { get; } = new();
    public bool Remote { get; private set; }

    private readonly SupplyModel _model;
    private readonly int _remoteReg, _outputReg;

    public DcSupply(SupplyModel model)
    {
        _model = model;
        // ModbusDcService: remote 0x00, V set 0x01, A set 0x03, output 0x05, V out 0x06, A out 0x08,
        // CV/CC 0x0A. BrDcModbusService: V set 0x01, A set 0x03, output control 0x1B, V read 0x1D,
        // A read 0x1F, output status 0x21, mode switch (remote/local) 0x22.
        int[] held = model == SupplyModel.ModbusDc
            ? [0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A]
            : [0x01, 0x02, 0x03, 0x04, 0x1B, 0x1D, 0x1E, 0x1F, 0x20, 0x21, 0x22];
        foreach (var a in held) Registers[a] = 0;
        (_remoteReg, _outputReg) = model == SupplyModel.ModbusDc ? (0x00, 0x05) : (0x22, 0x1B);
    }

    public float GetFloat(int address) =>
        BitConverter.Int32BitsToSingle(Registers[address] << 16 | Registers[address + 1]);

    public void SetFloat(int address, float value)
    {
        int bits = BitConverter.SingleToInt32Bits(value);
        Registers[address] = (ushort)(bits >> 16);
        Registers[address + 1] = (ushort)bits;
    }

    /// <summary>Answers requests on the open serial port until cancelled.</summary>
    public void Serve(SerialPort port, CancellationToken ct)
    {
        port.ReadTimeout = 50;
        var frame = new List<byte>();
        while (!ct.IsCancellationRequested)
        {
            // A silence ends a frame, as in Modbus RTU, so a broken frame never shifts the next one.
            try { frame.Add((byte)port.ReadByte()); }
            catch (TimeoutException) { frame.Clear(); continue; }
            if (frame.Count < 8 || frame[1] == 0x10 && frame.Count < 9 + frame[6]) continue;
            var reply = Answer(frame.ToArray());
            frame.Clear();
            // The line carries a reply a byte at a time, so the driver sees it arrive in pieces.
            foreach (var b in reply ?? [])
            {
                port.Write([b], 0, 1);
                Thread.Sleep(1);
            }
        }
    }

    private byte[]? Answer(byte[] f)
    {
        int n = f.Length;
        // A frame for another slave or with a bad CRC gets no reply.
        if (f[0] != Address || Crc(f, n - 2) != (f[n - 2] | f[n - 1] << 8)) return null;
        int fc = f[1], start = f[2] << 8 | f[3], count = fc == 0x06 ? 1 : f[4] << 8 | f[5];
        if (fc is not (0x03 or 0x06 or 0x10)) return Frame((byte)(fc | 0x80), 0x01);
        if (count == 0 || Enumerable.Range(start, count).Any(a => !Registers.ContainsKey(a)))
            return Frame((byte)(fc | 0x80), 0x02);
        if (fc == 0x03)
            return Frame([0x03, (byte)(count * 2),
                .. Enumerable.Range(start, count).SelectMany(a => new[] { (byte)(Registers[a] >> 8), (byte)Registers[a] })]);

        for (int i = 0; i < count; i++)
        {
            int at = fc == 0x06 ? 4 : 7 + i * 2;
            Registers[start + i] = (ushort)(f[at] << 8 | f[at + 1]);
            if (start + i == _remoteReg) Remote = Registers[_remoteReg] == 1;
        }
        Update();
        // 06 echoes the request; 16 echoes the start address and the register count.
        return Frame(f[1..6]);
    }

    /// <summary>Works out the read-back and status registers from the setpoints and the output state.</summary>
    private void Update()
    {
        bool on = Registers[_outputReg] == 1;
        float v = GetFloat(0x01), limit = GetFloat(0x03);
        bool cc = on && v / LoadOhms > limit;
        float vOut = !on ? 0 : cc ? limit * (float)LoadOhms : v;
        float aOut = vOut / (float)LoadOhms;
        if (_model == SupplyModel.ModbusDc)
        {
            SetFloat(0x06, vOut);
            SetFloat(0x08, aOut);
            Registers[0x0A] = (ushort)(cc ? 1 : 0);
        }
        else
        {
            SetFloat(0x1D, vOut);
            SetFloat(0x1F, aOut);
            Registers[0x21] = (ushort)(on ? 1 : 0);
        }
    }

    private static byte[] Frame(params byte[] body)
    {
        byte[] frame = [Address, .. body, 0, 0];
        int crc = Crc(frame, frame.Length - 2);
        frame[^2] = (byte)crc;
        frame[^1] = (byte)(crc >> 8);
        return frame;
    }

    /// <summary>CRC-16/Modbus: initial 0xFFFF, reflected polynomial 0xA001, sent low byte first.</summary>
    private static int Crc(byte[] data, int length)
    {
        int crc = 0xFFFF;
        for (int i = 0; i < length; i++)
        {
            crc ^= data[i];
            for (int j = 0; j < 8; j++)
                crc = (crc & 1) != 0 ? crc >> 1 ^ 0xA001 : crc >> 1;
        }
        return crc;
    }
}
