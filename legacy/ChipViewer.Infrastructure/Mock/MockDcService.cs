/*
 * Simulates a DC supply in memory with a single channel. Connect, power and channel calls only
 * flip flags or edit the matching DcChannelState, and every method returns a completed task
 * without any I/O. Channel methods find their channel by case-insensitive name and do nothing when
 * no channel matches.
 */
using System.Collections.ObjectModel;
using System.Linq;
using ChipViewer.Core.Models;
using ChipViewer.Core.Services;

namespace ChipViewer.Infrastructure.Mock;

/// <summary>
/// DC 电源服务实现（Mock）
/// P(3) 单通道
/// </summary>
public class MockDcService : IDcService
{
    public bool PowerOn { get; internal set; }
    /// <summary>
    /// The list starts with one channel, "P(3)", at level 3.3 and compliance 0.7; because lookups
    /// ignore case, "p(3)" matches it too.
    /// </summary>
    public ObservableCollection<DcChannelState> Channels { get; } = new()
    {
        new DcChannelState { Name = "P(3)", Level = 3.3, Compliance = 0.7 }
    };
    public bool IsConnected { get; internal set; }

    public Task ConnectAsync(CancellationToken ct = default)
    {
        IsConnected = true;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Disconnecting also clears PowerOn, so a later reconnect starts with power off.
    /// TogglePowerAsync does not check IsConnected.
    /// </summary>
    public Task DisconnectAsync(CancellationToken ct = default)
    {
        IsConnected = false;
        PowerOn = false;
        return Task.CompletedTask;
    }

    public Task TogglePowerAsync(bool on, CancellationToken ct = default)
    {
        PowerOn = on;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Sets both level and compliance on the matched channel. An unknown name such as "P(5)" leaves
    /// every channel unchanged and still completes normally.
    /// </summary>
    public Task SetChannelAsync(string channelName, double voltage, double currentLimit, CancellationToken ct = default)
    {
        var ch = Channels.FirstOrDefault(c => c.Name.Equals(channelName, StringComparison.OrdinalIgnoreCase));
        if (ch != null) { ch.Level = voltage; ch.Compliance = currentLimit; }
        return Task.CompletedTask;
    }

    public Task SetVoltageAsync(string channelName, double voltage, CancellationToken ct = default)
    {
        var ch = Channels.FirstOrDefault(c => c.Name.Equals(channelName, StringComparison.OrdinalIgnoreCase));
        if (ch != null) ch.Level = voltage;
        return Task.CompletedTask;
    }

    public Task SetCurrentAsync(string channelName, double current, CancellationToken ct = default)
    {
        var ch = Channels.FirstOrDefault(c => c.Name.Equals(channelName, StringComparison.OrdinalIgnoreCase));
        if (ch != null) ch.Compliance = current;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only marks the channel Enabled; PowerOn keeps whatever value it had.
    /// </summary>
    public async Task StartChannelAsync(string channelName, CancellationToken ct = default)
    {
        var ch = Channels.FirstOrDefault(c => c.Name.Equals(channelName, StringComparison.OrdinalIgnoreCase));
        if (ch != null) ch.Enabled = true;
        await Task.CompletedTask;
    }

    public Task StopChannelAsync(string channelName, CancellationToken ct = default)
    {
        var ch = Channels.FirstOrDefault(c => c.Name.Equals(channelName, StringComparison.OrdinalIgnoreCase));
        if (ch != null) ch.Enabled = false;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Does nothing here; no pending setting has to be committed because the setters above apply
    /// immediately.
    /// </summary>
    public Task ExecuteCommandAsync(CancellationToken ct = default) => Task.CompletedTask;
}
