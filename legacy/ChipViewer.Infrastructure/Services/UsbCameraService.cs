using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using OpenCvSharp;
using ChipViewer.Core.Enums;
using ChipViewer.Core.Models;
using ChipViewer.Core.Services;

namespace ChipViewer.Infrastructure.Services;

/// <summary>
/// USB camera service implementation.
/// Background capture thread + latest Mat zero-copy exposure.
/// </summary>
public partial class UsbCameraService : ICameraService, IDisposable
{
    private VideoCapture? _capture;
    private CameraState _state;
    private int _cameraIndex;
    private string _cameraName = string.Empty;
    /// <summary>
    /// Requested resolution; after connect it holds what the driver actually accepted.
    /// </summary>
    private (int W, int H) _resolution = (1024, 768);
    private double _fps;
    private readonly object _captureLock = new();
    private readonly SemaphoreSlim _captureSem = new(1, 1);
    private bool _backgroundCaptureActive;
    private bool _disposed;

    // --- Latest frame cache (shared with render thread) ---
    private readonly SemaphoreSlim _frameLock = new(1, 1);
    private Mat? _latestMatFrame;

    public int CameraIndex => _cameraIndex;
    public string CameraName => _cameraName;
    public (int Width, int Height) Resolution => _resolution;

    /// <summary>Current acquisition frame rate (frame/sec, EMA)</summary>
    public double Fps => _fps;

    /// <summary>Latest captured frame (usable as background thread reference; empty until first capture)</summary>
    public Mat? LatestMatFrame => _latestMatFrame;

    public event Action? OnStateChanged;

    public CameraState State => _state;

