/*
 * Simulates a camera without hardware: each call updates the single shared State object in place,
 * writes a console line and returns an already completed task, so awaiting callers carry on
 * synchronously. Connecting, disconnecting and the live-capture calls also change a private
 * connection flag or live state and then notify subscribers. The exposure, integration and
 * emission calls only write State and log, so listeners see those values only when they read
 * State. Cancellation tokens are accepted but never checked.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ChipViewer.Core.Models;
using ChipViewer.Core.Services;

namespace ChipViewer.Infrastructure.Mock
{
    /// <summary>
    /// In-memory camera. It records settings on State and raises OnStateChanged when it connects,
    /// disconnects, or starts or stops live capture.
    /// </summary>
    public class MockCameraService : ICameraService
    {
        /// <summary>
        /// State is created once and never replaced, so any caller holding a reference sees every
        /// later change without resubscribing.
        /// </summary>
        public CameraState State { get; } = new();
        public event Action? OnStateChanged;

        /// <summary>
        /// StartLiveAsync checks this flag, not State.IsConnected, so writing State from outside
        /// does not enable live capture.
        /// </summary>
        private bool _isConnected = false;

        /// <summary>
        /// The index and name arguments are ignored, and calling this while already connected
        /// raises OnStateChanged again.
        /// </summary>
        public Task ConnectAsync(int index = 0, string? name = null, CancellationToken ct = default)
        {
            _isConnected = true;
            State.IsConnected = true;
            Console.WriteLine("[Mock] 相机已连接 (C-RED 2 InGaAs)");
            OnStateChanged?.Invoke();
            return Task.CompletedTask;
        }

        public Task DisconnectAsync(CancellationToken ct = default)
        {
            _isConnected = false;
            State.IsConnected = false;
            // Clearing IsLive here means State never shows live capture while disconnected, and
            // subscribers get one notification instead of a separate stop event.
            State.IsLive = false;
            Console.WriteLine("[Mock] 相机已断开");
            OnStateChanged?.Invoke();
            return Task.CompletedTask;
        }

        public Task StartLiveAsync(CancellationToken ct = default)
        {
            // Starting live capture requires a prior connect, matching the real device contract.
            // Stopping has no such check.
            if (!_isConnected) throw new InvalidOperationException("相机未连接");
            State.IsLive = true;
            Console.WriteLine("[Mock] 相机实时采集已启动");
            OnStateChanged?.Invoke();
            return Task.CompletedTask;
        }

        public Task StopLiveAsync(CancellationToken ct = default)
        {
            // This works while disconnected and still notifies, so calling it again after
            // DisconnectAsync yields a second event with no state change.
            State.IsLive = false;
            Console.WriteLine("[Mock] 相机实时采集已停止");
            OnStateChanged?.Invoke();
            return Task.CompletedTask;
        }

        /// <summary>
        /// These fields mirror State and are never read back within this class.
        /// </summary>
        private double _exposure = 10.0;
        private int _patternInteg = 1;
        private double _emission = 1.0;
        private bool _emissionRunning = false;

        /// <summary>
        /// No range check is made, so zero or negative exposures are stored and logged as given.
        /// </summary>
        public Task SetExposureAsync(double ms, CancellationToken ct = default)
        {
            _exposure = ms;
            State.ExposureValue = ms;
            Console.WriteLine($"[Mock] 曝光时间: {ms}ms");
            return Task.CompletedTask;
        }

        public Task SetPatternIntegAsync(int frames, CancellationToken ct = default)
        {
            _patternInteg = frames;
            State.PatternInteg = frames;
            Console.WriteLine($"[Mock] 积分帧数: {frames} frm");
            return Task.CompletedTask;
        }

        public Task SetEmissionAsync(double value, CancellationToken ct = default)
        {
            _emission = value;
            State.Emission = value;
            Console.WriteLine($"[Mock] 发射率: {value}");
            return Task.CompletedTask;
        }

        public Task StartEmissionAsync(CancellationToken ct = default)
        {
            // Emission can start without a connection and raises no OnStateChanged, unlike live
            // capture.
            _emissionRunning = true;
            State.EmissionRunning = true;
            Console.WriteLine("[Mock] Emission 已启动");
            return Task.CompletedTask;
        }

        public Task StopEmissionAsync(CancellationToken ct = default)
        {
            _emissionRunning = false;
            State.EmissionRunning = false;
            Console.WriteLine("[Mock] Emission 已停止");
            return Task.CompletedTask;
        }
    }
}
