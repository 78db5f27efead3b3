/*
 * Two wrappers let a mock camera service and a USB camera service be used through
 * ICameraServiceEx. Each forwards its properties, events and commands to the wrapped object in
 * _innerService and keeps no state of its own. The mock wrapper also lets callers write the frame
 * bitmaps and hotspot values through to the wrapped service. The USB wrapper exposes those values
 * read-only and forwards Dispose. Event subscriptions are attached straight to the wrapped
 * service's events. Each wrapper's InnerService returns the wrapped object for callers that need
 * more than the interface.
 */
using System;
using System.Windows.Media.Imaging;
using System.Threading;
using System.Threading.Tasks;
using ChipViewer.Core.Enums;
using ChipViewer.Core.Models;
using ChipViewer.Core.Services;
using ChipViewer.Infrastructure.Mock;
using ChipViewer.Infrastructure.Services;
using ChipViewer.UI.Services;

namespace ChipViewer.UI.Adapters
{
    /// <summary>
    /// Adapts MockCameraService to ICameraServiceEx interface for UI consumption.
    /// </summary>
    public class MockCameraServiceAdapter : ICameraServiceEx
    {
        /// <summary>
        /// Every member below reads or calls through this field; the adapter holds no copies of
        /// frames, hotspot or state.
        /// </summary>
        private MockCameraService _innerService = null!;

        /// <summary>
        /// State is read from the wrapped service on each access rather than cached, so it matches
        /// the wrapped service's current value.
        /// </summary>
        public CameraState State => _innerService.State;

        public WriteableBitmap? LatestFrame
        {
            get => _innerService.LatestFrame;
            // Assigning here replaces the bitmap on the wrapped service itself, so anything else
            // holding that service sees the new frame too.
            set => _innerService.LatestFrame = value;
        }

        public WriteableBitmap? View2Pseudocolor
        {
            get => _innerService.View2Pseudocolor;
            set => _innerService.View2Pseudocolor = value;
        }

        public WriteableBitmap? View3Overlay
        {
            get => _innerService.View3Overlay;
            set => _innerService.View3Overlay = value;
        }

        public WriteableBitmap? View4Cad
        {
            get => _innerService.View4Cad;
            set => _innerService.View4Cad = value;
        }

        public int HotspotX
        {
            get => _innerService.HotspotX;
            // HotspotX, HotspotY and HasHotspot are three separate forwards; nothing here ties
            // them together, so a caller changing the hotspot sets each one itself.
            set => _innerService.HotspotX = value;
        }

        public int HotspotY
        {
            get => _innerService.HotspotY;
            set => _innerService.HotspotY = value;
        }

        public bool HasHotspot
        {
            get => _innerService.HasHotspot;
            set => _innerService.HasHotspot = value;
        }

        public void CaptureBackground()
        {
            _innerService.CaptureBackground();
        }

        public void ResetBackground()
        {
            _innerService.ResetBackground();
        }

        public event Action? OnStateChanged
        {
            // Handlers are added to the wrapped service's event rather than to a list on the
            // adapter, so removing one works with the same delegate through either object.
            add => _innerService.OnStateChanged += value;
            remove => _innerService.OnStateChanged -= value;
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged
        {
            // PropertyChanged handlers live on the wrapped service's event, so notifications that
            // service raises carry whatever sender it passes.
            add => _innerService.PropertyChanged += value;
            remove => _innerService.PropertyChanged -= value;
        }

        protected virtual void OnPropertyChanged(string propertyName)
            => _innerService.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));

        public Task ConnectAsync(int index = 0, string? name = null, CancellationToken ct = default)
        {
            // Arguments and the cancellation token pass through unchanged; the returned task is
            // the wrapped service's own, so awaiting it observes its exceptions and cancellation.
            return _innerService.ConnectAsync(index, name, ct);
        }

        public Task DisconnectAsync(CancellationToken ct = default)
        {
            return _innerService.DisconnectAsync(ct);
        }

        public Task StartLiveAsync(CancellationToken ct = default)
        {
            return _innerService.StartLiveAsync(ct);
        }

