/*
 * Asynchronous contract for the source-measure unit: connect, choose the instrument mode by
 * string, set a source level with its compliance limit, then start, stop or refresh. State holds
 * the observable SmuChannelState, and Mode and IsRunning are also exposed directly.
 */
using ChipViewer.Core.Models;
using System.Threading;
using System.Threading.Tasks;

namespace ChipViewer.Core.Services;

/// <summary>
/// SMU源表服务接口（调度员核心）
/// </summary>
public interface ISmuService
{
    SmuChannelState State { get; }
    string Mode { get; }
    bool IsRunning { get; }
    Task ConnectAsync(CancellationToken ct = default);
    Task DisconnectAsync(CancellationToken ct = default);
    Task SetModeAsync(string mode, CancellationToken ct = default);
    Task SetSourceAsync(double level, double compliance, CancellationToken ct = default);
    Task StartAsync(CancellationToken ct = default);
    Task StopAsync(CancellationToken ct = default);
    Task RefreshAsync(CancellationToken ct = default);
}
