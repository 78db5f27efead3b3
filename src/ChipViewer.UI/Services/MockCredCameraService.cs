/*
 * Simulates an infrared camera behind the camera service interfaces. Connecting fills the shared
 * CameraState. Starting live runs a background loop that perturbs a synthetic 16-bit image buffer,
 * copies it into an OpenCV Mat about every 33 ms and feeds it to an ImageProcessingPipeline, whose
 * bitmaps and hotspot coordinates the view properties read straight through. The raw buffer is
 * built once with seeded noise and three hotspots, then accumulates random drift on each generated
 * frame, so frames change gradually instead of being regenerated. Settings calls store the value,
 * log it and return true. ConnectAsync must come before StartLiveAsync, which otherwise does
 * nothing.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using ChipViewer.Core.Enums;
using ChipViewer.Core.Models;
using ChipViewer.Core.Services;
using ChipViewer.Infrastructure.Services;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;

namespace ChipViewer.UI.Services
{
    public class MockCredCameraService : ICameraServiceEx, ICameraService, INotifyPropertyChanged
    {
        /// <summary>
        /// These sizes define both the raw buffer and the Mat, so the byte copy in GenerateFrame
        /// depends on them agreeing: 640 × 512 pixels × 2 bytes = 655360 bytes.
        /// </summary>
        private const int DefaultImageWidth = 640;
        private const int DefaultImageHeight = 512;
        private const int DefaultFps = 30;

        private bool _isConnected = false;
        private bool _isLive = false;
        private CancellationTokenSource? _grabLoopCts = null;
        private ImageProcessingPipeline _pipeline;
        private CameraState _state;
        /// <summary>
        /// Row-major pixel buffer indexed as y * width + x; it persists across frames, so each
        /// frame's noise adds onto the previous values.
        /// </summary>
        private short[]? _rawImageData;
        /// <summary>
        /// Counts only frames handed to the pipeline; it sets the cadence of the temperature drift.
        /// </summary>
        private int _frameCount = 0;
        /// <summary>
        /// Only the sensor, Peltier and heatsink values drift over time; the others change only
        /// through their setters or keep their initial values.
        /// </summary>
        private double _sensorTemp = 25.0;
        private double _peltierTemp = 20.0;
        private double _heatsinkTemp = 35.0;
        private double _motherboardTemp = 30.0;
        private double _frontendTemp = 28.0;
        private double _powerboardTemp = 32.0;
        private double _snakeTemp = 22.0;
        private double _tintValue = 0.0;
        private double _tintMin = 0.0;
        private double _tintMax = 90.0;
        private bool _hdrEnabled = true;
        private bool _antiBloomingEnabled = false;
        private bool _badPixelEnabled = false;
        private bool _rawImagesEnabled = false;
        private string _conversionGain = "Medium";
        private string _fanMode = "automatic";
        private int _fanSpeed = 50;
        private int _preset = 0;
        private string _syncMode = "internal";
        private string _syncPolarity = "standard";
        private int _syncDelay = 0;

        public MockCredCameraService()
        {
            // The buffer must be allocated before InitializeRawImageData runs, since that method
            // writes into every element (640 × 512 = 327680 shorts).
            _state = new CameraState();
            _pipeline = new ImageProcessingPipeline();
            
            _rawImageData = new short[ImageWidth * ImageHeight];
            InitializeRawImageData();
        }

        public DeviceType DeviceType => DeviceType.Camera;
        public string DeviceName => "C-RED 2 虚拟红外相机";
        public bool IsConnected => _isConnected;

        /// <summary>
        /// These read through to the pipeline on each access, so they show whatever the last
        /// processed frame produced.
        /// </summary>
        public System.Windows.Media.Imaging.WriteableBitmap? LatestFrame => _pipeline.View1Gray;
        public System.Windows.Media.Imaging.WriteableBitmap? View2Pseudocolor => _pipeline.View2Pseudocolor;
        public System.Windows.Media.Imaging.WriteableBitmap? View3Overlay => _pipeline.View3Overlay;
        public System.Windows.Media.Imaging.WriteableBitmap? View4Cad => _pipeline.View4Cad;

        public int HotspotX => _pipeline.HotspotX;
        public int HotspotY => _pipeline.HotspotY;
        public bool HasHotspot => _pipeline.HasHotspot;

        public CameraState State
        {
            get => _state;
            set
            {
                _state = value;
                OnPropertyChanged(nameof(State));
            }
        }

        public event Action? OnStateChanged;
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged first; the parameterless OnStateChanged event follows only for
        /// State or IsConnected.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            if (propertyName == nameof(State) || propertyName == nameof(IsConnected))
                OnStateChanged?.Invoke();
        }

        public string[] DetectCameras()
        {
            Console.WriteLine("[MockCredCameraService] DetectCameras: 虚拟相机模式");
            return new[] { "C-RED 2 虚拟红外相机 (Virtual)" };
        }

        /// <summary>
        /// Completes synchronously and does not start streaming. The initial exposure of 1000 / 30
        /// ≈ 33.33 ms matches the 30 fps rate under the same inverse relation SetExposureAsync
        /// uses.
        /// </summary>
        public Task ConnectAsync(int index = 0, string? name = null, CancellationToken ct = default)
        {
            Console.WriteLine("[MockCredCameraService] ConnectAsync: 连接虚拟相机");
            _isConnected = true;
            _state.IsConnected = true;
            _state.IsLive = false;
            _state.Model = "C-RED2-1.7-32";
            _state.Width = ImageWidth;
            _state.Height = ImageHeight;
            _state.ExposureValue = 1000.0 / DefaultFps;
            _state.FrameRate = DefaultFps;
            
            OnPropertyChanged(nameof(IsConnected));
            OnPropertyChanged(nameof(State));
            Console.WriteLine($"[MockCredCameraService] Connected: {_state.Model}, Size={ImageWidth}x{ImageHeight}");
            return Task.CompletedTask;
        }

        public Task DisconnectAsync(CancellationToken ct = default)
        {
            // StopLiveAsync completes synchronously, so Wait returns at once and live mode is off
            // before the connection flags are cleared.
            if (_isLive)
                StopLiveAsync(ct).Wait();
            _isConnected = false;
            _state.IsConnected = false;
            _state.IsLive = false;
            OnPropertyChanged(nameof(IsConnected));
            OnPropertyChanged(nameof(State));
            Console.WriteLine("[MockCredCameraService] Disconnected");
            return Task.CompletedTask;
        }

        public Task StartLiveAsync(CancellationToken ct = default)
        {
            if (!_isConnected)
                return Task.CompletedTask;

            _isLive = true;
            _state.IsLive = true;
            _state.FrameRate = DefaultFps;
            
            OnPropertyChanged(nameof(State));
            // OnPropertyChanged(State) has already raised OnStateChanged, so subscribers receive
            // it twice on each start.
            OnStateChanged?.Invoke();
            
            // Each start cancels the previous loop before creating a new token source and loop, so
            // StopLiveAsync, which cancels the current source, stops the only running loop; a
            // loop exits at its next check of the token.
            _grabLoopCts?.Cancel();
            _grabLoopCts = new CancellationTokenSource();
            var token = _grabLoopCts.Token;
            // The loop runs unawaited on the thread pool; its own catch blocks handle errors
            // inside it.
            _ = Task.Run(() => GrabLoop(token));
            
            Console.WriteLine($"[MockCredCameraService] Started, FPS={DefaultFps}");
            return Task.CompletedTask;
        }

        public Task StopLiveAsync(CancellationToken ct = default)
        {
            _grabLoopCts?.Cancel();
            // Clearing the field means a second stop call finds nothing to cancel.
            _grabLoopCts = null;
            
            _isLive = false;
            _state.IsLive = false;
            
            OnPropertyChanged(nameof(State));
            // As in StartLiveAsync, subscribers get OnStateChanged twice: once through
            // OnPropertyChanged and once directly.
            OnStateChanged?.Invoke();
            
            Console.WriteLine("[MockCredCameraService] Stopped");
            return Task.CompletedTask;
        }

        private void GrabLoop(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    var mat = GenerateFrame();
                    if (mat != null && !mat.Empty())
                    {
                        // The pipeline receives a clone that is disposed as soon as ProcessFrame
                        // returns, and the generated Mat is disposed separately afterwards.
                        var clone = mat.Clone();
                        _pipeline.ProcessFrame(clone);
                        clone.Dispose();

                        _frameCount++;
                        // At roughly 30 frames a second, this drifts the temperatures about once
                        // per second.
                        if (_frameCount % 30 == 0)
                        {
                            SimulateTemperatureChanges();
                        }
                    }
                    mat?.Dispose();

                    // The fixed sleep comes on top of the time spent generating and processing, so
                    // the actual rate stays below 30 fps. Cancellation is seen only when the loop
                    // condition is checked after the sleep.
                    Thread.Sleep(33);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // The error is logged and the loop goes on. The sleep is skipped for that
                    // iteration, so the next frame is attempted immediately.
                    Console.WriteLine($"[MockCredCameraService] GrabLoop error: {ex.Message}");
                }
            }
        }

        private void InitializeRawImageData()
        {
            // A fixed seed gives the same starting image on every run. Next(-100, 100) excludes
            // its upper bound, so base pixels fall between 400 and 599.
            var random = new Random(42);
            for (int i = 0; i < _rawImageData.Length; i++)
            {
                _rawImageData[i] = (short)(500 + random.Next(-100, 100));
            }
            
            // Hotspot contributions add where their discs overlap, so overlapping areas read
            // brighter than either spot alone.
            AddHotspot(200, 150, 150, 3000);
            AddHotspot(400, 300, 100, 2500);
            AddHotspot(300, 250, 80, 2000);
        }

        private unsafe Mat GenerateFrame()
        {
            // An unseeded generator per frame makes the drift differ between frames and runs.
            var random = new Random();
            
            for (int i = 0; i < _rawImageData.Length; i++)
            {
                // Each pixel moves by -20 to 19 per frame, and these steps accumulate across
                // frames as a random walk.
                _rawImageData[i] += (short)(random.Next(-20, 20));
                // Math.Max stops a pixel from going negative after a downward step.
                _rawImageData[i] = (short)Math.Max(0, Math.Min(65535, _rawImageData[i]));
            }

            // The dimensions are height by width with one unsigned 16-bit channel per pixel. The
            // shorts are copied as raw bytes, so the Mat reads the same bit patterns as unsigned
            // values.
            var mat = new Mat(DefaultImageHeight, DefaultImageWidth, MatType.CV_16UC1);
            
            // The copy goes in two steps, byte by byte: from the pinned short buffer into a
            // managed byte array, then into the Mat's memory.
            var bytes = new byte[ImageWidth * ImageHeight * 2];
            fixed (short* ptr = _rawImageData)
            fixed (byte* destPtr = bytes)
            {
                for (int i = 0; i < bytes.Length; i++)
                {
                    destPtr[i] = ((byte*)ptr)[i];
                }
            }
            
            // A freshly created Mat is continuous, so writing bytes.Length bytes from its data
            // pointer fills exactly its pixel area.
            var destPtr2 = mat.Data.ToPointer();
            for (int i = 0; i < bytes.Length; i++)
            {
                ((byte*)destPtr2)[i] = bytes[i];
            }
            
            return mat;
        }

        /// <summary>
        /// Adds a quadratic falloff over the whole image. For example, with radius 150 and
        /// intensity 3000, the centre gains 3000, a pixel 75 away gets factor 0.5 and gains 750,
        /// and pixels at or beyond 150 gain nothing.
        /// </summary>
        private void AddHotspot(int cx, int cy, int radius, int intensity)
        {
            for (int y = 0; y < DefaultImageHeight; y++)
            {
                for (int x = 0; x < DefaultImageWidth; x++)
                {
                    double dist = Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                    if (dist < radius)
                    {
                        double factor = 1.0 - dist / radius;
                        int idx = y * DefaultImageWidth + x;
                        _rawImageData[idx] += (short)(intensity * factor * factor);
                    }
                }
            }
        }

        private void SimulateTemperatureChanges()
        {
            // Second % 10 - 5 ranges from -5 to 4, so each call moves the sensor value by -0.05 to
            // +0.04 °C. Calls within the same second take the same step.
            _sensorTemp += (DateTime.Now.Second % 10 - 5) * 0.01;
            _peltierTemp += (DateTime.Now.Second % 8 - 4) * 0.01;
            _heatsinkTemp += (DateTime.Now.Second % 12 - 6) * 0.01;
            
            // Only the sensor temperature is pushed into State; the Peltier and heatsink values
            // are read through their getters.
            _state.SensorTemperature = _sensorTemp;
            OnPropertyChanged(nameof(State));
        }

        public Task SetExposureAsync(double ms, CancellationToken ct = default)
        {
            _state.ExposureValue = ms;
            // Frame rate is the inverse of exposure. For example, 20 ms gives 50 fps, while 0 or a
            // negative value is raised to 0.1 ms and gives 10000. The pace of GrabLoop is not tied
            // to this value.
            _state.FrameRate = (int)Math.Round(1000.0 / Math.Max(ms, 0.1));
            OnPropertyChanged(nameof(State));
            Console.WriteLine($"[MockCredCameraService] SetExposureAsync: {ms}ms, FPS={_state.FrameRate}");
            return Task.CompletedTask;
        }

        public Task SetPatternIntegAsync(int frames, CancellationToken ct = default)
        {
            _state.PatternInteg = frames;
            OnPropertyChanged(nameof(State));
            Console.WriteLine($"[MockCredCameraService] SetPatternIntegAsync: {frames} frames");
            return Task.CompletedTask;
        }

        public Task SetEmissionAsync(double value, CancellationToken ct = default)
        {
            _state.Emission = value;
            OnPropertyChanged(nameof(State));
            Console.WriteLine($"[MockCredCameraService] SetEmissionAsync: {value}");
            return Task.CompletedTask;
        }

        public Task StartEmissionAsync(CancellationToken ct = default)
        {
            _state.EmissionRunning = true;
            OnPropertyChanged(nameof(State));
            Console.WriteLine("[MockCredCameraService] StartEmissionAsync");
            return Task.CompletedTask;
        }

        public Task StopEmissionAsync(CancellationToken ct = default)
        {
            _state.EmissionRunning = false;
            OnPropertyChanged(nameof(State));
            Console.WriteLine("[MockCredCameraService] StopEmissionAsync");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Generating the background frame also advances the drift of the shared buffer. The frame
        /// goes to the pipeline as its brightfield reference, and nothing happens while
        /// disconnected.
        /// </summary>
        public void CaptureBackground()
        {
            if (!_isConnected)
                return;
            
            var mat = GenerateFrame();
            _pipeline.CaptureBrightfield(mat);
            mat.Dispose();
            Console.WriteLine($"[MockCredCameraService] CaptureBackground: {ImageWidth}x{ImageHeight}");
        }

        public void ResetBackground()
        {
            _pipeline.ResetBrightfield();
            Console.WriteLine("[MockCredCameraService] ResetBackground");
        }

        /// <summary>
        /// SetSensorTemperature changes only the field, so State shows the new value after this
        /// call or the next drift step.
        /// </summary>
        public bool ReadSensorTemperature()
        {
            _state.SensorTemperature = _sensorTemp;
            OnPropertyChanged(nameof(State));
            return true;
        }

        public double GetSensorTemperature() => _sensorTemp;
        public double GetPeltierTemperature() => _peltierTemp;
        public double GetHeatsinkTemperature() => _heatsinkTemp;
        public double GetMotherboardTemperature() => _motherboardTemp;
        public double GetFrontendTemperature() => _frontendTemp;
        public double GetPowerboardTemperature() => _powerboardTemp;
        public double GetSnakeTemperature() => _snakeTemp;

        /// <summary>
        /// The value is accepted as given, with no range check.
        /// </summary>
        public bool SetSensorTemperature(double temperature)
        {
            _sensorTemp = temperature;
            Console.WriteLine($"[MockCredCameraService] SetSensorTemperature: {temperature}°C");
            return true;
        }

        public bool SetSnakeTemperature(double temperature)
        {
            _snakeTemp = temperature;
            Console.WriteLine($"[MockCredCameraService] SetSnakeTemperature: {temperature}°C");
            return true;
        }

        public bool ReadTint()
        {
            Console.WriteLine($"[MockCredCameraService] ReadTint: {_tintValue}°");
            return true;
        }

        public double GetTintValue() => _tintValue;

        /// <summary>
        /// The tint is stored without comparing it to the range reported by GetTintRange.
        /// </summary>
        public bool SetTint(double tint)
        {
            _tintValue = tint;
            Console.WriteLine($"[MockCredCameraService] SetTint: {tint}°");
            return true;
        }

        /// <summary>
        /// Fills the caller's variables from the fixed 0–90 range fields.
        /// </summary>
        public bool GetTintRange(ref double min, ref double max)
        {
            min = _tintMin;
            max = _tintMax;
            Console.WriteLine($"[MockCredCameraService] GetTintRange: {min:F1}° ~ {max:F1}°");
            return true;
        }

        public bool SetHdr(bool enabled)
        {
            _hdrEnabled = enabled;
            Console.WriteLine($"[MockCredCameraService] SetHdr: {enabled}");
            return true;
        }

        public bool SetAntiBlooming(bool enabled)
        {
            _antiBloomingEnabled = enabled;
            Console.WriteLine($"[MockCredCameraService] SetAntiBlooming: {enabled}");
            return true;
        }

        public bool SetBadPixel(bool enabled)
        {
            _badPixelEnabled = enabled;
            Console.WriteLine($"[MockCredCameraService] SetBadPixel: {enabled}");
            return true;
        }

        public bool SetRawImages(bool enabled)
        {
            _rawImagesEnabled = enabled;
            Console.WriteLine($"[MockCredCameraService] SetRawImages: {enabled}");
            return true;
        }

        /// <summary>
        /// The gain string is stored as given, and GetConversionGain returns it unchanged.
        /// </summary>
        public bool SetConversionGain(string gain)
        {
            _conversionGain = gain;
            Console.WriteLine($"[MockCredCameraService] SetConversionGain: {gain}");
            return true;
        }

        public string GetConversionGain() => _conversionGain;

        public bool SetFanMode(string mode)
        {
            _fanMode = mode;
            Console.WriteLine($"[MockCredCameraService] SetFanMode: {mode}");
            return true;
        }

        public bool SetFanSpeed(int speed)
        {
            _fanSpeed = speed;
            Console.WriteLine($"[MockCredCameraService] SetFanSpeed: {speed}%");
            return true;
        }

        public bool SoftwareTrigger()
        {
            Console.WriteLine("[MockCredCameraService] SoftwareTrigger");
            return true;
        }

        public bool SetExtSync(string mode)
        {
            _syncMode = mode;
            Console.WriteLine($"[MockCredCameraService] SetExtSync: {mode}");
            return true;
        }

        public bool SetSyncPolarity(string polarity)
        {
            _syncPolarity = polarity;
            Console.WriteLine($"[MockCredCameraService] SetSyncPolarity: {polarity}");
            return true;
        }

        public bool SetSyncDelay(int delay)
        {
            _syncDelay = delay;
            Console.WriteLine($"[MockCredCameraService] SetSyncDelay: {delay}");
            return true;
        }

        public bool SetPreset(int presetNumber = 0)
        {
            _preset = presetNumber;
            Console.WriteLine($"[MockCredCameraService] SetPreset: {presetNumber}");
            return true;
        }

        public int GetPreset() => _preset;

        /// <summary>
        /// Both frame-rate limits are constants.
        /// </summary>
        public double GetMaxFpsUsb() => 60.0;

        public double GetMinFps() => 1.0;

        public string GetUptime()
        {
            // Uptime counts from a fixed reference moment, not from construction or connection,
            // and is formatted from the TimeSpan's day, hour and minute components.
            TimeSpan uptime = DateTime.Now - new DateTime(2026, 1, 1);
            return $"{uptime.Days}d {uptime.Hours}h {uptime.Minutes}m";
        }

        public string GetDate() => DateTime.Now.ToString("yyyy-MM-dd");

        public bool GetPowerExternalPeltier(ref double current, ref double voltage, ref double power)
        {
            // Fixed readings: power = 0.5 A × 12 V = 6 W.
            current = 0.5;
            voltage = 12.0;
            power = current * voltage;
            Console.WriteLine($"[MockCredCameraService] GetPowerExternalPeltier: {current:F3}A, {voltage:F2}V, {power:F2}W");
            return true;
        }

        public bool GetPowerSensor(ref double current, ref double voltage, ref double power)
        {
            // Fixed readings: power = 0.3 A × 5 V = 1.5 W.
            current = 0.3;
            voltage = 5.0;
            power = current * voltage;
            Console.WriteLine($"[MockCredCameraService] GetPowerSensor: {current:F3}A, {voltage:F2}V, {power:F2}W");
            return true;
        }

        public bool IsHdrEnabled() => _hdrEnabled;

        public bool IsAntiBloomingEnabled() => _antiBloomingEnabled;

        public bool IsBadPixelEnabled() => _badPixelEnabled;

        /// <summary>
        /// Before the first connect Model may be unset, in which case the same model string
        /// ConnectAsync writes is used.
        /// </summary>
        public string CameraModel => _state.Model ?? "C-RED2-1.7-32";

        public string CameraName => "C-RED 2 虚拟红外相机";

        public int ImageWidth => DefaultImageWidth;

        public int ImageHeight => DefaultImageHeight;

        /// <summary>
        /// Each HDR calibration call logs and returns true without touching State.
        /// </summary>
        public bool SetHdrCalibrationC1()
        {
            Console.WriteLine("[MockCredCameraService] SetHdrCalibrationC1");
            return true;
        }

        public bool SetHdrCalibrationC2()
        {
            Console.WriteLine("[MockCredCameraService] SetHdrCalibrationC2");
            return true;
        }

        public bool SetHdrCalibrationOff()
        {
            Console.WriteLine("[MockCredCameraService] SetHdrCalibrationOff");
            return true;
        }

        /// <summary>
        /// Only logs; connection and live flags stay as they were.
        /// </summary>
        public bool Reboot()
        {
            Console.WriteLine("[MockCredCameraService] Reboot");
            return true;
        }
    }
}
