/*
 * Drives the DC supply drivers and their panel against the DcSupply model over a socat
 * pseudo-terminal pair, so every Modbus frame really crosses a serial line. SupplyLine owns the
 * socat process, the far-end port and the thread running DcSupply.Serve. Tests preset or read the
 * supply's registers directly and compare them with what the driver reports. SwitchOff and
 * SwitchOn stop and restart serving on the same DcSupply object, so its register values survive a
 * silence. Dispose ends socat, which removes both port paths as a pulled cable would.
 */
using System.Diagnostics;
using System.IO.Ports;
using ChipViewer.Infrastructure.Modbus;
using ChipViewer.Infrastructure.Services;
using ChipViewer.UI.ViewModels;
using DcSupplySimulator;

namespace ChipViewer.Tests;

public class DcSupplyTests
{
    /// <summary>A socat pseudo-terminal pair stands in for the cable; the stand-in supply, if any, serves the far end.</summary>
    private sealed class SupplyLine : IDisposable
    {
        private readonly Process _socat;
        /// <summary>
        /// Replaced on every SwitchOn, since a cancelled source can't be reused.
        /// </summary>
        private CancellationTokenSource _stop = new();
        private SerialPort? _port;
        private Task _serving = Task.CompletedTask;
        /// <summary>
        /// Each line gets its own temporary directory, so tests never share port paths.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("dc").FullName;
        public string PortPath { get; }
        public DcSupply? Supply { get; }

        public SupplyLine(SupplyModel? model)
        {
            PortPath = Path.Combine(_dir, "x1");
            var far = Path.Combine(_dir, "x2");
            // The link names appear only once socat has created the terminals, so the loop below
            // waits up to 5 s for both before anything opens them.
            _socat = Process.Start("socat", $"pty,raw,echo=0,link={PortPath} pty,raw,echo=0,link={far}");
            var sw = Stopwatch.StartNew();
            while (!(File.Exists(PortPath) && File.Exists(far)) && sw.ElapsedMilliseconds < 5000) Thread.Sleep(20);
            // With no model nothing reads the far end, so every request on this port goes
            // unanswered.
            if (model is not { } m) return;
            Supply = new DcSupply(m);
            _port = new SerialPort(far);
            _port.Open();
            SwitchOn();
        }

        /// <summary>The supply stops answering, as when it is switched off; it keeps its registers.</summary>
        public void SwitchOff()
        {
            // Serve checks the token between bytes and its reads time out after 50 ms, so the Wait
            // below returns soon after cancelling; the port stays open for SwitchOn.
            _stop.Cancel();
            _serving.Wait();
        }

        public void SwitchOn()
        {
            _stop = new();
            _port!.DiscardInBuffer(); // what was sent while it was off went unheard
            var token = _stop.Token;
            // A thread of its own: a busy thread pool must not keep the supply from answering.
            _serving = Task.Factory.StartNew(() => Supply!.Serve(_port, token), TaskCreationOptions.LongRunning);
        }

        public void Dispose()
        {
            _stop.Cancel();
            // The port is disposed only once Serve has left its loop, because Serve may still be
            // reading from it when cancelled.
            _serving.ContinueWith(_ => _port?.Dispose());
            // The HasExited and Directory.Exists checks let a second call, made by using after a
            // test's own Dispose, pass over what is already gone.
            if (!_socat.HasExited) _socat.Kill();
            _socat.WaitForExit();
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }
    }

    private static async Task<ModbusDcService> ConnectedModbusDc(SupplyLine line)
    {
        var dc = new ModbusDcService();
        // Slave address 1 must match DcSupply.Address, or the supply ignores every frame.
        dc.Configure(line.PortPath, slaveAddress: 1, baudRate: 9600);
        await dc.ConnectAsync();
        return dc;
    }

