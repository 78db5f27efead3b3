/*
 * Wraps a MockCameraService behind ICameraServiceEx. Connection, live, exposure and emission calls
 * go straight to the inner service, and its state-change event is raised again as the adapter's
 * own. The four view bitmaps and the hotspot values are plain settable properties that other code
 * fills in. Of these, only LatestFrame raises PropertyChanged when it is set. Background capture
 * and reset only write a console message.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

using ChipViewer.Core.Services;
using ChipViewer.Infrastructure.Mock;
using ChipViewer.UI.Services;
using OpenCvSharp;

namespace ChipViewer.UI.Adapters
{
    /// <summary>
    /// MockCameraService 适配器
    /// 实现统一接口 ICameraServiceEx，并通过 INotifyPropertyChanged 通知 GUI 更新
    /// </summary>
    public class MockCameraServiceAdapter : ICameraServiceEx, INotifyPropertyChanged
    {
        /// <summary>
        /// The same instance is handed out through InnerService, so callers can change the mock
        /// directly without going through the adapter.
        /// </summary>
        private readonly MockCameraService _inner;
        private WriteableBitmap _latestFrame;

        public MockCameraServiceAdapter(MockCameraService inner)
        {
            _inner = inner;
            // The lambda reads OnStateChanged each time the inner event fires, so handlers added
            // after construction are still reached. If no handler is attached, the
            // null-conditional call does nothing. The subscription is never removed, so the inner
            // service keeps this adapter reachable.
            _inner.OnStateChanged += () => OnStateChanged?.Invoke();
        }

        // ---------- 原 ICameraService 接口 ----------
        public ChipViewer.Core.Models.CameraState State => _inner.State;

        // ① 帧1（灰阶图）—— 带 INotifyPropertyChanged
        public WriteableBitmap LatestFrame
        {
            get => _latestFrame;
            set
            {
                _latestFrame = value;
                // The notification is raised on every set, even when the same bitmap is assigned
                // again.
                OnPropertyChanged(nameof(LatestFrame));
            }
        }

        // ② 帧2（伪彩图）
        public WriteableBitmap View2Pseudocolor { get; set; }

        // ③ 帧3（叠加图）
        public WriteableBitmap View3Overlay { get; set; }

        // ④ 帧4（CAD图）
        public WriteableBitmap View4Cad { get; set; }

        // 热斑坐标
        public int HotspotX { get; set; }
        public int HotspotY { get; set; }
        /// <summary>
        /// Nothing here ties HasHotspot to the coordinates; all three are set independently by
        /// outside code.
        /// </summary>
        public bool HasHotspot { get; set; }

        // 捕获亮场背景
        public void CaptureBackground()
        {
            // No frame is read or stored, so ResetBackground has no state to clear either.
            Console.WriteLine("[MockCameraAdapter] 捕获亮场背景 (Mock)");
        }

        // 重置亮场背景
        public void ResetBackground()
        {
            Console.WriteLine("[MockCameraAdapter] 重置亮场背景 (Mock)");
        }
        public event Action? OnStateChanged;

        // ---------- INotifyPropertyChanged ----------
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Only the LatestFrame setter calls this, so bindings to the other views are not told when
        /// they change.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // ---------- ICameraService 接口方法 ----------
        public Task ConnectAsync(int index = 0, string? name = null, CancellationToken ct = default) => _inner.ConnectAsync(index, name, ct);
        /// <summary>
        /// Each of these returns the inner task unchanged, so faults and cancellation come from the
        /// mock service itself.
        /// </summary>
        public Task DisconnectAsync(CancellationToken ct = default) => _inner.DisconnectAsync(ct);
        public Task StartLiveAsync(CancellationToken ct = default) => _inner.StartLiveAsync(ct);
        public Task StopLiveAsync(CancellationToken ct = default) => _inner.StopLiveAsync(ct);
        public Task SetExposureAsync(double ms, CancellationToken ct = default) => _inner.SetExposureAsync(ms, ct);
        public Task SetPatternIntegAsync(int frames, CancellationToken ct = default) => _inner.SetPatternIntegAsync(frames, ct);
        public Task SetEmissionAsync(double value, CancellationToken ct = default) => _inner.SetEmissionAsync(value, ct);
        public Task StartEmissionAsync(CancellationToken ct = default) => _inner.StartEmissionAsync(ct);
        public Task StopEmissionAsync(CancellationToken ct = default) => _inner.StopEmissionAsync(ct);

        // ---------- 访问底层服务（供 ViewModel 使用） ----------
        public MockCameraService InnerService => _inner;
    }
}
