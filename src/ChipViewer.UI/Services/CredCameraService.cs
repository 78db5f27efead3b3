/*
 * Drives a camera through one native SDK context handle and feeds its frames into an
 * image-processing pipeline. Connecting copies the SDK DLL locally, detects camera names, selects
 * one and caches its model, name, size, temperatures and feature flags. Starting live capture
 * launches a background loop that polls for processed 8-bit frames and passes clones to the
 * pipeline, whose bitmaps and hotspot the view properties expose. The calls are meant to run in
 * the order connect, start live, stop live, disconnect; disconnect stops live capture itself, and
 * Dispose disconnects. Changes reach the UI through the shared CameraState object, PropertyChanged
 * and OnStateChanged.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using OpenCvSharp;
using ChipViewer.Core.Enums;
using ChipViewer.Core.Models;
using ChipViewer.Core.Services;

namespace ChipViewer.UI.Services
{
    public class CredCameraService : ICameraServiceEx
    {
        /// <summary>
        /// Handle returned by FliSdk.init for the selected camera; zero means no session, and most
        /// hardware methods below return false, zero or an empty string while it is zero.
        /// </summary>
        private nint _context = IntPtr.Zero;
        /// <summary>
        /// Set only after setCamera succeeded and update ran; IsConnected requires both this and a
        /// nonzero context.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// Mirrors the result of FliSdk.start, so DisconnectAsync knows whether it must stop live
        /// capture first.
        /// </summary>
        private bool _isStarted;
        private string? _cameraName;
        private string _cameraModel = string.Empty;
        private int _width;
        private int _height;

        /// <summary>
        /// The DLL is looked for under lib\release first, then lib\debug, beneath this directory.
        /// </summary>
        private const string SdkInstallDir = @"C:\Program Files\FirstLightImaging\FliSdk";
        private const string SdkDllName = "FliSdk.dll";

        /// <summary>
        /// Caches refreshed by ReadSensorTemperature and ReadTint; the getters return the last
        /// stored value, which is zero before the first successful read.
        /// </summary>
        private double _sensorTemp;
        private double _peltierTemp;
        private double _heatsinkTemp;
        private double _tintValue;

        /// <summary>
        /// Read once at connect by ReadFeatureStates; the matching setters then overwrite them with
        /// the requested value whether or not the SDK call succeeded.
        /// </summary>
        private bool _hdrEnabled;
        private bool _antiBloomingEnabled;
        private bool _badPixelEnabled;

        private CameraState _state;
        /// <summary>
        /// Assigned only in the constructor, so the pipeline, its bitmaps and any captured
        /// background outlive disconnects and reconnects.
        /// </summary>
        private ImageProcessingPipeline _pipeline;

        public DeviceType DeviceType => DeviceType.Camera;
        /// <summary>
        /// Uses a fixed default until ReadDeviceInfo stores the camera's own name; DisconnectAsync
        /// sets _cameraName back to null, which brings the default back.
        /// </summary>
        public string DeviceName => _cameraName ?? "C-RED 2";
        public bool IsConnected => _context != IntPtr.Zero && _isInitialized;
        public WriteableBitmap? LatestFrame => _pipeline.View1Gray;
        public WriteableBitmap View2Pseudocolor => _pipeline.View2Pseudocolor;
        public WriteableBitmap View3Overlay => _pipeline.View3Overlay;
        public WriteableBitmap View4Cad => _pipeline.View4Cad;
        public int HotspotX => _pipeline.HotspotX;
        public int HotspotY => _pipeline.HotspotY;
        public bool HasHotspot => _pipeline.HasHotspot;

        /// <summary>
        /// Recreated on every successful start and cancelled by stop; the loop itself holds only
        /// the token, not this source.
        /// </summary>
        private CancellationTokenSource? _grabLoopCts;
        private Task? _grabLoopTask;

        public CameraState State
        {
            get => _state;
            // The setter notifies, and through OnPropertyChanged also raises OnStateChanged.
            set { _state = value; OnPropertyChanged(nameof(State)); }
        }

        public event Action? OnStateChanged;
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            // Only State and IsConnected notifications are forwarded to OnStateChanged; any other
            // property name raises PropertyChanged alone.
            if (propertyName == nameof(State) || propertyName == nameof(IsConnected))
                OnStateChanged?.Invoke();
        }



        public CredCameraService()
        {
            _state = new CameraState();
            _pipeline = new ImageProcessingPipeline();
        }



        /// <summary>
        /// Copies the SDK DLL into the current working directory, preferring the release build over
        /// the debug one, and throws FileNotFoundException when neither exists. A local copy that
        /// already exists is never overwritten. DetectCameras and ConnectAsync call this before
        /// their first FliSdk call.
        /// </summary>
        private void EnsureSdkDll()
        {
            string sdkDll = Path.Combine(SdkInstallDir, "lib", "release", SdkDllName);
            if (!File.Exists(sdkDll))
                sdkDll = Path.Combine(SdkInstallDir, "lib", "debug", SdkDllName);
            if (!File.Exists(sdkDll))
                throw new FileNotFoundException("FliSdk.dll not found in C:\\Program Files\\FirstLightImaging\\FliSdk");

            string localDll = Path.Combine(Directory.GetCurrentDirectory(), SdkDllName);
            if (!File.Exists(localDll))
            {
                File.Copy(sdkDll, localDll, true);
                Console.WriteLine($"[CredCameraService] Copied FliSdk.dll to {localDll}");
            }
        }


        /// <summary>
        /// Opens a temporary context separate from _context, so detection does not touch an open
        /// connection, and the finally block releases it even if reading throws. The SDK fills a
        /// 4096-byte buffer with a semicolon-separated ASCII list; trailing NULs are trimmed and
        /// empty entries dropped, so "A;B;" yields two names.
        /// </summary>
        public string[] DetectCameras()
        {
            EnsureSdkDll();
            nint ctx = FliSdk.init();
            try
            {
                byte[] buf = new byte[4096];
                FliSdk.detectCameras(ctx, buf, buf.Length);
                string result = System.Text.Encoding.ASCII.GetString(buf).TrimEnd('\0');
                Console.WriteLine($"[CredCameraService] Detected cameras: {result}");
                return result.Split(';', StringSplitOptions.RemoveEmptyEntries);
            }
            finally
            {
                FliSdk.exit(ctx);
            }
        }

        /// <summary>
        /// Runs synchronously and returns an already completed task. Apart from the
        /// FileNotFoundException from EnsureSdkDll, failures are logged and leave _context at zero
        /// instead of throwing, so callers must check IsConnected afterwards.
        /// </summary>
        public Task ConnectAsync(int index = 0, string? name = null, CancellationToken ct = default)
        {
            EnsureSdkDll();
            // An open session is fully disconnected first, including stopping live capture, so the
            // old context is released before it is overwritten.
            if (_context != IntPtr.Zero) DisconnectAsync(ct).Wait();

            _context = FliSdk.init();
            if (_context == IntPtr.Zero)
            {
                Console.WriteLine("[CredCameraService] Failed to initialize SDK");
                return Task.CompletedTask;
            }

            byte[] buf = new byte[4096];
            FliSdk.detectCameras(_context, buf, buf.Length);
            string camName = name ?? string.Empty;
            // A given name skips the detected list; otherwise index picks from it, clamped to the
            // last entry: index 5 with three cameras picks cams[2].
            if (string.IsNullOrEmpty(camName))
            {
                string[] cams = System.Text.Encoding.ASCII.GetString(buf).TrimEnd('\0').Split(';', StringSplitOptions.RemoveEmptyEntries);
                if (cams.Length == 0)
                {
                    Console.WriteLine("[CredCameraService] No cameras detected");
                    // Every failure path calls exit and zeroes _context, so IsConnected stays
                    // false and a later connect starts from nothing.
                    FliSdk.exit(_context);
                    _context = IntPtr.Zero;
                    return Task.CompletedTask;
                }
                camName = cams[Math.Min(index, cams.Length - 1)];
            }

            bool ok = FliSdk.setCamera(_context, camName);
            if (!ok)
            {
                Console.WriteLine($"[CredCameraService] Failed to set camera: {camName}");
                FliSdk.exit(_context);
                _context = IntPtr.Zero;
                return Task.CompletedTask;
            }

            FliSdk.update(_context);
            // Set before the reads and the notification below, so IsConnected already reports true
            // when listeners run.
            _isInitialized = true;

            // Read device info
            ReadDeviceInfo();
            ReadSensorTemperature();
            ReadFeatureStates();

            State.IsConnected = true;
            // A new connection is not live until StartLiveAsync succeeds.
            State.IsLive = false;
            OnPropertyChanged(nameof(IsConnected));

            Console.WriteLine($"[CredCameraService] Connected: {_cameraName}, Model={_cameraModel}, Size={_width}x{_height}");
            return Task.CompletedTask;
        }

        public Task DisconnectAsync(CancellationToken ct = default)
        {
            // Live capture is stopped before exit, so the grab loop has ended before the context
            // it reads is released.
            if (_isStarted) StopLiveAsync(ct).Wait();
            // The identity fields are cleared as well, so DeviceName returns to its default and
            // ImageWidth and ImageHeight read zero. With no connection, this only resets fields
            // and notifies.
            if (_context != IntPtr.Zero) FliSdk.exit(_context);
            _context = IntPtr.Zero;
            _isInitialized = false;
            _isStarted = false;
            _cameraName = null;
            _cameraModel = string.Empty;
            _width = 0;
            _height = 0;
            State.IsConnected = false;
            State.IsLive = false;
            OnPropertyChanged(nameof(IsConnected));
            Console.WriteLine("[CredCameraService] Disconnected");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Does nothing before a successful connect. Auto-clip is enabled before start is called,
        /// and on a failed start no loop runs and State is left unchanged.
        /// </summary>
        public Task StartLiveAsync(CancellationToken ct = default)
        {
            if (!_isInitialized) return Task.CompletedTask;




            FliImageProcessing.enableAutoClip(_context, -1, true);

            bool ok = FliSdk.start(_context);
            _isStarted = ok;

            if (ok)
            {
                State.IsLive = true;
                OnPropertyChanged(nameof(State));
                OnStateChanged?.Invoke();
                // A loop still running from an earlier start is ended first.
                _grabLoopCts?.Cancel();
                _grabLoopTask?.Wait();
                _grabLoopCts = new CancellationTokenSource();
                var token = _grabLoopCts.Token;
                // The token is copied into a local, so the loop keeps its own token after stop
                // nulls _grabLoopCts or a later start replaces it.
                _grabLoopTask = Task.Run(() => GrabLoop(token));

                int fps = FliSdk.getFps(_context);
                // The reported frame rate becomes a period in milliseconds: 250 fps gives 4.0 ms,
                // and Math.Max turns a reported 0 into 1000 ms instead of a division by zero.
                State.ExposureValue = 1000.0 / Math.Max(fps, 1);
                State.FrameRate = fps;
                OnPropertyChanged(nameof(State));
                Console.WriteLine($"[CredCameraService] Started, FPS={fps}");
            }

            return Task.CompletedTask;
        }



        public Task StopLiveAsync(CancellationToken ct = default)
        {
            if (!_isInitialized) return Task.CompletedTask;
            _grabLoopCts?.Cancel();
            // With the source nulled, a second stop skips Cancel, and waiting on the already
            // finished task returns at once.
            _grabLoopCts = null;
            // Stop waits for the loop to finish its current iteration, so none of its SDK calls
            // follows stop or a later exit.
            _grabLoopTask?.Wait();
            FliSdk.stop(_context);
            _isStarted = false;
            State.IsLive = false;
            OnPropertyChanged(nameof(State));
            OnStateChanged?.Invoke();
            Console.WriteLine("[CredCameraService] Stopped");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs on a pool thread, polling about every 16 ms. When the buffer reports frames, it
        /// asks for the processed image with index -1, copies w*h bytes as a single 8-bit channel
        /// into a Mat, and hands a clone to the pipeline. Every tenth processed frame also
        /// refreshes the temperatures. Errors other than cancellation are logged and the loop
        /// carries on; only the token ends it.
        /// </summary>
        private void GrabLoop(CancellationToken token)
        {
            int temperatureReadCounter = 0;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    int avail = FliSdk.getBufferFilling(_context);
                    if (avail > 0)
                    {
                        nint ptr = FliSdk.getProcessedImage(_context, -1);
                        if (ptr != IntPtr.Zero)
                        {
                            int w = 0, h = 0;
                            FliSdk.getCurrentImageDimension(_context, ref w, ref h);
                            if (w > 0 && h > 0)
                            {
                                using Mat mat = new Mat(new OpenCvSharp.Size(w, h), MatType.CV_8UC1);
                                // Takes one byte per pixel: a 640x512 frame copies 327,680 bytes.
                                int size = w * h;
                                byte[] data = new byte[size];
                                Marshal.Copy(ptr, data, 0, size);
                                // The bytes go through a managed array because Marshal.Copy copies
                                // only between a pointer and an array; the freshly allocated Mat
                                // is continuous, so one copy fills it.
                                Marshal.Copy(data, 0, mat.Data, size);
                                // The pipeline receives its own clone, separate from the mat
                                // filled here; both are released after the frame is processed.
                                using Mat clone = mat.Clone();
                                _pipeline.ProcessFrame(clone);
                                temperatureReadCounter++;
                                // Counts processed frames rather than loop passes, so while no
                                // frames arrive the temperatures are not refreshed.
                                if (temperatureReadCounter % 10 == 0)
                                    ReadSensorTemperature();
                            }
                        }
                    }
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex) { Console.WriteLine($"[CredCameraService] GrabLoop error: {ex.Message}"); }
                // The pause also follows errors, so a failing SDK call is retried at the same pace
                // instead of in a tight loop.
                Thread.Sleep(16);
            }
        }

        public Task SetExposureAsync(double ms, CancellationToken ct = default)
        {
            // Turns the exposure into a trigger frame rate: 4 ms gives 250 fps, 3 ms gives 333.3
            // rounded to 333, and the 0.1 ms floor caps the rate at 10,000 fps and avoids dividing
            // by zero. State is updated even without a context.
            int fps = (int)Math.Round(1000.0 / Math.Max(ms, 0.1));
            if (_context != IntPtr.Zero)
                FliSdk.setFpsTrigger(_context, fps);
            State.ExposureValue = ms;
            State.FrameRate = fps;
            OnPropertyChanged(nameof(State));
            return Task.CompletedTask;
        }

        /// <summary>
        /// This method and the emission methods below only record values in State and notify; they
        /// send nothing to the camera.
        /// </summary>
        public Task SetPatternIntegAsync(int frames, CancellationToken ct = default)
        {
            State.PatternInteg = frames;
            OnPropertyChanged(nameof(State));
            return Task.CompletedTask;
        }

        public Task SetEmissionAsync(double value, CancellationToken ct = default)
        {
            State.Emission = value;
            OnPropertyChanged(nameof(State));
            return Task.CompletedTask;
        }

        public Task StartEmissionAsync(CancellationToken ct = default)
        {
            State.EmissionRunning = true;
            OnPropertyChanged(nameof(State));
            return Task.CompletedTask;
        }

        public Task StopEmissionAsync(CancellationToken ct = default)
        {
            State.EmissionRunning = false;
            OnPropertyChanged(nameof(State));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Reads one raw frame at 16 bits per pixel, unlike the 8-bit processed frames of the grab
        /// loop, and hands it to the pipeline as the brightfield reference. A null pointer or zero
        /// size returns early and leaves the previous background in place.
        /// </summary>
        public void CaptureBackground()
        {
            if (!_isInitialized) return;
            nint ptr = FliSdk.getRawImage(_context, -1);
            if (ptr == IntPtr.Zero) return;
            int w = 0, h = 0;
            FliSdk.getCurrentImageDimension(_context, ref w, ref h);
            if (w <= 0 || h <= 0) return;

            Mat mat = new Mat(new OpenCvSharp.Size(w, h), MatType.CV_16UC1);
            // Two bytes per pixel: 640x512 gives 655,360 bytes for the CV_16UC1 Mat.
            int size = w * h * 2;
            byte[] data = new byte[size];
            Marshal.Copy(ptr, data, 0, size);
            Marshal.Copy(data, 0, mat.Data, size);
            _pipeline.CaptureBrightfield(mat);
            // The Mat is released as soon as CaptureBrightfield returns, so anything the pipeline
            // keeps from it must be its own copy.
            mat.Dispose();
            Console.WriteLine($"[CredCameraService] Background captured: {w}x{h}");
        }

        public void ResetBackground()
        {
            _pipeline.ResetBrightfield();
            Console.WriteLine("[CredCameraService] Background reset");
        }



        /// <summary>
        /// Called only from ConnectAsync after update, with _context already valid. It fills the
        /// model, name and size caches and copies them into State.
        /// </summary>
        private void ReadDeviceInfo()
        {
            _cameraModel = FliSdk.getCurrentCameraModel(_context).ToString();
            byte[] nameBuf = new byte[256];
            FliSdk.getCurrentCameraName(_context, nameBuf, nameBuf.Length);
            _cameraName = System.Text.Encoding.ASCII.GetString(nameBuf).TrimEnd('\0');

            int w = 0, h = 0;
            FliSdk.getCurrentImageDimension(_context, ref w, ref h);
            _width = w;
            _height = h;

            State.Model = _cameraName ?? "";
            State.Width = _width;
            State.Height = _height;
        }

        /// <summary>
        /// Called at connect and from the grab loop thread. getAllTemp fills six readings, of which
        /// only snake, peltier and heatsink are kept, and the snake reading is what both
        /// _sensorTemp and State.SensorTemperature report. Exceptions are caught and logged, so a
        /// failed read does not reach the grab loop's error handler.
        /// </summary>
        public bool ReadSensorTemperature()
        {
            if (_context == IntPtr.Zero) return false;
            try
            {
                double sens = 0, flange = 0, spare = 0, snake = 0, peltier = 0, heatsink = 0;
                bool ok = FliCredTwo.getAllTemp(_context, ref sens, ref flange, ref spare, ref snake, ref peltier, ref heatsink);
                if (ok)
                {
                    _sensorTemp = snake;
                    _peltierTemp = peltier;
                    _heatsinkTemp = heatsink;
                    State.SensorTemperature = snake;
                }
                return ok;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[CredCameraService] Temperature read failed: {ex.Message}");
                return false;
            }
        }

        public double GetSensorTemperature() => _sensorTemp;
        public double GetPeltierTemperature() => _peltierTemp;
        public double GetHeatsinkTemperature() => _heatsinkTemp;

        public bool SetSensorTemperature(double temperature)
        {
            if (_context == IntPtr.Zero) return false;
            bool ok = FliCredTwo.setSensorTemp(_context, temperature);
            Console.WriteLine($"[CredCameraService] Set sensor temp: {temperature}°C, success={ok}");
            return ok;
        }

        public bool SetSnakeTemperature(double temperature)
        {
            if (_context == IntPtr.Zero) return false;
            bool ok = FliCredTwo.setTempSnakeSetPoint(_context, temperature);
            Console.WriteLine($"[CredCameraService] Set snake temp: {temperature}°C, success={ok}");
            return ok;
        }

        public bool ReadTint()
        {
            if (_context == IntPtr.Zero) return false;
            // _tintValue is passed by reference, so the SDK writes straight into the cache that
            // GetTintValue returns.
            bool ok = FliCredTwo.getTint(_context, ref _tintValue);
            if (ok) Console.WriteLine($"[CredCameraService] Tint: {_tintValue}°");
            return ok;
        }

        public double GetTintValue() => _tintValue;
        public bool SetTint(double tint)
        {
            if (_context == IntPtr.Zero) return false;
            bool ok = FliCredTwo.setTint(_context, tint);
            // The cache takes the requested tint even when setTint fails, so GetTintValue can
            // differ from the camera until ReadTint runs.
            _tintValue = tint;
            Console.WriteLine($"[CredCameraService] Set Tint: {tint}°, success={ok}");
            return ok;
        }

        public bool GetTintRange(ref double min, ref double max)
        {
            // Without a context, both outputs are set to zero so callers never see stale values.
            if (_context == IntPtr.Zero) { min = 0; max = 0; return false; }
            bool ok = FliCredTwo.getTintRange(_context, ref min, ref max);
            if (ok) Console.WriteLine($"[CredCameraService] Tint range: {min:F1}° ~ {max:F1}°");
            return ok;
        }

        /// <summary>
        /// Loads the three cached feature flags at connect; after that only the Set methods below
        /// change them.
        /// </summary>
        private void ReadFeatureStates()
        {
            if (_context == IntPtr.Zero) return;
            FliCredTwo.getHdrState(_context, ref _hdrEnabled);
            FliCredTwo.getAntiBloomingState(_context, ref _antiBloomingEnabled);
            FliCredTwo.getBadPixelState(_context, ref _badPixelEnabled);
            Console.WriteLine($"[CredCameraService] HDR={_hdrEnabled}, AntiBloom={_antiBloomingEnabled}, BadPixel={_badPixelEnabled}");
        }

        public bool SetHdr(bool enabled)
        {
            if (_context == IntPtr.Zero) return false;
            bool ok = FliCredTwo.enableHdr(_context, enabled);
            _hdrEnabled = enabled;
            Console.WriteLine($"[CredCameraService] HDR: {enabled}, success={ok}");
            return ok;
        }


        public bool SetAntiBlooming(bool enabled)
        {
            if (_context == IntPtr.Zero) return false;
            bool ok = FliCredTwo.enableAntiBlooming(_context, enabled);
            _antiBloomingEnabled = enabled;
            Console.WriteLine($"[CredCameraService] Anti-Blooming: {enabled}, success={ok}");
            return ok;
        }


        public bool SetBadPixel(bool enabled)
        {
            if (_context == IntPtr.Zero) return false;
            bool ok = FliCredTwo.enableBadPixel(_context, enabled);
            _badPixelEnabled = enabled;
            Console.WriteLine($"[CredCameraService] Bad Pixel: {enabled}, success={ok}");
            return ok;
        }

        public bool SetRawImages(bool enabled)
        {
            if (_context == IntPtr.Zero) return false;
            bool ok = FliCredTwo.enableRawImages(_context, enabled);
            Console.WriteLine($"[CredCameraService] RAW images: {enabled}, success={ok}");
            return ok;
        }

        public bool SetConversionGain(string gain)
        {
            if (_context == IntPtr.Zero) return false;
            bool ok = FliCredTwo.setConversionGain(_context, gain);
            Console.WriteLine($"[CredCameraService] Conversion gain: {gain}, success={ok}");
            return ok;
        }

        public string GetConversionGain()
        {
            if (_context == IntPtr.Zero) return "";
            byte[] buf = new byte[64];
            // The 64-byte buffer is decoded as ASCII; a failed read returns an empty string, the
            // same as having no context.
            return FliCredTwo.getConversionGain(_context, buf, buf.Length) ? System.Text.Encoding.ASCII.GetString(buf).TrimEnd('\0') : "";
        }

        public bool SetFanMode(string mode)
        {
            if (_context == IntPtr.Zero) return false;
            // Any mode other than exactly "automatic", including different casing, selects manual.
            bool ok = mode == "automatic" ? FliCredTwo.setFanModeAutomatic(_context) : FliCredTwo.setFanModeManual(_context);
            Console.WriteLine($"[CredCameraService] Fan mode: {mode}, success={ok}");
            return ok;
        }

        public bool SetFanSpeed(int speed)
        {
            if (_context == IntPtr.Zero) return false;
            bool ok = FliCredTwo.setFanSpeed(_context, speed);
            Console.WriteLine($"[CredCameraService] Fan speed: {speed}%, success={ok}");
            return ok;
        }

        public bool SoftwareTrigger()
        {
            if (_context == IntPtr.Zero) return false;
            return FliCredTwo.softwareTrig(_context);
        }

        public bool SetExtSync(string mode)
        {
            if (_context == IntPtr.Zero) return false;
            // Any value other than exactly "internal" selects external exposure sync, and in the
            // next method anything but "standard" selects inverted polarity.
            bool ok = mode == "internal" ? FliCredTwo.setExtSynchroExposureInternal(_context) : FliCredTwo.setExtSynchroExposureExternal(_context);
            Console.WriteLine($"[CredCameraService] Ext sync: {mode}, success={ok}");
            return ok;
        }

        public bool SetSyncPolarity(string polarity)
        {
            if (_context == IntPtr.Zero) return false;
            bool ok = polarity == "standard" ? FliCredTwo.setExtSynchroPolarityStandard(_context) : FliCredTwo.setExtSynchroPolarityInverted(_context);
            Console.WriteLine($"[CredCameraService] Sync polarity: {polarity}, success={ok}");
            return ok;
        }

        public bool SetSyncDelay(int delay)
        {
            if (_context == IntPtr.Zero) return false;
            bool ok = FliCredTwo.setSyncDelay(_context, delay);
            Console.WriteLine($"[CredCameraService] Sync delay: {delay}, success={ok}");
            return ok;
        }

        public bool SetPreset(int presetNumber = 0)
        {
            if (_context == IntPtr.Zero) return false;
            // 0, the default argument, calls setPreset without a number; any other value goes to
            // setPresetNumber.
            if (presetNumber == 0) return FliCredTwo.setPreset(_context);
            return FliCredTwo.setPresetNumber(_context, presetNumber);
        }

        public int GetPreset()
        {
            if (_context == IntPtr.Zero) return 0;
            int val = 0;
            return FliCredTwo.getPreset(_context, ref val) ? val : 0;
        }

        /// <summary>
        /// This getter and its neighbours return 0, or an empty string for text, both when there is
        /// no context and when the SDK call fails.
        /// </summary>
        public double GetMaxFpsUsb()
        {
            if (_context == IntPtr.Zero) return 0;
            double val = 0;
            return FliCredTwo.getMaxFpsUsb(_context, ref val) ? val : 0;
        }

        public double GetMinFps()
        {
            if (_context == IntPtr.Zero) return 0;
            double val = 0;
            return FliCredTwo.getMinFps(_context, ref val) ? val : 0;
        }

        public string GetUptime()
        {
            if (_context == IntPtr.Zero) return "";
            byte[] buf = new byte[256];
            return FliCredTwo.getUptime(_context, buf, buf.Length) ? System.Text.Encoding.ASCII.GetString(buf).TrimEnd('\0') : "";
        }

        public string GetDate()
        {
            if (_context == IntPtr.Zero) return "";
            byte[] buf = new byte[256];
            return FliCredTwo.getDate(_context, buf, buf.Length) ? System.Text.Encoding.ASCII.GetString(buf).TrimEnd('\0') : "";
        }

        public bool GetPowerExternalPeltier(ref double current, ref double voltage, ref double power)
        {
            if (_context == IntPtr.Zero) return false;
            bool ok = FliCredTwo.getPowerExternalPeltier(_context, ref current, ref voltage, ref power);
            if (ok) Console.WriteLine($"[CredCameraService] Ext Peltier: {current:F3}A, {voltage:F2}V, {power:F2}W");
            return ok;
        }

        public bool GetPowerSensor(ref double current, ref double voltage, ref double power)
        {
            if (_context == IntPtr.Zero) return false;
            bool ok = FliCredTwo.getPowerSensor(_context, ref current, ref voltage, ref power);
            if (ok) Console.WriteLine($"[CredCameraService] Sensor: {current:F3}A, {voltage:F2}V, {power:F2}W");
            return ok;
        }

        public bool IsHdrEnabled() => _hdrEnabled;

        public bool IsAntiBloomingEnabled() => _antiBloomingEnabled;

        public bool IsBadPixelEnabled() => _badPixelEnabled;

        public string CameraModel => _cameraModel;

        /// <summary>
        /// Returns null before a connection and after a disconnect; DeviceName is the property that
        /// supplies a default.
        /// </summary>
        public string CameraName => _cameraName;

        public int ImageWidth => _width;

        public int ImageHeight => _height;

        public bool SetHdrCalibrationC1()
        {
            if (_context == IntPtr.Zero) return false;
            return FliCredTwo.setHdrCalibrationC1(_context);
        }

        public bool SetHdrCalibrationC2()
        {
            if (_context == IntPtr.Zero) return false;
            return FliCredTwo.setHdrCalibrationC2(_context);
        }

        public bool SetHdrCalibrationOff()
        {
            if (_context == IntPtr.Zero) return false;
            return FliCredTwo.setHdrCalibrationOff(_context);
        }

        public bool Reboot()
        {
            if (_context == IntPtr.Zero) return false;
            bool ok = FliCredTwo.reboot(_context);
            Console.WriteLine($"[CredCameraService] Reboot: success={ok}");
            return ok;
        }

        /// <summary>
        /// Blocks until live capture has stopped and the context is released.
        /// </summary>
        public void Dispose()
        {
            DisconnectAsync().Wait();
        }
    }
}