    [Fact]
    public async Task DcPanel_ConnectReadBackSetChannelOutputOnOff()
    {
        using var line = new SupplyLine(SupplyModel.ModbusDc);
        var supply = line.Supply!;
        // Preset before connecting, so the connect's read-back finds these setpoints rather than
        // zeros.
        supply.SetFloat(0x01, 5);
        supply.SetFloat(0x03, 1);
        var dc = new ModbusDcService();
        dc.Configure(line.PortPath, slaveAddress: 1, baudRate: 9600);
        var vm = new DcViewModel(dc);
        var ch = dc.Channels[0];

        await vm.Connect();
        Assert.True(vm.IsConnected);
        // Connecting writes 1 to the remote register 0x00.
        Assert.True(supply.Remote);
        // The output is off, so nothing is measured; the setpoints are read back.
        Assert.Equal((0.0, 0.0), (ch.ActualVoltage, ch.ActualCurrent));
        Assert.Equal((5.0, 1.0), (ch.Voltage, ch.Current));

        ch.Voltage = 12;
        ch.Current = 0.5;
        await vm.SetChannel(ch);
        Assert.Equal((12f, 0.5f), (supply.GetFloat(0x01), supply.GetFloat(0x03)));

        // Every write makes the supply recompute its read-back registers, so the query below sees
        // the output state just set.
        await vm.TogglePower(true);
        Assert.Equal(1, supply.Registers[0x05]);
        await vm.ExecuteCommand();
        // 12 V into the 10 ohm load asks 1.2 A, over the 0.5 A limit, so the output holds 0.5 A at 5 V.
        Assert.Equal(("CC", 5.0, 0.5), (ch.Status, ch.ActualVoltage, ch.ActualCurrent));

        await vm.TogglePower(false);
        Assert.Equal(0, supply.Registers[0x05]);
        await vm.Disconnect();
        Assert.False(vm.IsConnected);
        // Disconnecting writes a value other than 1 to register 0x00.
        Assert.False(supply.Remote);
    }

    [Fact]
    public async Task DcPanel_MissingPortLeavesPanelNotConnected()
    {
        var dc = new ModbusDcService();
        dc.Configure("/tmp/no-such-dc-port", slaveAddress: 1, baudRate: 9600);
        var vm = new DcViewModel(dc);

        await vm.Connect();

        Assert.False(vm.IsConnected);
        Assert.True(vm.ConnectionError);
        Assert.False(dc.IsConnected);
    }

    [Fact]
    public async Task DcPanel_QueryWhenTheSupplyStopsAnsweringDoesNotThrowAndStaysConnected()
    {
        using var line = new SupplyLine(SupplyModel.ModbusDc);
        var dc = new ModbusDcService();
        dc.Configure(line.PortPath, slaveAddress: 1, baudRate: 9600);
        var vm = new DcViewModel(dc);
        await vm.Connect();
        // After this socat is gone and both port paths are removed, so the query below gets no
        // answer.
        line.Dispose(); // the cable is pulled

        await vm.ExecuteCommand();

        Assert.True(vm.IsConnected);
    }

    [Fact]
    public async Task ModbusDc_FailedReadReachesCallerAndKeepsChannelValues()
    {
        using var line = new SupplyLine(SupplyModel.ModbusDc);
        line.Supply!.SetFloat(0x01, 5);
        line.Supply.SetFloat(0x03, 1);
        line.Supply.Registers[0x05] = 1; // output on: the connect reads 5 V measured
        // The connect's remote write runs Update: 5 V into the 10 ohm load asks 0.5 A, under the 1
        // A limit, so register 0x06 holds 5 V.
        var dc = await ConnectedModbusDc(line);
        line.Dispose(); // the cable is pulled

        await Assert.ThrowsAnyAsync<Exception>(() => dc.ExecuteCommandAsync());
        // The failed query leaves the value read at connect in place.
        Assert.Equal(5, dc.Channels[0].ActualVoltage);
    }

    [Fact]
    public async Task ModbusDc_PollAndCommandTogetherBothComplete()
    {
        using var line = new SupplyLine(SupplyModel.ModbusDc);
        var dc = await ConnectedModbusDc(line);

        // The three calls share one port, and the supply answers only frames whose CRC checks;
        // both writes landing needs each request's frame to cross the line whole.
        await Task.WhenAll(dc.ExecuteCommandAsync(), dc.SetChannelAsync("CH1", 12, 0.5), dc.TogglePowerAsync(true));

        Assert.Equal((12f, 0.5f), (line.Supply!.GetFloat(0x01), line.Supply.GetFloat(0x03)));
        Assert.Equal(1, line.Supply.Registers[0x05]);
    }

