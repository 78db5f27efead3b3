/*
 * Stands in for the camera service without hardware. Every operation completes at once and changes
 * nothing, so the shared State object keeps its initial values. This class never raises
 * OnStateChanged.
 */
using ChipViewer.Core.Models;
using ChipViewer.Core.Services;

namespace ChipViewer.Infrastructure.Mock;

/// <summary>
/// 相机服务实现（Mock）
/// </summary>
public class MockCameraService : ICameraService
{
    public CameraState State { get; } = new();

    /// <summary>相机状态变化时触发</summary>
    public event Action? OnStateChanged;

    /// <summary>
    /// Each method below ignores its arguments and cancellation token and returns an already
    /// completed task, so awaiting it never blocks or throws.
    /// </summary>
    public Task ConnectAsync(int index = 0, string? name = null, CancellationToken ct = default) => Task.CompletedTask;
    public Task DisconnectAsync(CancellationToken ct = default) => Task.CompletedTask;
    public Task StartLiveAsync(CancellationToken ct = default) => Task.CompletedTask;
    public Task StopLiveAsync(CancellationToken ct = default) => Task.CompletedTask;
    public Task SetExposureAsync(double ms, CancellationToken ct = default) => Task.CompletedTask;
    public Task SetPatternIntegAsync(int frames, CancellationToken ct = default) => Task.CompletedTask;
    public Task SetEmissionAsync(double value, CancellationToken ct = default) => Task.CompletedTask;
    public Task StartEmissionAsync(CancellationToken ct = default) => Task.CompletedTask;
    public Task StopEmissionAsync(CancellationToken ct = default) => Task.CompletedTask;
}
