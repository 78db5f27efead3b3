/*
 * Contract for the DC power supply: connect, switch overall power, and configure, start or stop
 * individual channels addressed by name. Channels holds observable DcChannelState entries, and
 * PowerOn reports the overall power switch.
 */
using System.Collections.ObjectModel;
using ChipViewer.Core.Models;
using System.Threading;
using System.Threading.Tasks;

namespace ChipViewer.Core.Services;

/// <summary>
/// DC电源服务接口（调度员核心）
/// </summary>
public interface IDcService
{
    ObservableCollection<DcChannelState> Channels { get; }
    bool PowerOn { get; }
    Task ConnectAsync(CancellationToken ct = default);
    Task DisconnectAsync(CancellationToken ct = default);
    Task TogglePowerAsync(bool on, CancellationToken ct = default);
    /// <summary>
    /// Sets voltage and current limit in one call, whereas SetVoltageAsync and SetCurrentAsync each
    /// change a single value.
    /// </summary>
    Task SetChannelAsync(string channelName, double voltage, double currentLimit, CancellationToken ct = default);
    Task SetVoltageAsync(string channelName, double voltage, CancellationToken ct = default);
    Task SetCurrentAsync(string channelName, double current, CancellationToken ct = default);
    Task StartChannelAsync(string channelName, CancellationToken ct = default);
    Task StopChannelAsync(string channelName, CancellationToken ct = default);
    Task ExecuteCommandAsync(CancellationToken ct = default);
}
