/*
 * Keeps a list of cameras added through AddCamera and drives one active camera service at a time
 * from UI commands. Selecting or connecting a camera makes its service the active one and
 * subscribes OnFrameAcquired to its FrameAcquired event. Connect does the device work on a pool
 * thread, posts the results to the UI dispatcher and then starts live acquisition. Most commands
 * return at once when no service is active, run the device call through Task.Run, and take their
 * values from SettingsStore.Instance or from the bound properties. The tint, toggle, fan, preset,
 * trigger, reboot and device-info commands act only when the active service is the concrete
 * CameraService.
 */
using System.Collections.ObjectModel;
using ChipViewer.Core.Camera;
using ChipViewer.Core.Helpers;
using ChipViewer.Core.Models;
using ChipViewer.Infrastructure.Logging;
using ChipViewer.Infrastructure.Settings;
using ChipViewer.UI.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;

namespace ChipViewer.UI.ViewModels;

/// <summary>
/// ViewModel for camera discovery, connection, and live acquisition.
/// Supports multi-camera: each camera gets its own ICameraServiceEx.
/// </summary>
public partial class CameraViewModel : ObservableObject
{
    /// <summary>
    /// Lightweight record for the camera combo-box.
    /// </summary>
    public class CameraItem : ObservableObject
    {
        public string DisplayName { get; set; } = "";
        public string DeviceId { get; set; } = "";
        /// <summary>
        /// May be null; Connect logs a warning and returns when the selected entry has no service,
        /// and SelectCameraById then leaves the active service unchanged.
        /// </summary>
        public ICameraServiceEx? Service { get; set; }
        /// <summary>
        /// Returning DisplayName lets a list control show the entry without an item template.
        /// </summary>
        public override string ToString() => DisplayName;
    }

    /// <summary>
    /// Active camera service — switched when user selects a camera from the list.
    /// </summary>
    private ICameraServiceEx? _activeCameraService;
    /// <summary>
    /// A plain field-backed property that raises no property-changed notification, so bindings to
    /// it do not refresh when it is switched.
    /// </summary>
    public ICameraServiceEx? ActiveCameraService
    {
        get => _activeCameraService;
        set => _activeCameraService = value;
    }

    /// <summary>All discovered cameras with their assigned service instances.</summary>
    public ObservableCollection<CameraItem> AvailableCameras { get; } = new();

    /// <summary>
    /// Changing SelectedCamera raises CanExecuteChanged on each listed command, so bound controls
    /// re-query them whenever the selection changes.
    /// </summary>
    [NotifyCanExecuteChangedFor(nameof(ConnectCommand))]
    [NotifyCanExecuteChangedFor(nameof(DisconnectCommand))]
    [NotifyCanExecuteChangedFor(nameof(StartLiveCommand))]
    [NotifyCanExecuteChangedFor(nameof(StopLiveCommand))]
    [NotifyCanExecuteChangedFor(nameof(SetExposureCommand))]
    [NotifyCanExecuteChangedFor(nameof(SetPatternIntegCommand))]
    [NotifyCanExecuteChangedFor(nameof(SetEmissionCommand))]
    [NotifyCanExecuteChangedFor(nameof(SetSensorTemperatureCommand))]
    [NotifyCanExecuteChangedFor(nameof(SetTintCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleHdrCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleAntiBloomingCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleBadPixelCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleRawImagesCommand))]
    [NotifyCanExecuteChangedFor(nameof(SetConversionGainCommand))]
    [NotifyCanExecuteChangedFor(nameof(SetFanSpeedCommand))]
    [NotifyCanExecuteChangedFor(nameof(SetFanModeCommand))]
    [NotifyCanExecuteChangedFor(nameof(SetPresetCommand))]
    [NotifyCanExecuteChangedFor(nameof(SoftwareTriggerCommand))]
    [NotifyCanExecuteChangedFor(nameof(RebootCameraCommand))]
    [NotifyCanExecuteChangedFor(nameof(ReadDeviceInfoCommand))]
    [ObservableProperty]
    private CameraItem? _selectedCamera;

    [ObservableProperty]
    private bool _isConnected;

    [ObservableProperty]
    private bool _connectionError;

    [ObservableProperty]
    private double _temperature;

    [ObservableProperty]
    private bool _isCred2Camera;

    [ObservableProperty]
    private bool _hdrEnabled;

    [ObservableProperty]
    private bool _antiBloomingEnabled;

    [ObservableProperty]
    private bool _badPixelEnabled;

    [ObservableProperty]
    private bool _rawImagesEnabled;

    /// <summary>
    /// Holds the tint code index shown in the UI; SetTint sends it to the camera truncated to uint.
    /// </summary>
    [ObservableProperty]
    private double _tintValue;

