/*
 * Emulates a CRED3 camera for ICameraServiceEx without producing images. Connection and live
 * commands only move State between Disconnected, Connected and Live and raise OnStateChanged.
 * Sensor temperature and tint go through an emulator object when one is present, caching the last
 * value and fixed ranges in fields. Most other camera features answer with a fixed false, zero or
 * empty string, which callers can read as not supported.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using ChipViewer.Core.Enums;
using ChipViewer.Core.Models;
using ChipViewer.Core.Services;
using OpenCvSharp;
using System.Windows.Media.Imaging;

namespace ChipViewer.UI.Services
{
    /// <summary>
    /// Mock service implementing CRED3-specific camera functionality with emulator support
    /// </summary>
    public partial class MockCredCameraService : ICameraServiceEx
    {
        public DeviceType DeviceType => DeviceType.CRED3_Emulator;
        public string DeviceName => "CRED3 Emulator";

        // CRED3-specific: Sensor/Cooler temperature
        private double _sensorTemperature = 0.0;
        /// <summary>
        /// Fixed sensor range of -60 to 60; ReadSensorTemperature rewrites the same values on each
        /// successful read.
        /// </summary>
        private double _sensorMinTemperature = -60.0;
        private double _sensorMaxTemperature = 60.0;

        /// <summary>
        /// IsConnected is always true and independent of State, which starts as Disconnected until
        /// ConnectAsync runs.
        /// </summary>
        public bool IsConnected => true; // Emulator always connected

        public WriteableBitmap? LatestFrame => null; // No image data for emulator

        public WriteableBitmap? View2Pseudocolor => null;
        public WriteableBitmap? View3Overlay => null;
        public WriteableBitmap? View4Cad => null;
        public int HotspotX => 0;
        public int HotspotY => 0;
        public bool HasHotspot => false;

        /// <summary>
        /// Assigning State directly does not raise OnStateChanged; the async methods below set it
        /// and then raise the event.
        /// </summary>
        public CameraState State { get; set; } = CameraState.Disconnected;

        public event Action? OnStateChanged;

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Returns a single fixed device name.
        /// </summary>
        public string[] DetectCameras()
        {
            return new string[] { "CRED3 Emulator" };
        }

        public Task ConnectAsync(int index = 0, string? name = null, CancellationToken ct = default)
        {
            // The state change and event happen before the availability service is told, and the
            // index, name and cancellation token are ignored; the returned task is already
            // complete.
            State = CameraState.Connected;
            OnStateChanged?.Invoke();
            // Connect emulator to availability service
            var availService = new EmulatorAvailabilityService();
            availService.Connect();
            return Task.CompletedTask;
        }

        public Task DisconnectAsync(CancellationToken ct = default)
        {
            State = CameraState.Disconnected;
            OnStateChanged?.Invoke();
            // Disconnect emulator from availability service
            var availService = new EmulatorAvailabilityService();
            availService.Disconnect();
            return Task.CompletedTask;
        }

        public Task StartLiveAsync(CancellationToken ct = default)
        {
            // Going live does not check the current State, so it also moves straight from
            // Disconnected to Live.
            State = CameraState.Live;
            OnStateChanged?.Invoke();
            return Task.CompletedTask;
        }

        public Task StopLiveAsync(CancellationToken ct = default)
        {
            // Stopping live sets Connected whatever the previous state was.
            State = CameraState.Connected;
            OnStateChanged?.Invoke();
            return Task.CompletedTask;
        }

        public Task SetExposureAsync(double ms, CancellationToken ct = default)
        {
            // Exposure, pattern integration and emission settings are accepted and discarded; the
            // completed task never signals failure.
            return Task.CompletedTask;
        }

        public Task SetPatternIntegAsync(int frames, CancellationToken ct = default)
        {
            return Task.CompletedTask;
        }

        public Task SetEmissionAsync(double value, CancellationToken ct = default)
        {
            return Task.CompletedTask;
        }

        public Task StartEmissionAsync(CancellationToken ct = default)
        {
            return Task.CompletedTask;
        }

        public Task StopEmissionAsync(CancellationToken ct = default)
        {
            return Task.CompletedTask;
        }

        public void CaptureBackground()
        {
        }

        public void ResetBackground()
        {
        }

        // Sensor/Cooler temperature methods — delegate to the emulator
        public bool ReadSensorTemperature()
        {
            // A successful read refreshes the cached temperature, resets the fixed -60..60 range
            // and returns true. Without an emulator, or on an exception, it returns false and the
            // cache stays as it was.
            try
            {
                if (emulator != null)
                {
                    _sensorTemperature = emulator.ReadSensorTemperature();
                    _sensorMinTemperature = -60;
                    _sensorMaxTemperature = 60;
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Stores and returns the emulator's reading, negative ones included (for example -20 in
        /// the -60..60 range); the last cached value is returned only without an emulator or on
        /// an exception.
        /// </summary>
        public double GetSensorTemperature()
        {
            try
            {
                if (emulator != null)
                {
                    _sensorTemperature = emulator.ReadSensorTemperature();
                    return _sensorTemperature;
                }

                return _sensorTemperature;
            }
            catch (Exception)
            {
                return _sensorTemperature;
            }
        }

        /// <summary>
        /// The other temperature sensors are not emulated and always read 0.
        /// </summary>
        public double GetPeltierTemperature() => 0;
        public double GetHeatsinkTemperature() => 0;
        public double GetMotherboardTemperature() => 0;
        public double GetFrontendTemperature() => 0;
        public double GetPowerboardTemperature() => 0;
        public double GetSnakeTemperature() => 0;

        public bool SetSensorTemperature(double temperature)
        {
            try
            {
                // The cache is updated only after the emulator call returns, so a throwing call
                // leaves the previous temperature. The -60..60 range is not applied here, so 100
                // is passed through as is.
                if (emulator != null)
                {
                    emulator.SetTemperature(temperature);
                    _sensorTemperature = temperature;
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Snake temperature cannot be set on the emulator and always reports failure.
        /// </summary>
        public bool SetSnakeTemperature(double temperature) => false;

        // Tint methods
        public bool ReadTint()
        {
            // Same pattern as ReadSensorTemperature, with a fixed tint range of -10 to 10.
            try
            {
                if (emulator != null)
                {
                    _tintValue = emulator.ReadTint();
                    _tintMin = -10;
                    _tintMax = 10;
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike GetSensorTemperature, a missing emulator or an exception returns 0.0 here rather
        /// than the cached value.
        /// </summary>
        public double GetTintValue()
        {
            try
            {
                if (emulator != null)
                {
                    _tintValue = emulator.ReadTint();
                    return _tintValue;
                }
                return 0.0;
            }
            catch (Exception)
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Returns true only when the emulator call completes; on false the cached tint is
        /// unchanged.
        /// </summary>
        public bool SetTint(double tint)
        {
            try
            {
                if (emulator != null)
                {
                    // The emulator takes whole numbers and the cast truncates toward zero: 2.7 is
                    // sent as 2 and -2.7 as -2, and the cache keeps the value that was sent.
                    emulator.SetTint((int)tint);
                    _tintValue = (int)tint;
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool GetTintRange(ref double min, ref double max)
        {
            try
            {
                // The fixed range is written to min and max only when an emulator is present; on
                // false the caller's variables keep what they held.
                if (emulator != null)
                {
                    _tintMin = -10;
                    _tintMax = 10;
                    min = _tintMin;
                    max = _tintMax;
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Image settings
        public bool SetHdr(bool enabled) => false;
        /// <summary>
        /// These feature setters always return false, meaning the request was not applied.
        /// </summary>
        public bool SetAntiBlooming(bool enabled) => false;
        public bool SetBadPixel(bool enabled) => false;
        public bool SetRawImages(bool enabled) => false;
        public bool SetConversionGain(string gain) => false;
        public string GetConversionGain() => "";
        public bool SetFanMode(string mode) => false;
        public bool SetFanSpeed(int speed) => false;
        public bool SoftwareTrigger() => false;
        public bool SetExtSync(string mode) => false;
        public bool SetSyncPolarity(string polarity) => false;
        public bool SetSyncDelay(int delay) => false;
        public bool SetPreset(int presetNumber = 0) => false;
        /// <summary>
        /// GetPreset reports preset 0 after any SetPreset call, since SetPreset stores nothing.
        /// </summary>
        public int GetPreset() => 0;
        // System configuration - not supported by emulator
        public double GetMaxFpsUsb() => 0;
        /// <summary>
        /// Zero and empty-string results here mean the value is unavailable, not a real reading.
        /// </summary>
        public double GetMinFps() => 0;
        public string GetUptime() => "";
        public string GetDate() => "";

        // Power readback - not supported by emulator
        public bool GetPowerExternalPeltier(ref double current, ref double voltage, ref double power) => false;
        /// <summary>
        /// The ref outputs are left untouched and false is returned, so current, voltage and power
        /// hold only what the caller passed in.
        /// </summary>
        public bool GetPowerSensor(ref double current, ref double voltage, ref double power) => false;

        // HDR state - not supported by emulator
        public bool IsHdrEnabled() => false;
        public bool IsAntiBloomingEnabled() => false;
        public bool IsBadPixelEnabled() => false;

        public string CameraModel => "CRED3 Emulator";
        public string CameraName => "CRED3 Emulator";
        /// <summary>
        /// Fixed 320 x 256 dimensions are reported even though LatestFrame is always null.
        /// </summary>
        public int ImageWidth => 320;
        public int ImageHeight => 256;

        /// <summary>
        /// HDR calibration and reboot are not emulated and report false.
        /// </summary>
        public bool SetHdrCalibrationC1() => false;
        public bool SetHdrCalibrationC2() => false;
        public bool SetHdrCalibrationOff() => false;
        public bool Reboot() => false;
    }
}