    // BrDcModbusService opens its port with DtrEnable and RtsEnable; a Linux pseudo-terminal has no
    // modem lines, so this test runs with stubs/PtyModemLines, which the test project builds and preloads.
    [Fact]
    public async Task BrDc_ConnectSetChannelPollOutputOnOffDisconnect()
    {
        using var line = new SupplyLine(SupplyModel.BrDc);
        var supply = line.Supply!;
        var dc = new BrDcModbusService(line.PortPath, readIntervalMs: 20);
        var ch = dc.Channels[0];

        await dc.ConnectAsync();
        // In the BrDc map the remote state lives in the mode register 0x22.
        Assert.True(supply.Remote);
        await dc.SetChannelAsync("DC1", 12, 0.5);
        Assert.Equal((12f, 0.5f), (supply.GetFloat(0x01), supply.GetFloat(0x03)));

        await dc.TogglePowerAsync(true);
        Assert.Equal(1, supply.Registers[0x1B]);
        // Status comes from a later poll, so the test waits for it rather than reading it at once.
        await Poll.Until(() => ch.Status == "OUTPUT");
        // Current-limited: the 0.5 A limit times the 10 ohm load gives the 5 V read.
        Assert.Equal((5.0, 0.5), (ch.ActualVoltage, ch.ActualCurrent));

        await dc.TogglePowerAsync(false);
        Assert.Equal(0, supply.Registers[0x1B]);
        await Poll.Until(() => ch.Status == "STANDBY" && ch.ActualVoltage == 0);

        await dc.DisconnectAsync();
        Assert.False(dc.IsConnected);
        Assert.False(supply.Remote);
    }

    [Fact]
    public async Task BrDc_ConnectWithNoAnswerFailsAndLeavesItDisconnected()
    {
        // Nothing serves the far end.
        using var line = new SupplyLine(null);
        var dc = new BrDcModbusService(line.PortPath);

        await Assert.ThrowsAnyAsync<Exception>(() => dc.ConnectAsync());

        Assert.False(dc.IsConnected);
    }

    [Fact]
    public async Task BrDc_PowerOnTheSupplyDoesNotAnswerFailsAndLeavesPowerOff()
    {
        using var line = new SupplyLine(SupplyModel.BrDc);
        var dc = new BrDcModbusService(line.PortPath, readIntervalMs: 20);
        await dc.ConnectAsync();
        // The driver stays connected while its requests go unanswered.
        line.SwitchOff();

        await Assert.ThrowsAnyAsync<Exception>(() => dc.TogglePowerAsync(true));

        Assert.False(dc.PowerOn);
        await dc.DisconnectAsync();
    }

    [Fact]
    public async Task BrDc_PollReadsTheOutputAgainAfterTheSupplyMissedRequests()
    {
        using var line = new SupplyLine(SupplyModel.BrDc);
        var dc = new BrDcModbusService(line.PortPath, readIntervalMs: 20);
        var ch = dc.Channels[0];
        await dc.ConnectAsync();
        line.SwitchOff();
        await dc.SetVoltageAsync("DC1", 12); // unanswered: its read times out
        line.SwitchOn();

        await dc.SetChannelAsync("DC1", 12, 0.5);
        Assert.Equal((12f, 0.5f), (line.Supply!.GetFloat(0x01), line.Supply.GetFloat(0x03)));
        await dc.TogglePowerAsync(true);

        // 5 V is the current-limited output for 12 V at 0.5 A, so a poll after the silence has
        // read the output again.
        await Poll.Until(() => ch.ActualVoltage == 5);
        await dc.DisconnectAsync();
    }

    [Fact]
    public async Task ComPortProbe_FindsTheSupplyAndNothingOnASilentPort()
    {
        var scanner = new ComPortScannerService();
        using (var line = new SupplyLine(SupplyModel.ModbusDc))
            Assert.Equal(line.PortPath, (await scanner.IdentifyModbusDeviceAsync(line.PortPath))?.PortName);
        using (var silent = new SupplyLine(null))
            Assert.Null(await scanner.IdentifyModbusDeviceAsync(silent.PortPath, 300));
    }

    [Fact]
    public void ComPortScan_ListsThePortsTheSystemReports()
    {
        var ports = new ComPortScannerService().ScanComPorts();

        // The scanner reports the system's port names, in the same order.
        Assert.Equal(SerialPort.GetPortNames(), ports.Select(p => p.PortName));
    }
}
