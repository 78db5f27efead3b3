/*
 * Wraps a UsbCameraService and an ImageProcessingPipeline behind ICameraServiceEx. While live, a
 * background loop polls the camera's latest OpenCV frame about every 33 ms. It clones the frame,
 * runs the pipeline on the WPF dispatcher thread, and then raises PropertyChanged for the four
 * views, whose bitmaps and hotspot values are read from the pipeline. StartLiveAsync starts the
 * loop, and so does any inner state change that reports the camera connected and live.
 * StopLiveAsync, DisconnectAsync and Dispose stop it by cancelling the shared token source.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;

using ChipViewer.Core.Services;
using ChipViewer.Infrastructure.Services;
using ChipViewer.UI.Services;

namespace ChipViewer.UI.Adapters
{
    /// <summary>
    /// UsbCameraService 适配器 - 4帧图像模式
    /// </summary>
    public class UsbCameraServiceAdapter : ICameraServiceEx, INotifyPropertyChanged
    {
        private readonly UsbCameraService _inner;
        private readonly ImageProcessingPipeline _pipeline;
        private Task _frameConversionLoop;
        /// <summary>
        /// This is the token source of the loop that is currently running. It is null before the
        /// first start and after a stop, and it is replaced each time the loop starts.
        /// </summary>
        private CancellationTokenSource _conversionCts;

        public UsbCameraServiceAdapter(UsbCameraService inner)
        {
            _inner = inner;
            // Each adapter owns its own pipeline, which Dispose releases.
            _pipeline = new ImageProcessingPipeline();
            _inner.OnStateChanged += OnInnerStateChanged;
        }

        private void OnInnerStateChanged()
        {
            // Every state change that reports the camera connected and live restarts the loop, not
            // only a reconnect. StartFrameConversion cancels the old loop first, and that loop
            // exits at its next token check.
            if (_inner.State.IsConnected && _inner.State.IsLive)
            {
                System.Console.WriteLine("[UsbCameraAdapter] 检测到摄像头已重连，恢复帧处理...");
                StartFrameConversion();
            }
            // Subscribers are notified after the loop has been restarted.
            OnStateChanged?.Invoke();
        }

        // ---------- ICameraService 接口 ----------
        public ChipViewer.Core.Models.CameraState State => _inner.State;

        // ① 帧1（灰阶图）
        // The pipeline owns the bitmaps; each is read from it on every get.
        public WriteableBitmap LatestFrame => _pipeline.View1Gray;

        // ② 帧2（伪彩图）
        public WriteableBitmap View2Pseudocolor => _pipeline.View2Pseudocolor;

        // ③ 帧3（叠加图）
        public WriteableBitmap View3Overlay => _pipeline.View3Overlay;

        // ④ 帧4（CAD图）
        public WriteableBitmap View4Cad => _pipeline.View4Cad;

        // 热斑坐标
        public int HotspotX => _pipeline.HotspotX;
        public int HotspotY => _pipeline.HotspotY;
        public bool HasHotspot => _pipeline.HasHotspot;

        public event Action OnStateChanged;
        public event PropertyChangedEventHandler? PropertyChanged
        {
            // A handler added here hears both the adapter's view notifications, sent with the
            // adapter as sender, and whatever the pipeline raises itself.
            add { _propertyChanged += value; _pipeline.PropertyChanged += value; }
            remove { _propertyChanged -= value; _pipeline.PropertyChanged -= value; }
        }
        /// <summary>
        /// This backing delegate holds only the adapter-side subscriptions used by
        /// RaisePropertyChange.
        /// </summary>
        private PropertyChangedEventHandler _propertyChanged;

        private void RaisePropertyChange(string name)
        {
            _propertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        // 捕获亮场背景
        public void CaptureBackground()
        {
            var mat = _inner.LatestMatFrame;
            // If there is no usable frame, a message is logged and any background captured earlier
            // is left in place.
            if (mat != null && !mat.Empty())
            {
                _pipeline.CaptureBrightfield(mat);
            }
            else
            {
                System.Console.WriteLine("[UsbCameraAdapter] 无帧可捕获亮场背景");
            }
        }

        // 重置亮场背景
        public void ResetBackground()
        {
            _pipeline.ResetBrightfield();
            System.Console.WriteLine("[UsbCameraAdapter] 亮场背景已重置");
        }

        // ---------- ICameraService 接口方法 ----------
        public Task ConnectAsync(int index = 0, string? name = null, CancellationToken ct = default) => _inner.ConnectAsync(index, name, ct);

        public Task DisconnectAsync(CancellationToken ct = default)
        {
            // Cancelling before the camera disconnects stops the loop from polling a closing
            // device; the loop's copied token stays cancelled after disposal.
            _conversionCts?.Cancel();
            _conversionCts?.Dispose();
            _conversionCts = null;
            return _inner.DisconnectAsync(ct);
        }

        public Task StartLiveAsync(CancellationToken ct = default)
        {
            // The loop starts without awaiting the inner start. Until the camera delivers frames,
            // it sees null or empty frames and just sleeps.
            var task = _inner.StartLiveAsync(ct);
            StartFrameConversion();
            return task;
        }

        public Task StopLiveAsync(CancellationToken ct = default)
        {
            _conversionCts?.Cancel();
            _conversionCts?.Dispose();
            _conversionCts = null;
            return _inner.StopLiveAsync(ct);
        }

        public Task SetExposureAsync(double ms, CancellationToken ct = default) => _inner.SetExposureAsync(ms, ct);
        public Task SetPatternIntegAsync(int frames, CancellationToken ct = default) => _inner.SetPatternIntegAsync(frames, ct);
        public Task SetEmissionAsync(double value, CancellationToken ct = default) => _inner.SetEmissionAsync(value, ct);
        public Task StartEmissionAsync(CancellationToken ct = default) => _inner.StartEmissionAsync(ct);
        public Task StopEmissionAsync(CancellationToken ct = default) => _inner.StopEmissionAsync(ct);

        // ---------- 4帧图像处理循环 ----------
        private void StartFrameConversion()
        {
            // Cancelling the previous source before replacing it keeps an older loop from running
            // alongside the new one.
            if (_conversionCts != null)
            {
                _conversionCts.Cancel();
                _conversionCts.Dispose();
            }
            _conversionCts = new CancellationTokenSource();
            var token = _conversionCts.Token;
            
            Console.WriteLine("[UsbCameraAdapter] Starting 4-quadrant frame processing loop");
            
            _frameConversionLoop = Task.Run(() =>
            {
                // frameCount counts iterations that found a frame, not distinct frames. The same
                // camera frame is processed again if no new one arrived within the sleep.
                int frameCount = 0;
                
                while (!token.IsCancellationRequested)
                {
                    Mat frame = _inner.LatestMatFrame;
                    if (frame != null && !frame.Empty())
                    {
                        try
                        {
                            frameCount++;
                            // The first three frames are logged, then every hundredth: 1, 2, 3,
                            // 100, 200 and so on.
                            if (frameCount <= 3 || frameCount % 100 == 0)
                            {
                                Console.WriteLine($"[UsbCameraAdapter] Frame #{frameCount}: {frame.Width}x{frame.Height}");
                            }
                            
                            // The clone gives the UI thread its own copy, so the camera can
                            // write the next frame into LatestMatFrame while the pipeline reads
                            // it. It is released
                            // once the frame has been handled, as Invoke below waits for that.
                            using Mat frameClone = frame.Clone();
                            
                            // Without an application dispatcher, the clone is made and released
                            // but nothing is processed.
                            if (Application.Current?.Dispatcher != null)
                            {
                                // Invoke blocks the loop thread until the callback finishes, and
                                // Background priority makes it wait behind other UI work. Each
                                // iteration therefore takes 33 ms plus the processing time; with
                                // 20 ms of processing that is about 53 ms, or roughly 19 frames
                                // per second.
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    try
                                    {
                                        // 只处理图像，不操作 UI
                                        _pipeline.ProcessFrame(frameClone);
                                        
                                        // WriteableBitmap 属性变化通知（触发 WPF 绑定更新）
                                        RaisePropertyChange(nameof(LatestFrame));
                                        // All four view names are raised after every processed
                                        // frame, so bindings read the bitmaps again from the
                                        // pipeline. The hotspot properties are not raised here.
                                        RaisePropertyChange(nameof(View2Pseudocolor));
                                        RaisePropertyChange(nameof(View3Overlay));
                                        RaisePropertyChange(nameof(View4Cad));
                                    }
                                    catch (Exception ex)
                                    {
                                        // A pipeline error is logged and skipped, and the loop
                                        // keeps running.
                                        Console.WriteLine($"[UsbCameraAdapter] Pipeline error: {ex.Message}");
                                    }
                                }, System.Windows.Threading.DispatcherPriority.Background);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Errors outside the dispatcher callback are also logged; the loop
                            // then sleeps and tries the next frame.
                            Console.WriteLine($"[UsbCameraAdapter] Frame error: {ex.Message}");
                        }
                    }
                    // The sleep caps the loop near 30 iterations per second and keeps it from
                    // spinning while no frame is available.
                    Thread.Sleep(33);  // ~30fps
                }
                
                Console.WriteLine($"[UsbCameraAdapter] Frame processing loop stopped (total {frameCount} frames)");
            });
        }

        public UsbCameraService InnerService => _inner;
        
        /// <summary>
        /// Disposal stops the loop and releases the pipeline. It does not disconnect the camera;
        /// that is still done through DisconnectAsync.
        /// </summary>
        public void Dispose()
        {
            _conversionCts?.Cancel();
            _conversionCts?.Dispose();
            _conversionCts = null;
            _pipeline.Dispose();
        }
    }
}
