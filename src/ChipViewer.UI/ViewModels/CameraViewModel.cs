/*
 * Holds the UI state for one or more cameras and forwards user commands to whichever camera
 * service is active. Cameras are registered with AddCamera under a unique device id, and choosing
 * one through SelectedCamera or SelectCameraById switches ActiveCameraService. Every switch reruns
 * UpdateCred2Properties, which copies CRED2 settings and readings into bindable properties.
 * Connect and Disconnect set IsConnected, and a change of selection copies it from the service's
 * State. The CRED2 commands act only on a connected CredCameraService; on a mock or other camera
 * they return without doing anything.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ChipViewer.UI.Services;
using ChipViewer.Core.Models;
using System.Collections.ObjectModel;

namespace ChipViewer.UI.ViewModels;

/// <summary>
/// 相机视图模型 - 支持双相机 + CRED2 参数控制
/// </summary>
public partial class CameraViewModel : ObservableObject
{
    #region 动态相机服务 (核心：能够切换当前活动相机)
    /// <summary>
    /// Active camera service — switched when user selects a camera from the list.
    /// </summary>
    private ICameraServiceEx? _activeCameraService;
    /// <summary>
    /// 当前活动的相机服务 - 可动态切换
    /// </summary>
    public ICameraServiceEx ActiveCameraService 
    { 
        get => _activeCameraService;
        // Every assignment, even of the same service, raises the change notification and rereads
        // the CRED2 values, so reassigning the current service is how the code forces a refresh;
        // OnSelectedCameraChanged relies on this.
        set
        {
            _activeCameraService = value;
            OnPropertyChanged(nameof(ActiveCameraService));
            UpdateCred2Properties();
        }
    }
    
    /// <summary>
    /// 可用相机列表
    /// </summary>
    public ObservableCollection<CameraItem> AvailableCameras { get; } = new();
    
    /// <summary>
    /// 当前选中的相机项目 - 选择时设置 ActiveCameraService
    /// </summary>
    [ObservableProperty]
    private CameraItem? _selectedCamera;
    #endregion

    #region 属性
    /// <summary>
    /// Gates the live, exposure, pattern, emission-level and all CRED2 commands; set by Connect and
    /// Disconnect and copied from the service's State when the selection changes.
    /// </summary>
    [ObservableProperty]
    private bool _isConnected = false;

    /// <summary>
    /// True only after Connect threw; cleared by a successful Connect or by Disconnect.
    /// </summary>
    [ObservableProperty]
    private bool _connectionError = false;

    /// <summary>
    /// Setpoint sent by SetSensorTemperature; the measured value comes back in SensorTemperature.
    /// </summary>
    [ObservableProperty]
    private double _temperature = 30.0f;

    /// <summary>
    /// True while the active service is the real or the mock CRED2 service; Disconnect clears it
    /// even though the service type is unchanged, and the next assignment of ActiveCameraService
    /// sets it again.
    /// </summary>
    [ObservableProperty]
    private bool _isCred2Camera = false;
    #endregion

    #region CRED2 参数
    /// <summary>
    /// These three flags are read from a connected CRED2 service on each service switch, and the
    /// toggle commands flip them locally before sending.
    /// </summary>
    [ObservableProperty]
    private bool _hdrEnabled = false;

    [ObservableProperty]
    private bool _antiBloomingEnabled = false;

    [ObservableProperty]
    private bool _badPixelEnabled = false;

    /// <summary>
    /// Never read from the camera, so it starts false and only reflects what ToggleRawImages last
    /// sent.
    /// </summary>
    [ObservableProperty]
    private bool _rawImagesEnabled = false;

    /// <summary>
    /// Value and range start at 0 and 0–90 and are replaced from the camera on each connected read;
    /// SetTint sends TintValue without checking it against this range.
    /// </summary>
    [ObservableProperty]
    private double _tintValue = 0.0f;

    [ObservableProperty]
    private double _tintMin = 0.0f;

    [ObservableProperty]
    private double _tintMax = 90.0f;
    
    /// <summary>
    /// Buffers for GetTintRange, which takes ref arguments: a generated property cannot be passed
    /// by ref, and passing _tintMin directly would skip the change notification, so the range lands
    /// here first and is then assigned through TintMin and TintMax.
    /// </summary>
    private double _localTintMin = 0.0f;
    private double _localTintMax = 90.0f;

    [ObservableProperty]
    private double _sensorTemperature = 25.0f;

    [ObservableProperty]
    private double _peltierTemperature = 25.0f;

    [ObservableProperty]
    private double _heatsinkTemperature = 25.0f;

    /// <summary>
    /// Falls back to "Medium" in UpdateCred2Properties when a CRED2 read leaves it null or empty.
    /// </summary>
    [ObservableProperty]
    private string _conversionGain = "Medium";

    /// <summary>
    /// Fan speed and fan mode are only written to the camera by their commands and are never read
    /// back.
    /// </summary>
    [ObservableProperty]
    private int _fanSpeed = 50;

    [ObservableProperty]
    private string _fanMode = "automatic";

    /// <summary>
    /// Model, uptime and date stay empty until a connected CRED2 service is read; ReadDeviceInfo
    /// refreshes uptime and date but not the model.
    /// </summary>
    [ObservableProperty]
    private string _cameraModel = string.Empty;

    [ObservableProperty]
    private string _cameraUptime = string.Empty;

    [ObservableProperty]
    private string _cameraDate = string.Empty;
    #endregion

    #region 构造函数
    /// <summary>
    /// Assigning the property after the field runs UpdateCred2Properties once for the injected
    /// service; the camera list is still empty here, so the log reports zero cameras.
    /// </summary>
    public CameraViewModel(ICameraServiceEx cameraService)
    {
        _activeCameraService = cameraService;
        ActiveCameraService = cameraService;
        
        // 初始温度设置
        Temperature = 30.0f;
        
        Console.WriteLine($"[CameraViewModel] 初始化完成，相机数量: {AvailableCameras.Count}");
    }
    #endregion

    #region 更新属性
    /// <summary>
    /// Chooses a branch by concrete type, trying the real CredCameraService before
    /// MockCredCameraService, and reads from either only when it is connected. A CRED2 service that
    /// is not connected only sets IsCred2Camera, leaving the previous camera's values in place.
    /// RawImagesEnabled, FanSpeed and FanMode are not read here.
    /// </summary>
    private void UpdateCred2Properties()
    {
        // 判断并转换服务类型
        CredCameraService? credService = ActiveCameraService as CredCameraService;
        MockCredCameraService? mockService = ActiveCameraService as MockCredCameraService;
        
        // 设置是否为 CRED2 相机
        IsCred2Camera = (credService != null || mockService != null);
        
        if (IsCred2Camera)
        {
            if (credService != null && credService.IsConnected)
            {
                HdrEnabled = credService.IsHdrEnabled();
                AntiBloomingEnabled = credService.IsAntiBloomingEnabled();
                BadPixelEnabled = credService.IsBadPixelEnabled();
                // ReadTint runs before GetTintValue, the same order ReadDeviceInfo uses.
                credService.ReadTint();
                TintValue = credService.GetTintValue();
                credService.GetTintRange(ref _localTintMin, ref _localTintMax);
                TintMin = _localTintMin;
                TintMax = _localTintMax;
                SensorTemperature = credService.GetSensorTemperature();
                PeltierTemperature = credService.GetPeltierTemperature();
                HeatsinkTemperature = credService.GetHeatsinkTemperature();
                CameraModel = credService.CameraModel;
                CameraUptime = credService.GetUptime();
                CameraDate = credService.GetDate();
                ConversionGain = credService.GetConversionGain();
            }
            else if (mockService != null && mockService.IsConnected)
            {
                HdrEnabled = mockService.IsHdrEnabled();
                AntiBloomingEnabled = mockService.IsAntiBloomingEnabled();
                BadPixelEnabled = mockService.IsBadPixelEnabled();
                mockService.ReadTint();
                TintValue = mockService.GetTintValue();
                mockService.GetTintRange(ref _localTintMin, ref _localTintMax);
                TintMin = _localTintMin;
                TintMax = _localTintMax;
                SensorTemperature = mockService.GetSensorTemperature();
                PeltierTemperature = mockService.GetPeltierTemperature();
                HeatsinkTemperature = mockService.GetHeatsinkTemperature();
                CameraModel = mockService.CameraModel;
                CameraUptime = mockService.GetUptime();
                CameraDate = mockService.GetDate();
                ConversionGain = mockService.GetConversionGain();
            }
            
            // 确保 ConversionGain 有有效值（以防万一）
            if (string.IsNullOrEmpty(ConversionGain))
            {
                ConversionGain = "Medium";
            }
        }
        else
        {
            // 非 CRED2 相机，设置为 false
            IsCred2Camera = false;
        }
    }
    #endregion

    #region 动态相机列表管理
    /// <summary>
    /// 动态添加相机
    /// </summary>
    public void AddCamera(string displayName, string deviceId, ICameraServiceEx cameraService)
    {
        // Device ids are unique in the list: a call with an id already present is logged and
        // ignored, even if it brings a different service.
        Console.WriteLine($"[CameraViewModel.AddCamera] 调用 - 名称: {displayName}, ID: {deviceId}");
        
        // 检查是否已存在
        if (AvailableCameras.Any(c => c.DeviceId == deviceId))
        {
            Console.WriteLine($"[CameraViewModel.AddCamera] 跳过 - 设备ID {deviceId} 已存在");
            return;
        }
        
        var newItem = new CameraItem
        {
            DisplayName = displayName,
            DeviceId = deviceId,
            Service = cameraService
        };
        
        // Only the second camera is auto-selected: adding A leaves the injected service active,
        // adding B selects B, and adding C or later changes nothing.
        AvailableCameras.Add(newItem);
        
        // 添加第二个相机时自动选中
        if (AvailableCameras.Count == 2)
        {
            SelectedCamera = newItem;
            ActiveCameraService = cameraService;
            Console.WriteLine($"[CameraViewModel.AddCamera] 已自动选中: {displayName}");
        }
        
        Console.WriteLine($"[CameraViewModel.AddCamera] 添加成功，总相机数: {AvailableCameras.Count}");
    }
    
    /// <summary>
    /// 动态移除相机
    /// </summary>
    public void RemoveCamera(string deviceId)
    {
        // Unknown ids are ignored, and removing a camera that is not selected changes nothing
        // else.
        var item = AvailableCameras.FirstOrDefault(c => c.DeviceId == deviceId);
        if (item == null) return;
        
        bool wasSelected = SelectedCamera == item;
        AvailableCameras.Remove(item);
        
        // 如果移除的是当前选中相机，切换到第一个可用相机
        if (wasSelected && AvailableCameras.Count > 0)
        {
            // Assigning the first remaining item runs OnSelectedCameraChanged, which switches
            // ActiveCameraService. When the removed camera was the last one, neither
            // SelectedCamera nor ActiveCameraService is changed.
            SelectedCamera = AvailableCameras[0];
            // ActiveCameraService 会自动更新
        }
    }
    #endregion

    #region 连接命令
    [RelayCommand]
    public async Task Connect()
    {
        // Any exception from ConnectAsync is caught here, which sets ConnectionError and leaves
        // IsConnected false; nothing is rethrown to the command.
        try
        {
            Console.WriteLine($"[CameraViewModel.Connect] 连接: {ActiveCameraService}");
            await ActiveCameraService.ConnectAsync(0);
            IsConnected = true;
            ConnectionError = false;
            Console.WriteLine($"[CameraViewModel.Connect] 连接成功");
            
            // 如果是 CRED2 相机，立即更新属性
            // Only the real CRED2 service is refreshed after connecting. The mock's values are
            // refreshed when it is selected.
            if (ActiveCameraService is CredCameraService)
            {
                UpdateCred2Properties();
            }
        }
        catch (Exception ex)
        {
            IsConnected = false;
            ConnectionError = true;
            Console.WriteLine($"[CameraViewModel.Connect] 连接失败: {ex.Message}");
        }
    }

    [RelayCommand]
    public async Task Disconnect()
    {
        try
        {
            // If DisconnectAsync throws, the error is only logged and all three flags keep their
            // values.
            await ActiveCameraService.DisconnectAsync();
            IsConnected = false;
            ConnectionError = false;
            IsCred2Camera = false;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CameraViewModel.Disconnect] 断开失败: {ex.Message}");
        }
    }
    #endregion

    #region 实时控制命令
    [RelayCommand]
    public async Task StartLive()
    {
        // This check on IsConnected is absent from StopLive, StartEmission and StopEmission, which
        // call the service directly.
        if (!IsConnected) return;
        
        Console.WriteLine($"[CameraViewModel.StartLive] 启动实时预览");
        await ActiveCameraService.StartLiveAsync();
    }

    [RelayCommand]
    public async Task StopLive()
    {
        await ActiveCameraService.StopLiveAsync();
    }

    [RelayCommand]
    public async Task SetExposure()
    {
        if (!IsConnected) return;
        // The exposure value is taken from the service's own State and sent back to it, so this
        // applies whatever State currently holds; SetPatternInteg and SetEmission follow the same
        // pattern.
        var state = ActiveCameraService.State;
        await ActiveCameraService.SetExposureAsync(state.ExposureValue);
    }

    [RelayCommand]
    public async Task SetPatternInteg()
    {
        if (!IsConnected) return;
        var state = ActiveCameraService.State;
        await ActiveCameraService.SetPatternIntegAsync(state.PatternInteg);
    }

    [RelayCommand]
    public async Task SetEmission()
    {
        if (!IsConnected) return;
        var state = ActiveCameraService.State;
        await ActiveCameraService.SetEmissionAsync(state.Emission);
    }

    [RelayCommand]
    public async Task StartEmission()
    {
        await ActiveCameraService.StartEmissionAsync();
    }

    [RelayCommand]
    public async Task StopEmission()
    {
        await ActiveCameraService.StopEmissionAsync();
    }

    /// <summary>
    /// Background capture and reset run synchronously and are not gated on IsConnected.
    /// </summary>
    [RelayCommand]
    public void CaptureBackground()
    {
        ActiveCameraService.CaptureBackground();
    }

    [RelayCommand]
    public void ResetBackground()
    {
        ActiveCameraService.ResetBackground();
    }
    #endregion

    #region 相机选择
    /// <summary>
    /// 通过设备ID选择相机
    /// </summary>
    public void SelectCameraById(string deviceId)
    {
        var item = AvailableCameras.FirstOrDefault(c => c.DeviceId == deviceId);
        if (item != null)
        {
            // If the item is already selected, SelectedCamera does not change and
            // OnSelectedCameraChanged is not called, so the explicit assignment below is what
            // still refreshes ActiveCameraService; a null Service falls back to the current
            // service.
            SelectedCamera = item;
            ActiveCameraService = item.Service ?? _activeCameraService;
            Console.WriteLine($"[CameraViewModel.SelectCameraById] 已选中: {item.DisplayName}");
        }
        else
        {
            Console.WriteLine($"[CameraViewModel.SelectCameraById] 未找到设备: {deviceId}");
        }
    }
    
    /// <summary>
    /// Toolkit hook called after SelectedCamera takes a new value. A null item, or one without a
    /// service, keeps the current service but reassigns it to force a CRED2 refresh and leaves
    /// IsConnected alone. Otherwise the service is switched and IsConnected is copied from its
    /// State.
    /// </summary>
    partial void OnSelectedCameraChanged(CameraItem? value)
    {
        Console.WriteLine($"[CameraViewModel.OnSelectedCameraChanged] 选中: {value?.DisplayName ?? "null"}");
        
        if (value == null || value.Service == null)
        {
            // 当选中为 null 或无服务时，保留当前服务并刷新属性
            ActiveCameraService = _activeCameraService;
        }
        else
        {
            _activeCameraService = value.Service;
            ActiveCameraService = value.Service;
            IsConnected = ActiveCameraService.State.IsConnected;
            // The generated setter raises the notification only when the value changed; this extra
            // call raises it even when both cameras share the same connection state.
            OnPropertyChanged(nameof(IsConnected));
        }
    }
    #endregion

    #region CRED2 命令
    [RelayCommand]
    public async Task SetSensorTemperature()
    {
        // Every CRED2 command shares this guard: it needs IsConnected and the real
        // CredCameraService, so with MockCredCameraService it returns at once. None of these
        // commands awaits anything, so each completes synchronously.
        if (!IsConnected || ActiveCameraService is not CredCameraService credService)
            return;
        
        // Sends Temperature as the setpoint, then rereads the sensor so SensorTemperature shows
        // the value the camera reports, whatever success was.
        bool success = credService.SetSensorTemperature(Temperature);
        Console.WriteLine($"[CameraViewModel] Set sensor temp: {Temperature}°C, success={success}");
        
        credService.ReadSensorTemperature();
        SensorTemperature = credService.GetSensorTemperature();
    }

    [RelayCommand]
    public async Task SetTint()
    {
        if (!IsConnected || ActiveCameraService is not CredCameraService credService)
            return;
        
        // TintValue is sent without reading the tint back.
        bool success = credService.SetTint(TintValue);
        Console.WriteLine($"[CameraViewModel] Set tint: {TintValue}°, success={success}");
    }

    [RelayCommand]
    public async Task ToggleHdr()
    {
        if (!IsConnected || ActiveCameraService is not CredCameraService credService)
            return;
        
        // The property is flipped before the call and success is only logged, so it keeps the
        // flipped value either way; the other toggle commands work the same way.
        HdrEnabled = !HdrEnabled;
        bool success = credService.SetHdr(HdrEnabled);
        Console.WriteLine($"[CameraViewModel] HDR: {HdrEnabled}, success={success}");
    }

    [RelayCommand]
    public async Task ToggleAntiBlooming()
    {
        if (!IsConnected || ActiveCameraService is not CredCameraService credService)
            return;
        
        AntiBloomingEnabled = !AntiBloomingEnabled;
        bool success = credService.SetAntiBlooming(AntiBloomingEnabled);
        Console.WriteLine($"[CameraViewModel] Anti-Blooming: {AntiBloomingEnabled}, success={success}");
    }

    [RelayCommand]
    public async Task ToggleBadPixel()
    {
        if (!IsConnected || ActiveCameraService is not CredCameraService credService)
            return;
        
        BadPixelEnabled = !BadPixelEnabled;
        bool success = credService.SetBadPixel(BadPixelEnabled);
        Console.WriteLine($"[CameraViewModel] Bad Pixel: {BadPixelEnabled}, success={success}");
    }

    [RelayCommand]
    public async Task ToggleRawImages()
    {
        if (!IsConnected || ActiveCameraService is not CredCameraService credService)
            return;
        
        RawImagesEnabled = !RawImagesEnabled;
        bool success = credService.SetRawImages(RawImagesEnabled);
        Console.WriteLine($"[CameraViewModel] RAW Images: {RawImagesEnabled}, success={success}");
    }

    [RelayCommand]
    public async Task SetConversionGain()
    {
        if (!IsConnected || ActiveCameraService is not CredCameraService credService)
            return;
        
        bool success = credService.SetConversionGain(ConversionGain);
        Console.WriteLine($"[CameraViewModel] Conversion gain: {ConversionGain}, success={success}");
    }

    [RelayCommand]
    public async Task SetFanSpeed()
    {
        if (!IsConnected || ActiveCameraService is not CredCameraService credService)
            return;
        
        bool success = credService.SetFanSpeed(FanSpeed);
        Console.WriteLine($"[CameraViewModel] Fan speed: {FanSpeed}%, success={success}");
    }

    [RelayCommand]
    public async Task SetFanMode()
    {
        if (!IsConnected || ActiveCameraService is not CredCameraService credService)
            return;
        
        bool success = credService.SetFanMode(FanMode);
        Console.WriteLine($"[CameraViewModel] Fan mode: {FanMode}, success={success}");
    }

    [RelayCommand]
    public async Task SetPreset()
    {
        if (!IsConnected || ActiveCameraService is not CredCameraService credService)
            return;
        
        // 使用默认的预加载参数 (0)
        bool success = credService.SetPreset(0);
        Console.WriteLine($"[CameraViewModel] Set preset: success={success}");
    }

    [RelayCommand]
    public async Task SoftwareTrigger()
    {
        if (!IsConnected || ActiveCameraService is not CredCameraService credService)
            return;
        
        bool success = credService.SoftwareTrigger();
        Console.WriteLine($"[CameraViewModel] Software trigger: success={success}");
    }

    [RelayCommand]
    public async Task RebootCamera()
    {
        if (!IsConnected || ActiveCameraService is not CredCameraService credService)
            return;
        
        // No state is reset after the reboot call; IsConnected stays true.
        bool success = credService.Reboot();
        Console.WriteLine($"[CameraViewModel] Reboot camera: success={success}");
    }

    [RelayCommand]
    public async Task ReadDeviceInfo()
    {
        // Refreshes readings only: temperatures, tint and its range, uptime and date. HDR,
        // anti-blooming, bad-pixel, gain and model keep the values last read by
        // UpdateCred2Properties. ReadSensorTemperature and ReadTint run before their Get calls,
        // while the peltier and heatsink values are fetched without a preceding Read call.
        if (!IsConnected || ActiveCameraService is not CredCameraService credService)
            return;
        
        credService.ReadSensorTemperature();
        credService.ReadTint();
        credService.GetTintRange(ref _localTintMin, ref _localTintMax);
        
        SensorTemperature = credService.GetSensorTemperature();
        PeltierTemperature = credService.GetPeltierTemperature();
        HeatsinkTemperature = credService.GetHeatsinkTemperature();
        TintValue = credService.GetTintValue();
        TintMin = _localTintMin;
        TintMax = _localTintMax;
        CameraUptime = credService.GetUptime();
        CameraDate = credService.GetDate();
        
        Console.WriteLine($"[CameraViewModel] Read device info: Sensor={SensorTemperature:F1}°C, Tint={TintValue}°");
    }
    #endregion
    
    #region 相机项 (嵌套类)
    /// <summary>
    /// Its properties raise no change notification despite the ObservableObject base. ToString
    /// returns DisplayName, so a list rendering items as text shows the name. Service may be null,
    /// which OnSelectedCameraChanged and SelectCameraById handle by keeping the current service.
    /// </summary>
    public class CameraItem : ObservableObject
    {
        public ICameraServiceEx? Service { get; set; }
        public override string ToString() => DisplayName;
        public string DisplayName { get; set; } = string.Empty;
        public string DeviceId { get; set; } = string.Empty;
    }
    #endregion
}
