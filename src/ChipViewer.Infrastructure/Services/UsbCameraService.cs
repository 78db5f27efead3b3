/*
 * Wraps an OpenCV VideoCapture as the camera service. ConnectAsync opens a device index with
 * DirectShow, falls back to any backend, and records the frame rate in the shared CameraState.
 * StartLiveAsync runs CaptureLoop on a pool thread. That loop calls CaptureFrame at about the
 * recorded rate, and retries opening the same index once a second when the capture is missing or
 * closed. CaptureFrame turns each frame into three-channel BGR in LatestMatFrame, which other
 * threads read. StopLiveAsync, DisconnectAsync and Dispose cancel the loop and wait up to one
 * second before releasing the capture; state changes raise OnStateChanged, during reconnects from
 * the loop thread.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using OpenCvSharp;
using ChipViewer.Core.Models;
using ChipViewer.Core.Services;

namespace ChipViewer.Infrastructure.Services
{
    public class UsbCameraService : ICameraService, IDisposable
    {
        /// <summary>
        /// Null until ConnectAsync succeeds and again after DisconnectAsync or Dispose; CaptureLoop
        /// replaces it from its own thread when it reconnects.
        /// </summary>
        private VideoCapture? _capture;
        /// <summary>
        /// Holds the running CaptureLoop task; a non-null _loopCts is what ConnectAsync takes as
        /// live mode being on.
        /// </summary>
        private Task? _captureLoop;
        private CancellationTokenSource? _loopCts;
        /// <summary>
        /// Makes a second Dispose call return at once.
        /// </summary>
        private bool _isDisposed;
        
        /// <summary>
        /// -1 while unconnected; CaptureLoop reopens whatever index is stored here.
        /// </summary>
        public int CameraIndex { get; private set; } = -1;
        public string CameraName { get; private set; } = "USB Camera";

        /// <summary>
        /// 640x480 is used only when there is no capture; an open capture that reports zero gives
        /// zero.
        /// </summary>
        public (int width, int height) Resolution => (_capture?.FrameWidth ?? 640, _capture?.FrameHeight ?? 480);
        /// <summary>
        /// Reads the raw capture property, so unlike _state.FrameRate it can be zero or negative
        /// when the driver reports no rate.
        /// </summary>
        public double Fps => _capture?.Fps ?? 30;

        /// <summary>
        /// Handlers run on whichever thread changed the state, including the capture loop thread
        /// during reconnects.
        /// </summary>
        public event Action? OnStateChanged;

        /// <summary>
        /// Written by CaptureFrame on the loop thread and set to null on connect, disconnect and a
        /// lost device; readers get the same Mat that later frames overwrite.
        /// </summary>
        public Mat? LatestMatFrame { get; private set; }

        /// <summary>
        /// One instance for the service's lifetime, so callers holding State see later changes
        /// without fetching it again.
        /// </summary>
        private readonly CameraState _state = new CameraState();
        public CameraState State => _state;

        /// <summary>
        /// Opens synchronously and returns a completed task; throws ArgumentException for a
        /// negative index and InvalidOperationException when neither backend opens.
        /// </summary>
        public Task ConnectAsync(int index, string? name = null, CancellationToken ct = default)
        {
            if (index < 0)
                throw new ArgumentException("Invalid camera index", nameof(index));

            try
            {
                // Releases any earlier capture first, so a second connect switches cameras instead
                // of holding two handles on the device. A running live loop is stopped before the
                // capture it reads is released, and started again on the new capture below. The
                // earlier camera's last frame is dropped, so the new camera's frames go into a new
                // Mat instead of resizing one a reader may be copying.
                var wasLive = _loopCts != null;
                // StopLiveAsync does all its work before returning a completed task, so it is not
                // awaited.
                if (wasLive) StopLiveAsync(ct);
                if (_capture != null)
                {
                    _capture.Release();
                    _capture.Dispose();
                    _capture = null;
                    LatestMatFrame = null;
                }

                _capture = new VideoCapture(index, VideoCaptureAPIs.DSHOW);
                
                // 回退: 如果 DSHOW 打不开，尝试默认后端
                if (!_capture.IsOpened())
                {
                    // The failed capture is released before the fallback opens, so only one handle
                    // exists at a time.
                    _capture.Release();
                    _capture.Dispose();
                    _capture = new VideoCapture(index, VideoCaptureAPIs.ANY);
                    
                    if (!_capture.IsOpened())
                    {
                        _state.IsConnected = false;
                        _state.IsLive = false;
                        Console.WriteLine($"[UsbCamera] Failed to open camera index {index}");
                        // Thrown inside the try, so the catch below also logs it and rethrows it
                        // unchanged.
                        throw new InvalidOperationException($"无法打开摄像头 (索引: {index})");
                    }
                }

                // 设置状态
                CameraIndex = index;
                // A null name for index 2 gives "USB Camera #2".
                CameraName = name ?? $"USB Camera #{index}";

                int width = _capture.FrameWidth;
                int height = _capture.FrameHeight;
                double fps = _capture.Fps;
                
                // USB 工业相机通常不报帧率，回退到 30fps
                if (fps <= 0)
                {
                    // Only the stored FrameRate gets this default; the Fps property still returns
                    // the raw value.
                    fps = 30;
                    Console.WriteLine($"[UsbCamera] Fallback to default FPS: 30");
                }

                Console.WriteLine($"[UsbCamera] Connected: {CameraName} ({width}x{height} @ {fps:F1}fps)");

                _state.IsConnected = true;
                // Truncated to int, so 29.97 fps becomes 29 and CaptureLoop then sleeps 1000 / 29
                // = 34 ms per frame.
                _state.FrameRate = (int)fps;
                
                OnStateChanged?.Invoke();
                // The loop is restarted on the new capture only when one was running before the
                // switch.
                if (wasLive) StartLiveAsync(ct);
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                // Any failure, including the one thrown above, marks the service disconnected
                // before the exception reaches the caller.
                _state.IsConnected = false;
                Console.WriteLine("[UsbCamera] Connect failed: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Stops live mode first so the loop is no longer reading when the capture is released;
        /// CameraName is kept, so the log names the last camera.
        /// </summary>
        public Task DisconnectAsync(CancellationToken ct = default)
        {
            StopLiveAsync(ct);

            if (_capture != null)
            {
                _capture.Release();
                _capture.Dispose();
                _capture = null;
            }

            CameraIndex = -1;
            _state.IsConnected = false;
            _state.IsLive = false;
            LatestMatFrame = null;
            
            Console.WriteLine("[UsbCamera] Disconnected: " + CameraName);
            OnStateChanged?.Invoke();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Without an open capture this only logs, so callers get a completed task rather than an
        /// exception.
        /// </summary>
        public Task StartLiveAsync(CancellationToken ct = default)
        {
            if (_capture == null || !_capture.IsOpened())
            {
                Console.WriteLine("[UsbCamera] Cannot start live: camera not connected");
                return Task.CompletedTask;
            }

            // Cancels any running loop and waits for it, up to 1 s as in StopLiveAsync, before
            // starting another, so at most one loop reads the capture.
            if (_loopCts != null)
            {
                _loopCts.Cancel();
                _loopCts.Dispose();
                _captureLoop?.Wait(1000);
            }

            // A fresh token source per loop, so cancelling an old loop cannot stop the new one.
            _loopCts = new CancellationTokenSource();
            _state.IsLive = true;

            // The token is copied to a local before Task.Run, so the loop keeps its own token
            // after _loopCts is replaced or set to null.
            var loopToken = _loopCts.Token;
            _captureLoop = Task.Run(() => CaptureLoop(loopToken));
            
            Console.WriteLine("[UsbCamera] Live preview started");
            OnStateChanged?.Invoke();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Can be called when not live: both fields are then null, and it still clears IsLive, logs
        /// and raises OnStateChanged.
        /// </summary>
        public Task StopLiveAsync(CancellationToken ct = default)
        {
            if (_loopCts != null)
            {
                _loopCts.Cancel();
                _loopCts.Dispose();
                _loopCts = null;
            }

            if (_captureLoop != null)
            {
                // 短超时等待，避免 UI 阻断
                _captureLoop.Wait(1000);
                // If the loop has not finished within the second, the field is cleared anyway and
                // the loop stops at its next token check.
                _captureLoop = null;
            }

            _state.IsLive = false;
            Console.WriteLine("[UsbCamera] Live preview stopped");
            OnStateChanged?.Invoke();
            return Task.CompletedTask;
        }

        /// <summary>
        /// The value is kept in state even with no open camera or when the driver rejects it, and
        /// reaches OpenCV unconverted.
        /// </summary>
        public Task SetExposureAsync(double ms, CancellationToken ct = default)
        {
            _state.ExposureValue = ms;
            if (_capture != null && _capture.IsOpened())
            {
                // OpenCV 曝光值通常是 0-100 或负数，这里尝试设置 Exposure 属性
                // 注意：USB相机是否支持调节曝光完全取决于驱动。
                bool result = _capture.Set(VideoCaptureProperties.Exposure, ms);
                Console.WriteLine($"[UsbCamera] Exposure: {ms}ms {(result ? "applied" : "not supported by driver")}");
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// This and the next three methods only record values in the shared state; nothing is sent
        /// to the camera.
        /// </summary>
        public Task SetPatternIntegAsync(int frames, CancellationToken ct = default)
        {
            _state.PatternInteg = frames;
            return Task.CompletedTask;
        }

        public Task SetEmissionAsync(double value, CancellationToken ct = default)
        {
            _state.Emission = value;
            return Task.CompletedTask;
        }

        public Task StartEmissionAsync(CancellationToken ct = default) 
        { 
            _state.EmissionRunning = true; 
            return Task.CompletedTask; 
        }
        
        public Task StopEmissionAsync(CancellationToken ct = default) 
        { 
            _state.EmissionRunning = false; 
            return Task.CompletedTask; 
        }

        /// <summary>
        /// Returns a 3-channel BGR copy, or null when there is no capture, the read fails or the
        /// frame is empty. The copy is made into LatestMatFrame, so the caller and that property
        /// share one Mat, whose pixels the next frame overwrites.
        /// </summary>
        public Mat? CaptureFrame()
        {
            if (_capture == null || !_capture.IsOpened())
                return null;

            var mat = new Mat();
            try
            {
                // The temporary mat is freed in finally; each branch below copies into the stored
                // frame so it outlives it. The stored frame's buffer is reused from frame to frame,
                // so live preview does not leave a native buffer per frame to the finalizer.
                if (!_capture.Read(mat))
                    return null;

                if (mat.Empty())
                    return null;

                // 统一输出为 3 通道 BGR 图像
                if (mat.Channels() == 1)
                {
                    // GRAY2BGR repeats the single channel into all three, so a 640x480 one-channel
                    // frame becomes 640x480 with three channels.
                    using var gray = new Mat();
                    Cv2.CvtColor(mat, gray, ColorConversionCodes.GRAY2BGR, 0);
                    gray.CopyTo(LatestMatFrame ??= new Mat()); // 兼容之前的 3 通道解析模式
                }
                else if (mat.Channels() == 3)
                {
                    // 假设 DirectShow 返回的是 Bayer 转出来的彩图或者真是彩图
                    mat.CopyTo(LatestMatFrame ??= new Mat());
                }
                else if (mat.Channels() == 4)
                {
                    using var bgr = new Mat();
                    Cv2.CvtColor(mat, bgr, ColorConversionCodes.BGRA2BGR, 0);
                    bgr.CopyTo(LatestMatFrame ??= new Mat());
                }

                // Frames with two channels or more than four are not copied, so the previous
                // frame, or null, is returned for them.
                return LatestMatFrame;
            }
            finally
            {
                mat?.Dispose();
            }
        }

        /// <summary>
        /// Runs until its token is cancelled; each pass either reads one frame and sleeps, or runs
        /// one reconnect round of up to 30 attempts when the capture is missing or closed.
        /// </summary>
        private void CaptureLoop(CancellationToken token)
        {
            int reconnectCount = 0;
            int maxReconnectAttempts = 30; // 最多尝试 30 次，每次间隔 1 秒
            
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // 检测摄像头是否已断开
                    if (_capture == null || !_capture.IsOpened())
                    {
                        Console.WriteLine("[UsbCamera] 检测到摄像头已断开，尝试重连...");
                        _state.IsConnected = false;
                        _state.IsLive = false;
                        // The stale frame is dropped so readers stop showing the last image of the
                        // lost device.
                        LatestMatFrame = null;
                        OnStateChanged?.Invoke();
                        
                        // 尝试重连
                        bool reconnected = false;
                        for (int i = 0; i < maxReconnectAttempts; i++)
                        {
                            if (token.IsCancellationRequested)
                                break;
                                
                            try
                            {
                                // Uses the DirectShow-then-any order of ConnectAsync on the stored
                                // CameraIndex.
                                var testCapture = new VideoCapture(CameraIndex, VideoCaptureAPIs.DSHOW);
                                if (!testCapture.IsOpened())
                                {
                                    testCapture.Release();
                                    testCapture.Dispose();
                                    testCapture = new VideoCapture(CameraIndex, VideoCaptureAPIs.ANY);
                                }
                                
                                if (testCapture.IsOpened())
                                {
                                    // 重连成功
                                    _capture?.Release();
                                    _capture?.Dispose();
                                    _capture = testCapture;
                                    
                                    int width = _capture.FrameWidth;
                                    int height = _capture.FrameHeight;
                                    double fps = _capture.Fps <= 0 ? 30 : _capture.Fps;
                                    
                                    _state.FrameRate = (int)fps;
                                    _state.IsConnected = true;
                                    // IsLive goes back to true because this same loop keeps
                                    // running on the new capture.
                                    _state.IsLive = true;
                                    reconnectCount = 0;
                                    
                                    Console.WriteLine($"[UsbCamera] 重连成功: {CameraName} ({width}x{height} @ {fps:F1}fps)");
                                    OnStateChanged?.Invoke();
                                    reconnected = true;
                                    break;
                                }
                                else
                                {
                                    testCapture?.Release();
                                    testCapture?.Dispose();
                                }
                            }
                            catch
                            {
                                // 继续重试
                            }
                            
                            // Also reached after a failed attempt or a caught exception, so a
                            // round lasts about 30 s when the device never returns.
                            Thread.Sleep(1000); // 每次重试间隔 1 秒
                        }
                        
                        // After a failed round, continue goes around again; the capture is still
                        // closed, so a new round starts until cancellation.
                        if (!reconnected && !token.IsCancellationRequested)
                        {
                            Console.WriteLine($"[UsbCamera] 重连失败 (尝试 {maxReconnectAttempts} 次)");
                            _state.IsConnected = false;
                            _state.IsLive = false;
                            OnStateChanged?.Invoke();
                        }
                        continue;
                    }
                    
                    CaptureFrame();
                    
                    // 根据当前采集速率动态调节休眠时间
                    int delayMs = _state.FrameRate > 0 ? (1000 / _state.FrameRate) : 33;
                    Thread.Sleep(delayMs);
                }
                catch (OperationCanceledException)
                {
                    // These two exceptions end the loop; any other is logged and the loop retries
                    // after 100 ms.
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[UsbCamera] Capture loop error: " + ex.Message);
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// 枚举系统上可用的相机索引 (0 到 9)
        /// </summary>
        public static System.Collections.Generic.Dictionary<int, string> EnumerateCameras()
        {
            // The scanner lives only for this call; its constructor also starts a WMI
            // device-change watcher that its Dispose stops.
            using var scanner = new UsbScannerService();
            return scanner.DetectVideoCaptureIndices();
        }

        public void Dispose()
        {
            // Unlike StopLiveAsync and DisconnectAsync, this raises no OnStateChanged and leaves
            // State unchanged.
            if (_isDisposed) return;
            _isDisposed = true;

            _loopCts?.Cancel();
            _loopCts?.Dispose();
            _captureLoop?.Wait(1000);

            if (_capture != null)
            {
                _capture.Release();
                _capture.Dispose();
                _capture = null;
            }

            // Only here is the stored frame disposed, which also disposes the Mat a caller got
            // from CaptureFrame.
            LatestMatFrame?.Dispose();
            LatestMatFrame = null;
        }
    }
}
