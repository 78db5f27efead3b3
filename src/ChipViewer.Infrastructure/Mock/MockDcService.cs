/*
 * Simulates a three-channel DC supply in memory for IDcService, without touching any hardware:
 * calls only change flags and channel values and write to the console. Channels are looked up by
 * name with FirstOrDefault, and a method given an unknown name returns without doing anything.
 * PowerOn decides whether StartChannelAsync ramps a channel's ActualVoltage up toward its setpoint
 * or zeroes it, while TogglePowerAsync and StopChannelAsync change state at once.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ChipViewer.Core.Models;
using ChipViewer.Core.Services;

namespace ChipViewer.Infrastructure.Mock
{
    public class MockDcService : IDcService
    {
        /// <summary>
        /// Set by TogglePowerAsync and cleared by DisconnectAsync; StartChannelAsync reads it to
        /// choose between ramping up and zeroing.
        /// </summary>
        public bool PowerOn { get; private set; } = false;
        public ObservableCollection<DcChannelState> Channels { get; } = new()
        {
            new DcChannelState { Name = "DC1" },
            new DcChannelState { Name = "DC2" },
            new DcChannelState { Name = "DC3" }
        };

        private bool _isConnected;
        public bool IsConnected => _isConnected;

        public Task ConnectAsync(CancellationToken ct = default)
        {
            _isConnected = true;
            Console.WriteLine("[Mock] DC 电源连接成功");
            return Task.CompletedTask;
        }

        public Task DisconnectAsync(CancellationToken ct = default)
        {
            PowerOn = false;
            _isConnected = false;
            Console.WriteLine("[Mock] DC 电源断开");
            return Task.CompletedTask;
        }

        public Task TogglePowerAsync(bool on, CancellationToken ct = default)
        {
            PowerOn = on;
            // Power applies to all three channels at once; only IsRunning follows it, and the
            // actual readings are left as they were.
            foreach (var ch in Channels) ch.IsRunning = PowerOn;
            Console.WriteLine($"[Mock] DC 电源: {(on ? "开启" : "关闭")}");
            return Task.CompletedTask;
        }

        public Task SetChannelAsync(string channelName, double voltage, double currentLimit, CancellationToken ct = default)
        {
            var ch = Channels.FirstOrDefault(c => c.Name == channelName);
            if (ch == null) return Task.CompletedTask;
            ch.Voltage = voltage;
            // The limit is kept in Current, from which StartChannelAsync later derives
            // ActualCurrent.
            ch.Current = currentLimit;
            return Task.CompletedTask;
        }

        public Task SetVoltageAsync(string channelName, double voltage, CancellationToken ct = default)
        {
            var ch = Channels.FirstOrDefault(c => c.Name == channelName);
            if (ch == null) return Task.CompletedTask;
            ch.Voltage = voltage;
            return Task.CompletedTask;
        }

        public Task SetCurrentAsync(string channelName, double current, CancellationToken ct = default)
        {
            var ch = Channels.FirstOrDefault(c => c.Name == channelName);
            if (ch == null) return Task.CompletedTask;
            ch.Current = current;
            return Task.CompletedTask;
        }

        public async Task StartChannelAsync(string channelName, CancellationToken ct = default)
        {
            var channel = Channels.FirstOrDefault(c => c.Name == channelName);
            if (channel == null) return;
            channel.IsRunning = PowerOn;
            if (PowerOn)
            {
                // Steps by a tenth of the setpoint with 50 ms between steps, e.g. Voltage 5 gives
                // 0, 0.5 … 4.5 over about half a second; for a setpoint of 0 or below the body
                // never runs. Cancelling through ct throws out of the delay and leaves
                // ActualVoltage mid-ramp.
                for (double v = 0; v < channel.Voltage; v += channel.Voltage / 10)
                {
                    channel.ActualVoltage = v;
                    await Task.Delay(50, ct);
                }
                channel.ActualVoltage = channel.Voltage;
                // The simulated reading is 95% of the set current, e.g. a limit of 2.0 shows 1.95.
                channel.ActualCurrent = channel.Current * 0.95;
            }
            else
            {
                channel.ActualVoltage = 0;
                channel.ActualCurrent = 0;
            }
        }

        public Task StopChannelAsync(string channelName, CancellationToken ct = default)
        {
            var ch = Channels.FirstOrDefault(c => c.Name == channelName);
            if (ch != null)
            {
                // Stopping one channel changes neither PowerOn nor the other channels.
                ch.IsRunning = false;
                ch.ActualVoltage = 0;
                ch.ActualCurrent = 0;
            }
            return Task.CompletedTask;
        }

        public Task ExecuteCommandAsync(CancellationToken ct = default)
        {
            Console.WriteLine("[Mock] DC 电源: 执行指令");
            return Task.CompletedTask;
        }
    }
}