    [ObservableProperty]
    private double _tintMin;

    [ObservableProperty]
    private double _tintMax;

    [ObservableProperty]
    private double _sensorTemperature;

    [ObservableProperty]
    private double _peltierTemperature;

    [ObservableProperty]
    private double _heatsinkTemperature;

    /// <summary>
    /// Stays null until a successful connect applies camera parameters, which turns a null value
    /// into "Standard".
    /// </summary>
    [ObservableProperty]
    private string _conversionGain;

    [ObservableProperty]
    private int _fanSpeed;

    [ObservableProperty]
    private string _fanMode;

    [ObservableProperty]
    private string _cameraModel;

    [ObservableProperty]
    private string _cameraUptime;

    [ObservableProperty]
    private string _cameraDate;

    [RelayCommand]
    public async Task Connect()
    {
        // Nothing changes when no camera is selected: IsConnected and ConnectionError keep their
        // current values.
        if (SelectedCamera?.Service == null)
        {
            Log.Warning("[Camera] No camera selected.");
            return;
        }

        var camera = SelectedCamera.Service;
        var cameraName = SelectedCamera.DisplayName;
        // The service becomes active before the connect finishes, so other commands already target
        // it; both failure paths reset it to null.
        ActiveCameraService = camera;

        // Removing before adding keeps a single subscription from this view model when the same
        // camera is connected again.
        camera.FrameAcquired -= OnFrameAcquired;
        camera.FrameAcquired += OnFrameAcquired;

        // The task is discarded, so Connect and its command complete at once and the outcome shows
        // only through IsConnected and ConnectionError; every exception is caught inside the task.
        _ = Task.Run(async () =>
        {
            // Records whether the device link was opened, so the catch block knows whether it must
            // release it.
            bool connectSucceeded = false;
            try
            {
                connectSucceeded = await camera.Connect();
                if (!connectSucceeded)
                {
                    // The name is taken before the pool thread starts, so the log names the camera
                    // being connected even if the selection has changed or been cleared since.
                    Log.Warning("[Camera] Connect returned false for {Name}", cameraName);
                    // Invoke blocks the pool thread until the UI thread has set these properties,
                    // because bound properties are changed here.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        ConnectionError = true;
                        ActiveCameraService = null;
                        IsConnected = false;
                    });
                    return;
                }

                // Blocks the pool thread for half a second after a successful connect, before
                // temperature and parameters are queried.
                System.Threading.Thread.Sleep(500);

                var settings = SettingsStore.Instance;

                double temp = camera.GetTemperature();
                AcquisitionParams acqParams;
                try
                {
                    acqParams = camera.ReadFullParams();
                }
                catch (Exception readParamsEx)
                {
                    Log.Warning("[Camera] ReadFullParams failed, using defaults: {Ex}", readParamsEx.Message);
                    // Only Integration is set in this fallback; every other field keeps whatever
                    // AcquisitionParams initializes it to, and those values reach the UI.
                    acqParams = new AcquisitionParams { Integration = 10f };
                }

                // The view model is populated from the camera's values before the stored exposure
                // overrides Integration, which is then sent to the camera and logged.
                ApplyAcquisitionParams(acqParams);

                // A stored exposure of 25 is sent to the camera and logged as integration 25; a
                // stored value of 0 or less leaves the camera's own integration in place.
                if (settings.CameraExposure > 0)
                {
                    camera.SetExposure(settings.CameraExposure);
                    acqParams.Integration = (float)settings.CameraExposure;
                }

                int actualDevices = camera.GetDeviceCount();
                Log.Information("[Camera] Connected to {Name} — temp={Temp}°C, integration={Int}ms, emission={Em}ms, burstMode={Burst}, TriggerMode={TM}, burstMode=N{NBurst}_Int{IntMs}_Per{PerUs}_Ref{RefMs}",
                    cameraName, temp, acqParams.Integration, acqParams.Emission, acqParams.BurstMode,
                    acqParams.TriggerMode, acqParams.BurstN, acqParams.BurstIntegMs, acqParams.BurstPeriodUs, acqParams.BurstRefillMs);

                // Checked on the pool thread before the UI update; when the live thread is already
                // running, acquisition is not started again.
                bool needsStart = !camera.LiveThread.IsAlive;

                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    IsConnected = true;
                    ConnectionError = false;
                    Temperature = temp;
                    // True only when the camera reports exactly one device.
                    IsCred2Camera = actualDevices == 1;
                    // Model, uptime and date are filled with a fixed string and the local clock,
                    // not read from the camera; ReadDeviceInfo later replaces all three.
                    CameraModel = "Mako G4030 G820";
                    CameraUptime = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} (system)";
                    CameraDate = DateTime.Now.ToString("yyyyMMdd");
                    // Runs on the UI thread with its task discarded, so Connect does not wait for
                    // acquisition to start.
                    if (needsStart)
                        _ = StartLive();
                });
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[Camera] Connect failed for {Name}", cameraName);
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    ConnectionError = true;
                    ActiveCameraService = null;
                    IsConnected = false;
                });
                // A camera that connected before the failure is released here, since Disconnect
                // returns early once the active service is cleared.
                if (connectSucceeded)
                    camera.Disconnect();
            }
        });
    }

    /// <summary>Apply acquisition parameters from camera state to ViewModel.</summary>
    private void ApplyAcquisitionParams(AcquisitionParams p)
    {
        HdrEnabled = p.HdrEnabled;
        AntiBloomingEnabled = p.AntiBloomingEnabled;
        BadPixelEnabled = p.BadPixelEnabled;
        RawImagesEnabled = p.RawImagesEnabled;
        // A negative index means no value from the camera: -1 shows as 13, while 42 shows as 42.
        // The tint range is always fixed at 0 to 140.
        TintValue = p.TintCodeIndex >= 0 ? p.TintCodeIndex : 13;
        TintMin = 0;
        TintMax = 140;
        SensorTemperature = p.SensorTemperature;
        PeltierTemperature = p.PeltierTemperature;
        HeatsinkTemperature = p.HeatsinkTemperature;
        ConversionGain = p.ConversionGain ?? "Standard";
        FanSpeed = p.FanSpeed;
        FanMode = p.FanMode ?? "Off";
    }

    [RelayCommand]
    public async Task Disconnect()
    {
        // With no active service this returns without touching IsConnected.
        if (ActiveCameraService == null) return;
        // Acquisition is stopped before the link is closed, and both calls block a pool thread
        // rather than the UI.
        await Task.Run(() =>
        {
            ActiveCameraService.StopAcquisition();
            ActiveCameraService.Disconnect();
        });
        // Cleared only after both device calls have returned; ConnectionError is left as it was.
        ActiveCameraService = null;
        IsConnected = false;
    }

    [RelayCommand]
    public async Task StartLive()
    {
        if (ActiveCameraService == null) return;
        await Task.Run(() => ActiveCameraService.StartAcquisition());
    }

    [RelayCommand]
    public async Task StopLive()
    {
        if (ActiveCameraService == null) return;
        await Task.Run(() => ActiveCameraService.StopAcquisition());
    }

    [RelayCommand]
    public async Task SetExposure()
    {
        if (ActiveCameraService == null) return;
        // The exposure is read from settings when the command runs and sent as is, with no range
        // check in this method.
        double exposure = SettingsStore.Instance.CameraExposure;
        await Task.Run(() => ActiveCameraService.SetExposure(exposure));
    }

    [RelayCommand]
    public async Task SetPatternInteg()
    {
        if (ActiveCameraService == null) return;
        int interval = SettingsStore.Instance.PatternInteg;
        // PatternInteg from settings is passed to SetPatternInterval.
        await Task.Run(() => ActiveCameraService.SetPatternInterval(interval));
    }

    [RelayCommand]
    public async Task SetEmission()
    {
        if (ActiveCameraService == null) return;
        double emission = SettingsStore.Instance.CameraEmission;
        await Task.Run(() => ActiveCameraService.SetEmission(emission));
    }

    [RelayCommand]
    public async Task StartEmission()
    {
        if (ActiveCameraService == null) return;
        // Emission start and stop have no CanExecute notification from SelectedCamera, unlike most
        // of the other commands.
        await Task.Run(() => ActiveCameraService.StartEmission());
    }

    [RelayCommand]
    public async Task StopEmission()
    {
        if (ActiveCameraService == null) return;
        await Task.Run(() => ActiveCameraService.StopEmission());
    }

    [RelayCommand]
    public void CaptureBackground()
    {
        // Runs synchronously on the calling thread and does nothing when no service is active.
        ActiveCameraService?.CaptureBackground();
    }

    [RelayCommand]
    public void ResetBackground()
    {
        ActiveCameraService?.ResetBackground();
    }

    /// <summary>Select a camera by device ID and switch ActiveCameraService.</summary>
    public void SelectCameraById(string deviceId)
    {
        // Only the first entry with a matching DeviceId is used; an unknown ID changes nothing.
        var item = AvailableCameras.FirstOrDefault(c => c.DeviceId == deviceId);
        if (item != null)
        {
            // Selection and the active service are switched without connecting the camera.
            SelectedCamera = item;
            var camera = item.Service;
            if (camera != null)
            {
                camera.FrameAcquired -= OnFrameAcquired;
                camera.FrameAcquired += OnFrameAcquired;
                ActiveCameraService = camera;
            }
        }
    }

    /// <summary>Add a camera to the available list.</summary>
    public void AddCamera(string displayName, string deviceId, ICameraServiceEx cameraService)
    {
        // No duplicate check is made, so a repeated DeviceId adds a second entry that lookups by
        // ID never reach.
        AvailableCameras.Add(new CameraItem { DisplayName = displayName, DeviceId = deviceId, Service = cameraService });
    }

    /// <summary>Remove a camera from the available list.</summary>
    public void RemoveCamera(string deviceId)
    {
        var item = AvailableCameras.FirstOrDefault(c => c.DeviceId == deviceId);
        if (item != null)
            AvailableCameras.Remove(item);
    }

    [RelayCommand]
    public async Task SetSensorTemperature()
    {
        if (ActiveCameraService == null) return;
        // CameraTempSensor is read on the pool thread inside the lambda, not when the command is
        // invoked.
        await Task.Run(() => { ActiveCameraService.SetSensorTemperature(SettingsStore.Instance.CameraTempSensor); });
    }

    [RelayCommand]
    public async Task SetTint()
    {
        // Any other ICameraServiceEx implementation, or none at all, makes this command return
        // without doing anything.
        if (ActiveCameraService is not CameraService concreteService) return;
        // The cast truncates a fractional value, so 42.9 is sent as 42.
        await Task.Run(() => { concreteService.SetTint((uint)TintValue); });
    }

    [RelayCommand]
    public async Task ToggleHdr()
    {
        if (ActiveCameraService is not CameraService concreteService) return;
        // Sends the current bound value rather than inverting it, so HdrEnabled must already hold
        // the wanted state when the command runs.
        bool newValue = HdrEnabled;
        await Task.Run(() => { concreteService.SetHdrMode(newValue); });
    }

    [RelayCommand]
    public async Task ToggleAntiBlooming()
    {
        if (ActiveCameraService is not CameraService concreteService) return;
        bool newValue = AntiBloomingEnabled;
        await Task.Run(() => { concreteService.SetAntiBlooming(newValue); });
    }

    [RelayCommand]
    public async Task ToggleBadPixel()
    {
        if (ActiveCameraService is not CameraService concreteService) return;
        bool newValue = BadPixelEnabled;
        await Task.Run(() => { concreteService.ToggleBadPixel(newValue); });
    }

    [RelayCommand]
    public async Task ToggleRawImages()
    {
        if (ActiveCameraService is not CameraService concreteService) return;
        bool newValue = RawImagesEnabled;
        await Task.Run(() => { concreteService.ToggleRawImages(newValue); });
    }

    [RelayCommand]
    public async Task SetConversionGain()
    {
        if (ActiveCameraService is not CameraService concreteService) return;
        string? gain = ConversionGain;
        // A null gain is sent as "Standard", the same default that ApplyAcquisitionParams applies.
        await Task.Run(() => { concreteService.SetConversionGain(gain ?? "Standard"); });
    }

    [RelayCommand]
    public async Task SetFanSpeed()
    {
        if (ActiveCameraService is not CameraService concreteService) return;
        int speed = FanSpeed;
        await Task.Run(() => { concreteService.SetFanSpeed(speed); });
    }

    [RelayCommand]
    public async Task SetFanMode()
    {
        if (ActiveCameraService is not CameraService concreteService) return;
        string? mode = FanMode;
        // A null mode is sent as "Off", the same default that ApplyAcquisitionParams applies.
        await Task.Run(() => { concreteService.SetFanMode(mode ?? "Off"); });
    }

    [RelayCommand]
    public async Task SetPreset()
    {
        if (ActiveCameraService is not CameraService concreteService) return;
        await Task.Run(() => { concreteService.SetPreset(); });
    }

    [RelayCommand]
    public async Task SoftwareTrigger()
    {
        if (ActiveCameraService is not CameraService concreteService) return;
        await Task.Run(() => { concreteService.SoftwareTrigger(); });
    }

    [RelayCommand]
    public async Task RebootCamera()
    {
        if (ActiveCameraService is not CameraService concreteService) return;
        await Task.Run(() => { concreteService.RebootCamera(); });
    }

    [RelayCommand]
    public async Task ReadDeviceInfo()
    {
        if (ActiveCameraService is not CameraService concreteService) return;
        // The device read runs on a pool thread, and the three properties are assigned after the
        // await on the caller's context.
        var (model, uptime, date) = await Task.Run(() => concreteService.ReadDeviceInfo());
        CameraModel = model;
        CameraUptime = uptime;
        CameraDate = date;
    }
}
