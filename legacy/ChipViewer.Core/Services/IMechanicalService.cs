/*
 * Asynchronous contract for the X-axis stage: connect, initialize, home, move to an (x, y) target
 * and emergency stop. The stage's state is exposed as the observable MechanicalState.
 */
using ChipViewer.Core.Models;
using System.Threading;
using System.Threading.Tasks;

namespace ChipViewer.Core.Services;

/// <summary>
/// 机械平台服务接口（NSC X轴）
/// </summary>
public interface IMechanicalService
{
    MechanicalState State { get; }
    Task ConnectAsync(CancellationToken ct = default);
    Task DisconnectAsync(CancellationToken ct = default);
    Task InitializeAsync(CancellationToken ct = default);
    Task HomeAsync(CancellationToken ct = default);
    Task MoveToAsync(double x, double y, CancellationToken ct = default);
    Task EmergencyStopAsync(CancellationToken ct = default);
}