        public Task StopLiveAsync(CancellationToken ct = default)
        {
            return _innerService.StopLiveAsync(ct);
        }

        public Task SetExposureAsync(double ms, CancellationToken ct = default)
        {
            return _innerService.SetExposureAsync(ms, ct);
        }

        public Task SetPatternIntegAsync(int frames, CancellationToken ct = default)
        {
            return _innerService.SetPatternIntegAsync(frames, ct);
        }

        public Task SetEmissionAsync(double value, CancellationToken ct = default)
        {
            return _innerService.SetEmissionAsync(value, ct);
        }

        public Task StartEmissionAsync(CancellationToken ct = default)
        {
            return _innerService.StartEmissionAsync(ct);
        }

        public Task StopEmissionAsync(CancellationToken ct = default)
        {
            return _innerService.StopEmissionAsync(ct);
        }

        /// <summary>
        /// Exposes the wrapped mock so callers can reach members that ICameraServiceEx does not
        /// declare.
        /// </summary>
        public MockCameraService InnerService => _innerService;
    }

    /// <summary>
    /// Adapts UsbCameraService to ICameraServiceEx interface for UI consumption.
    /// </summary>
    public class UsbCameraServiceAdapter : ICameraServiceEx
    {
        /// <summary>
        /// Unlike the mock adapter, this wrapper exposes frames and hotspot read-only, so they
        /// cannot be replaced through the adapter.
        /// </summary>
        private UsbCameraService _innerService = null!;

        public CameraState State => _innerService.State;

        public WriteableBitmap? LatestFrame => _innerService.LatestFrame;

        public WriteableBitmap? View2Pseudocolor => _innerService.View2Pseudocolor;

        public WriteableBitmap? View3Overlay => _innerService.View3Overlay;

        public WriteableBitmap? View4Cad => _innerService.View4Cad;

        public int HotspotX => _innerService.HotspotX;
        public int HotspotY => _innerService.HotspotY;
        public bool HasHotspot => _innerService.HasHotspot;
        public void CaptureBackground() => _innerService.CaptureBackground();
        public void ResetBackground() => _innerService.ResetBackground();

        public event Action? OnStateChanged
        {
            add => _innerService.OnStateChanged += value;
            remove => _innerService.OnStateChanged -= value;
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged
        {
            add => _innerService.PropertyChanged += value;
            remove => _innerService.PropertyChanged -= value;
        }

        public Task ConnectAsync(int index = 0, string? name = null, CancellationToken ct = default)
        {
            return _innerService.ConnectAsync(index, name, ct);
        }

        public Task DisconnectAsync(CancellationToken ct = default)
        {
            return _innerService.DisconnectAsync(ct);
        }

        public Task StartLiveAsync(CancellationToken ct = default)
        {
            return _innerService.StartLiveAsync(ct);
        }

        public Task StopLiveAsync(CancellationToken ct = default)
        {
            return _innerService.StopLiveAsync(ct);
        }

        public Task SetExposureAsync(double ms, CancellationToken ct = default)
        {
            return _innerService.SetExposureAsync(ms, ct);
        }

        public Task SetPatternIntegAsync(int frames, CancellationToken ct = default)
        {
            return _innerService.SetPatternIntegAsync(frames, ct);
        }

        public Task SetEmissionAsync(double value, CancellationToken ct = default)
        {
            return _innerService.SetEmissionAsync(value, ct);
        }

        public Task StartEmissionAsync(CancellationToken ct = default)
        {
            return _innerService.StartEmissionAsync(ct);
        }

        public Task StopEmissionAsync(CancellationToken ct = default)
        {
            return _innerService.StopEmissionAsync(ct);
        }

        /// <summary>
        /// Exposes the wrapped USB service for members outside ICameraServiceEx. Disposing through
        /// this adapter disposes that same object, so any holder of InnerService shares the
        /// disposal.
        /// </summary>
        public UsbCameraService InnerService => _innerService;

        // Dispose (cleanup)
        public void Dispose() => _innerService.Dispose();
    }

}
