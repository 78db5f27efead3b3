/*
 * Asynchronous camera control contract: connect by capture index with an optional name, start or
 * stop live view, set exposure in milliseconds, the frame integration count and the emission
 * value, and start or stop emission. State exposes the observable CameraState. OnStateChanged
 * carries no data, so listeners read State for the new values.
 */
using System;
using ChipViewer.Core.Models;
using System.Threading;
using System.Threading.Tasks;

namespace ChipViewer.Core.Services;

/// <summary>
/// 相机服务接口（调度员核心）
/// </summary>
public interface ICameraService
{
    CameraState State { get; }
    Task ConnectAsync(int index = 0, string? name = null, CancellationToken ct = default);
    Task DisconnectAsync(CancellationToken ct = default);
    Task StartLiveAsync(CancellationToken ct = default);
    Task StopLiveAsync(CancellationToken ct = default);
    Task SetExposureAsync(double ms, CancellationToken ct = default);
    Task SetPatternIntegAsync(int frames, CancellationToken ct = default);
    Task SetEmissionAsync(double value, CancellationToken ct = default);
    Task StartEmissionAsync(CancellationToken ct = default);
    Task StopEmissionAsync(CancellationToken ct = default);
    event Action? OnStateChanged;
}