    /// <summary>Connect camera</summary>
    public async Task ConnectAsync(int index, string? name = null, CancellationToken ct = default)
    {
        // The old capture is freed before the semaphore is taken, so two connects in a row cannot
        // both hold a DirectShow handle on the device.
        lock (_captureLock)
        {
            // Always release and re-open: re-binding when switching cameras, re-acquisition when initial assignment is null
            if (_capture != null)
            {
                try { _capture.Release(); } catch { }
                _capture.Dispose();
                _capture = null;
            }
        }
        await _captureSem.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _cameraIndex = index;
            _cameraName = name ?? $"Camera_{index}";

            var result = await Task.Run(() =>
            {
                // DirectShow is asked for by name so that the index matches the order used by
                // EnumerateCameras and the scanner.
                var cap = new VideoCapture(index, VideoCaptureAPIs.DSHOW);
                if (!cap.IsOpened())
                {
                    cap.Dispose();
                    return (cap: (VideoCapture?)null, ok: false, width: 0, height: 0);
                }

                // Drivers may ignore these values, so the real size is read back below and not
                // taken from the request.
                cap.Set(VideoCaptureProperties.FrameWidth, _resolution.W);
                cap.Set(VideoCaptureProperties.FrameHeight, _resolution.H);
                cap.Set(VideoCaptureProperties.Fps, 30);

                // Return actual resolution after property setting
                var actualWidth = (int)cap.Get(VideoCaptureProperties.FrameWidth);
                var actualHeight = (int)cap.Get(VideoCaptureProperties.FrameHeight);
                return (cap: cap, ok: true, width: actualWidth, height: actualHeight);
            }).ConfigureAwait(false);

            if (!result.ok || result.cap == null)
            {
                throw new InvalidOperationException($"{_cameraName} connection failed");
            }

            lock (_captureLock)
            {
                // Another connect could have stored a capture in the meantime; it is disposed so
                // only the newest one is kept.
                _capture?.Dispose();
                _capture = result.cap;
                _resolution = (result.width, result.height);
            }

            _state = CameraState.Idle;
            // Start background continuous capture thread (independent of render VSync)
            StartBackgroundCapture();
            OnStateChanged?.Invoke();
        }
        catch
        {
            // Any failure, including cancellation while waiting, leaves the state as Error and
            // passes the exception on.
            _state = CameraState.Error;
            throw;
        }
        finally
        {
            // Release _captureSem, allow ConnectAsync to be called again
            _captureSem.Release();
        }
    }

    /// <summary>Disconnect camera</summary>
    public Task DisconnectAsync(CancellationToken ct = default)
    {
        lock (_captureLock)
        {
            // The background capture thread is not stopped here; it may find the capture set to
            // null.
            _capture?.Dispose();
            _capture = null;
        }
        _state = CameraState.Idle;
        return Task.CompletedTask;
    }

    /// <summary>Start live</summary>
    public Task StartLiveAsync(CancellationToken ct = default)
    {
        lock (_captureLock)
        {
            // Only checks that a device is open; the frames themselves come from the background
            // capture.
            if (_capture == null || !_capture.IsOpened())
                throw new InvalidOperationException("Camera not connected");
        }

        _state = CameraState.Live;
        OnStateChanged?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>Stop live</summary>
    public Task StopLiveAsync(CancellationToken ct = default)
    {
        _state = CameraState.Idle;
        OnStateChanged?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>Set exposure time</summary>
    public Task SetExposureAsync(double ms, CancellationToken ct = default)
    {
        lock (_captureLock)
        {
            // OpenCV Exposure range [-13, -1]: smaller absolute value = shorter exposure
            var exposureValue = (float)(ms / 50.0 - 13);
            if (_capture == null)
                throw new InvalidOperationException("Camera not connected");
            _capture.Set(VideoCaptureProperties.Exposure, exposureValue);
        }
        return Task.CompletedTask;
    }

    /// <summary>Hardware pattern integration count. OpenCV VideoCapture has no direct hardware integration API; synthetic cameras support simulation.</summary>
    public Task SetPatternIntegAsync(int frames, CancellationToken ct = default)
    {
        // Hardware integration count is implemented on synthetic cameras via exposure time approximation
        if (_cameraName.Contains("Synthetic"))
        {
            // One frame at 30 fps is about 33.3 ms, so 3 frames give 100 ms.
            var exposureMs = frames * 1000.0 / 30.0;
            return SetExposureAsync(exposureMs, ct);
        }
        return Task.CompletedTask;
    }

    /// <summary>Set emission parameters. OpenCV VideoCapture has no explicit emission control API.</summary>
    public Task SetEmissionAsync(double value, CancellationToken ct = default)
    {
        // OpenCV VideoCapture has no explicit emission API; SMU power-on drives laser emission, USB camera parameters follow SMU operation flow
        return Task.CompletedTask;
    }

    /// <summary>Start emission (triggered after SMU power-on)</summary>
    public Task StartEmissionAsync(CancellationToken ct = default)
    {
        // USB camera just needs to continue capturing
        return Task.CompletedTask;
    }

    /// <summary>Stop emission (triggered after SMU power-off)</summary>
    public Task StopEmissionAsync(CancellationToken ct = default)
    {
        // USB camera just needs to stop emitting detected frames
        return Task.CompletedTask;
    }

    /// <summary>Immediately capture one frame (used for synchronous scenarios)</summary>
    public Mat? CaptureFrame()
    {
        lock (_captureLock)
        {
            // Holds the capture lock for the whole read, which stalls other capture users for one
            // frame time.
            if (_capture == null || !_capture.IsOpened())
                return null;

            // The caller owns and must dispose the returned Mat.
            var frame = new Mat();
            if (_capture.Read(frame))
                return frame;

            frame.Dispose();
            return null;
        }
    }

    /// <summary>Enumerate system cameras (DirectShow device index + real VID/PID detection)</summary>
    public static Dictionary<int, string> EnumerateCameras()
    {
        var result = new Dictionary<int, string>();
        // Tries indices 0 to 9 only; a camera at 10 or above is not listed.
        for (int i = 0; i < 10; i++)
        {
            using var cap = new VideoCapture(i, VideoCaptureAPIs.DSHOW);
            if (cap.IsOpened())
            {
                var width = (int)cap.Get(VideoCaptureProperties.FrameWidth);
                var height = (int)cap.Get(VideoCaptureProperties.FrameHeight);

                // Use existing device enumeration (always has real detection values)
                using var scanner = new UsbScannerService();
                var cameraIndices = scanner.DetectVideoCaptureIndices();
                var deviceName = cameraIndices.TryGetValue(i, out var name) ? $"{name} ({width}x{height})" : $"Camera {i} ({width}x{height})";
                result[i] = deviceName;
            }
        }
        return result;
    }

    public void Dispose()
    {
        // Capture is stopped before the VideoCapture is disposed, so the background loop never
        // reads a disposed object.
        StopBackgroundCapture();
        lock (_captureLock)
        {
            _capture?.Dispose();
            _capture = null;
        }
        _captureSem.Dispose();
        _frameLock.Dispose();

        // The resources above are released before the flag check, so a second Dispose hits the
        // semaphores that are already disposed.
        if (_disposed) return;
        _disposed = true;
        GC.SuppressFinalize(this);
    }
}
