// 模拟服务实现 - 用于 UI 首次开发联调

using ChipViewer.Core.Models;
using ChipViewer.Core.Services;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ChipViewer.Infrastructure.Mock
{
    /// <summary>
    /// 模拟机械服务实现
    /// </summary>
    public class MockMechanicalService : IMechanicalService
    {
        private bool _isConnected = false;
        private bool _isInitialized = false;
        private double _x = 0;
        private double _y = 0;
        private string _status = "Idle";
        
        public MechanicalState State { get; } = new MechanicalState();

        public Task ConnectAsync(CancellationToken ct = default)
        {
            _isConnected = true;
            State.IsConnected = true;
            Console.WriteLine("[Mock] 机械系统已连接");
            return Task.CompletedTask;
        }
        
        /// <summary>
        /// Disconnecting clears both the connection and initialization flags, so after a later
        /// ConnectAsync the caller must run InitializeAsync again before MoveToAsync will work.
        /// </summary>
        public Task DisconnectAsync(CancellationToken ct = default)
        {
            _isConnected = false;
            _isInitialized = false;
            State.IsConnected = false;
            State.IsInitialized = false;
            State.Status = "Disconnected";
            _status = "Disconnected";
            Console.WriteLine("[Mock] 机械系统已断开");
            return Task.CompletedTask;
        }
        
        public Task InitializeAsync(CancellationToken ct = default)
        {
            // Initialization needs a prior ConnectAsync; if it has not happened, this throws
            // before any flag or State value changes.
            if (!_isConnected) throw new InvalidOperationException("机械系统未连接");
            _isInitialized = true;
            State.IsInitialized = true;
            _status = "Initialized";
            State.Status = "Initialized";
            Console.WriteLine("[Mock] 机械系统已初始化");
            return Task.CompletedTask;
        }
        
        /// <summary>
        /// Homing checks only the connection, not initialization. It zeroes both axes, then moves
        /// Status from "Homing" to "Home" inside one synchronous call, so anything reading State
        /// after the task completes sees "Home".
        /// </summary>
        public Task HomeAsync(CancellationToken ct = default)
        {
            if (!_isConnected) throw new InvalidOperationException("机械系统未连接");
            _x = 0;
            _y = 0;
            State.PositionX = 0;
            State.PositionY = 0;
            _status = "Homing";
            State.Status = "Homing";
            Console.WriteLine("[Mock] 机械系统回零中...");
            _status = "Home";
            State.Status = "Home";
            Console.WriteLine("[Mock] 机械系统已回零");
            return Task.CompletedTask;
        }
        
        public Task MoveToAsync(double x, double y, CancellationToken ct = default)
        {
            // Moving needs _isInitialized, which only InitializeAsync sets (after a connection)
            // and DisconnectAsync clears. For example, MoveToAsync(12.345, 6.7) briefly sets
            // Status to "Moving to (12.3, 6.7)" and then to "Idle" before the task returns.
            if (!_isInitialized) throw new InvalidOperationException("机械系统未初始化");
            _x = x;
            _y = y;
            State.PositionX = x;
            State.PositionY = y;
            _status = $"Moving to ({x:F1}, {y:F1})";
            State.Status = _status;
            Console.WriteLine($"[Mock] 移动到 ({x}, {y})");
            _status = "Idle";
            State.Status = "Idle";
            return Task.CompletedTask;
        }
        
        /// <summary>
        /// The emergency stop has no guard and changes only the status text, not the flags or
        /// position. A later MoveToAsync overwrites "Emergency Stop!" with "Idle".
        /// </summary>
        public Task EmergencyStopAsync(CancellationToken ct = default)
        {
            _status = "Emergency Stop!";
            State.Status = "Emergency Stop!";
            Console.WriteLine("[Mock] ⚠️ 紧急停止触发!");
            return Task.CompletedTask;
        }
    }
    
    /// <summary>
    /// 模拟 SMU 服务实现
    /// </summary>
    public class MockSmuService : ISmuService
    {
        /// <summary>
        /// The guards and the Mode and IsRunning properties read these private fields, while
        /// callers observe the matching values on State, so each method writes both.
        /// </summary>
        private bool _isConnected = false;
        private string _mode = "Voltage Bias";
        private double _voltage = 0;
        private double _current = 0;
        private bool _isRunning = false;
        private readonly Random _random = new Random();
        
        public SmuChannelState State { get; } = new SmuChannelState { Name = "SMU1" };
        public string Mode => _mode;
        public bool IsRunning => _isRunning;

        public Task ConnectAsync(CancellationToken ct = default)
        {
            _isConnected = true;
            State.IsConnected = true;
            Console.WriteLine("[Mock] SMU 已连接");
            return Task.CompletedTask;
        }
        
        public Task DisconnectAsync(CancellationToken ct = default)
        {
            _isConnected = false;
            _isRunning = false;
            State.IsConnected = false;
            State.IsRunning = false;
            Console.WriteLine("[Mock] SMU 已断开");
            return Task.CompletedTask;
        }
        
        /// <summary>
        /// The mode string is stored as given, with no check. _mode starts as "Voltage Bias", and
        /// the Mode property returns it.
        /// </summary>
        public Task SetModeAsync(string mode, CancellationToken ct = default)
        {
            _mode = mode;
            State.Mode = mode;
            Console.WriteLine("[Mock] SMU 模式切换: " + mode);
            return Task.CompletedTask;
        }
        
        /// <summary>
        /// Level and compliance are only stored as the base values for simulated readings.
        /// State.Voltage and State.Current stay unchanged until RefreshAsync runs.
        /// </summary>
        public Task SetSourceAsync(double level, double compliance, CancellationToken ct = default)
        {
            _voltage = level;
            _current = compliance;
            Console.WriteLine($"[Mock] SMU 源参数: V={level}V, I={compliance}A");
            return Task.CompletedTask;
        }
        
        /// <summary>
        /// Start and Stop only toggle the running flag on the field and on State. They do not check
        /// the connection.
        /// </summary>
        public Task StartAsync(CancellationToken ct = default)
        {
            _isRunning = true;
            State.IsRunning = true;
            Console.WriteLine("[Mock] SMU 扫描已启动");
            return Task.CompletedTask;
        }
        
        public Task StopAsync(CancellationToken ct = default)
        {
            _isRunning = false;
            State.IsRunning = false;
            Console.WriteLine("[Mock] SMU 已停止");
            return Task.CompletedTask;
        }
        
        public Task RefreshAsync(CancellationToken ct = default)
        {
            // 模拟实时测量
            State.Voltage = _voltage + (_random.NextDouble() - 0.5) * 0.01;
            // NextDouble returns a value in [0, 1), so each reading is the stored base plus noise
            // in [-0.5, 0.5) times a scale: ±0.005 V for voltage and ±0.5e-9 A for current. For
            // example, with level 1.0, Voltage falls in [0.995, 1.005). Refresh does not check the
            // connection or running state.
            State.Current = _current + (_random.NextDouble() - 0.5) * 0.000000001;
            Console.WriteLine($"[Mock] SMU 测量: V={State.Voltage:F6}V, I={State.Current:E6}A");
            return Task.CompletedTask;
        }
    }
}
