// ChipViewer.UI.Services -> CredCameraService.cs
// Cred/OPT/SCI 综合相机的具体实现
// 适配新的 ICameraService 接口

using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using ChipViewer.Core.Enums;
using ChipViewer.Core.Models;
using ChipViewer.Core.Services;

namespace ChipViewer.UI.Services;

/// <summary>
/// Cred/OPT/SCI 综合相机服务实现
/// 基于 CredCam.dll 底层库实现
/// </summary>
public class CredCameraService : ICameraServiceEx, ICameraService, System.ComponentModel.INotifyPropertyChanged
{
    // ==================== P/Invoke 声明 ====================
    private static readonly IntPtr CurrentSession = (IntPtr)(-2);

    // ==================== 连接状态 ====================
    private bool _isInitialized = false;
    /// <summary>
    /// Holds the handle returned by CredCam.InitializeAsync. It starts at -1, and IsConnected
    /// treats any value up to 0 as not connected, so both the start value and a zero handle read as
    /// disconnected.
    /// </summary>
    private int _deviceHandle = -1;
    private string _cameraName = string.Empty;
    /// <summary>
    /// One buffer with a capacity of 256 characters is reused for every GetCameraName call. The
    /// marshaller hands native code a buffer sized by this capacity, and ConnectAsync copies the
    /// result into _cameraName with ToString, so reusing the buffer later leaves the stored name
    /// unchanged.
    /// </summary>
    private readonly System.Text.StringBuilder _cameraNameBuffer = new System.Text.StringBuilder(256);
    #region P/Invoke 声明

    /// <summary>
    /// The native call writes the name as an ANSI string into the caller's StringBuilder. The class
    /// always passes the fixed CurrentSession value as the session argument, not the device handle.
    /// </summary>
    [DllImport(CredCam.CredCameraDllPath, CallingConvention  = CredCam.Adapter)]
    private static extern int GetCameraName(IntPtr session,
        [MarshalAs(UnmanagedType.LPStr)] System.Text.StringBuilder camera_name);

    /// <summary>
    /// Takes the handle that ConnectAsync stored. DisconnectAsync is the only caller, and it calls
    /// this only while _isInitialized is set.
    /// </summary>
    [DllImport(CredCam.CredCameraDllPath, CallingConvention = CredCam.Adapter)]
    private static extern void CloseDevice(int deviceHandle);

    #endregion

    // ==================== ICameraService 扩展实现 ====================

    public ChipViewer.Core.Enums.DeviceType DeviceType => ChipViewer.Core.Enums.DeviceType.Camera;

    /// <summary>
    /// Empty until ConnectAsync has read the name from the SDK.
    /// </summary>
    public string DeviceName => CameraName;

    /// <summary>
    /// Both the initialized flag and a positive handle are needed; ConnectAsync sets both, taking
    /// the handle from the SDK's initialization.
    /// </summary>
    public bool IsConnected => _isInitialized && _deviceHandle > 0;

    // ==================== 图像数据属性 ====================

    public System.Windows.Media.Imaging.WriteableBitmap? LatestFrame { get; private set; }

    public System.Windows.Media.Imaging.WriteableBitmap? View2Pseudocolor { get; private set; }
    public System.Windows.Media.Imaging.WriteableBitmap? View3Overlay { get; private set; }
    public System.Windows.Media.Imaging.WriteableBitmap? View4Cad { get; private set; }

    /// <summary>
    /// The hotspot members are constant: no hotspot is reported, and the coordinates are always 0,
    /// 0.
    /// </summary>
    public int HotspotX => 0;
    public int HotspotY => 0;
    public bool HasHotspot => false;

    // ==================== CameraState ====================

    private CameraState _state = CameraState.Offline;

    public CameraState State
    {
        get => _state;
        set
        {
            // Both change notifications fire only when the value really changes.
            if (_state != value)
            {
                // The field is written before the notifications so that handlers reading State see
                // the new value. PropertyChanged fires before OnStateChanged.
                _state = value;
                OnPropertyChanged(nameof(State));
                OnStateChanged?.Invoke();
            }
        }
    }

    // ==================== INotifyPropertyChanged 事件 ====================

    public event Action? OnStateChanged;
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }

    // ==================== 核心命令方法（转发到 SDK）====================

    public string[] DetectCameras()
    {
        // Always returns exactly one entry, the current CameraName, which is an empty string until
        // ConnectAsync has run.
        return new[] { CameraName };
    }

    /// <summary>
    /// Runs SDK initialization, reads the camera name, moves State to LiveIdle and then sets
    /// _isInitialized. The index, name and ct arguments are not used. Because State changes before
    /// _isInitialized is set, handlers of that LiveIdle change still see IsConnected as false. If
    /// InitializeAsync throws, none of the fields or State are changed.
    /// </summary>
    public async Task ConnectAsync(int index = 0, string? name = null, CancellationToken ct = default)
    {
        _deviceHandle = await CredCam.InitializeAsync();
        GetCameraName(CurrentSession, _cameraNameBuffer);
        _cameraName = _cameraNameBuffer.ToString();
        State = CameraState.LiveIdle;
        _isInitialized = true;
    }

    /// <summary>
    /// CloseDevice runs once per connection because _isInitialized is cleared right after it.
    /// _deviceHandle keeps its old value, but IsConnected still reads false. State goes to Offline
    /// even when no connection was open.
    /// </summary>
    public async Task DisconnectAsync(CancellationToken ct = default)
    {
        if (_isInitialized)
        {
            CloseDevice(_deviceHandle);
            _isInitialized = false;
        }
        State = CameraState.Offline;
    }

    /// <summary>
    /// Starting and stopping live only switch State between PreviewActive and LiveIdle. No SDK call
    /// is made, so the state notifications are the only effect.
    /// </summary>
    public async Task StartLiveAsync(CancellationToken ct = default)
    {
        State = CameraState.PreviewActive;
    }

    public async Task StopLiveAsync(CancellationToken ct = default)
    {
        State = CameraState.LiveIdle;
    }

    public async Task SetExposureAsync(double ms, CancellationToken ct = default)
    {
    }

    public async Task SetPatternIntegAsync(int frames, CancellationToken ct = default)
    {
    }

    public async Task SetEmissionAsync(double value, CancellationToken ct = default)
    {
    }

    public async Task StartEmissionAsync(CancellationToken ct = default)
    {
    }

    public async Task StopEmissionAsync(CancellationToken ct = default)
    {
    }

    // ==================== 扩展方法（直接转发给 SDK）====================

    #region 传感器温度管理

    public void CaptureBackground() => CredCam.CaptureBackground();
    public void ResetBackground() => CredCam.ResetBackground();

    /// <summary>
    /// The methods returning bool follow one pattern: call the CredCam function, then report
    /// success by comparing CredCam.ResultCode with CredCam.Ok. The status is read straight after
    /// the call, so it belongs to that call and not to a later one.
    /// </summary>
    public bool ReadSensorTemperature()
    {
        CredCam.ReadSensorTemperature();
        return CredCam.ResultCode == CredCam.Ok;
    }

    /// <summary>
    /// These getters return the SDK's value directly and do not check ResultCode, so here a failed
    /// read cannot be told apart from a real value.
    /// </summary>
    public double GetSensorTemperature() => CredCam.GetSensorTemperature();
    public double GetPeltierTemperature() => CredCam.GetPeltierTemperature();
    public double GetHeatsinkTemperature() => CredCam.GetHeatsinkTemperature();

    public bool SetSensorTemperature(double temperature)
    {
        CredCam.SetSensorTemperature(temperature);
        return CredCam.ResultCode == CredCam.Ok;
    }

    public bool SetSnakeTemperature(double temperature)
    {
        CredCam.SetSnakeTemperature(temperature);
        return CredCam.ResultCode == CredCam.Ok;
    }

    #endregion

    #region 色调和高级属性

    public bool ReadTint()
    {
        CredCam.ReadTint();
        return CredCam.ResultCode == CredCam.Ok;
    }

    public double GetTintValue() => CredCam.GetTintValue();

    public bool SetTint(double tint)
    {
        CredCam.SetTint(tint);
        return CredCam.ResultCode == CredCam.Ok;
    }

    /// <summary>
    /// The SDK fills min and max through ref. The bool says whether that call succeeded, so use the
    /// values only when it returns true.
    /// </summary>
    public bool GetTintRange(ref double min, ref double max)
    {
        CredCam.GetTintRange(ref min, ref max);
        return CredCam.ResultCode == CredCam.Ok;
    }

    public bool SetHdr(bool enabled)
    {
        CredCam.SetHdr(enabled);
        return CredCam.ResultCode == CredCam.Ok;
    }

    public bool SetAntiBlooming(bool enabled)
    {
        CredCam.SetAntiBlooming(enabled);
        return CredCam.ResultCode == CredCam.Ok;
    }

    public bool SetBadPixel(bool enabled)
    {
        CredCam.SetBadPixel(enabled);
        return CredCam.ResultCode == CredCam.Ok;
    }

    public bool SetRawImages(bool enabled)
    {
        CredCam.SetRawImages(enabled);
        return CredCam.ResultCode == CredCam.Ok;
    }

    /// <summary>
    /// The gain string is passed on unchanged, with no check in this class.
    /// </summary>
    public bool SetConversionGain(string gain)
    {
        CredCam.SetConversionGain(gain);
        return CredCam.ResultCode == CredCam.Ok;
    }

    public string GetConversionGain() => CredCam.GetConversionGain();

    #endregion

    #region 风扇控制

    public bool SetFanMode(string mode)
    {
        CredCam.SetFanMode(mode);
        return CredCam.ResultCode == CredCam.Ok;
    }

    public bool SetFanSpeed(int speed)
    {
        CredCam.SetFanSpeed(speed);
        return CredCam.ResultCode == CredCam.Ok;
    }

    #endregion

    #region 软件触发

    public bool SoftwareTrigger()
    {
        CredCam.SoftwareTrigger();
        return CredCam.ResultCode == CredCam.Ok;
    }

    #endregion

    #region 外部同步

    public bool SetExtSync(string mode)
    {
        CredCam.SetExtSync(mode);
        return CredCam.ResultCode == CredCam.Ok;
    }

    public bool SetSyncPolarity(string polarity)
    {
        CredCam.SetSyncPolarity(polarity);
        return CredCam.ResultCode == CredCam.Ok;
    }

    public bool SetSyncDelay(int delay)
    {
        CredCam.SetSyncDelay(delay);
        return CredCam.ResultCode == CredCam.Ok;
    }

    #endregion

    #region 预设和系统信息

    /// <summary>
    /// With no argument, preset 0 is selected.
    /// </summary>
    public bool SetPreset(int presetNumber = 0)
    {
        CredCam.SetPreset(presetNumber);
        return CredCam.ResultCode == CredCam.Ok;
    }

    public int GetPreset() => CredCam.GetPreset();
    public double GetMaxFpsUsb() => CredCam.GetMaxFpsUsb();
    public double GetMinFps() => CredCam.GetMinFps();
    public string GetUptime() => CredCam.GetUptime();
    public string GetDate() => CredCam.GetDate();

    #endregion

    #region 功率监控

    /// <summary>
    /// One SDK call fills current, voltage and power through ref, and the result reports only that
    /// call's ResultCode.
    /// </summary>
    public bool GetPowerExternalPeltier(ref double current, ref double voltage, ref double power)
    {
        CredCam.GetPowerExternalPeltier(ref current, ref voltage, ref power);
        return CredCam.ResultCode == CredCam.Ok;
    }

    public bool GetPowerSensor(ref double current, ref double voltage, ref double power)
    {
        CredCam.GetPowerSensor(ref current, ref voltage, ref power);
        return CredCam.ResultCode == CredCam.Ok;
    }

    #endregion

    #region 状态查询方法

    public bool IsHdrEnabled() => CredCam.IsHdrEnabled();
    public bool IsAntiBloomingEnabled() => CredCam.IsAntiBloomingEnabled();
    public bool IsBadPixelEnabled() => CredCam.IsBadPixelEnabled();

    #endregion

    /// <summary>
    /// Model and image size are fixed values and do not come from the device, so every instance
    /// reports a 1024 by 1024 image.
    /// </summary>
    public string CameraModel => "Cred10";
    public string CameraName => _cameraName;


    public int ImageWidth => 1024;
    public int ImageHeight => 1024;

    #region HDR 预设

    public bool SetHdrCalibrationC1()
    {
        CredCam.SetHdrCalibrationC1();
        return CredCam.ResultCode == CredCam.Ok;
    }

    public bool SetHdrCalibrationC2()
    {
        CredCam.SetHdrCalibrationC2();
        return CredCam.ResultCode == CredCam.Ok;
    }

    public bool SetHdrCalibrationOff()
    {
        CredCam.SetHdrCalibrationOff();
        return CredCam.ResultCode == CredCam.Ok;
    }

    /// <summary>
    /// Success means only that CredCam.ResultCode was Ok after the call. The connection fields and
    /// State are left as they were.
    /// </summary>
    public bool Reboot()
    {
        CredCam.Reboot();
        return CredCam.ResultCode == CredCam.Ok;
    }

    #endregion

    public void Dispose()
    {
    }
}
