/*
 * Holds one shared table of zh-CN and en-US UI strings, tracks the active culture, and persists
 * the user's choice to a JSON settings file it shares with ThemeService. Initialize must run
 * first: it fills the tables, picks a default from the thread's UI culture, and then lets a saved
 * setting override that default. After that, setting CurrentCulture raises PropertyChanged.
 * Bindings built by the L markup extension take this as a cue to call Get again, and the new value
 * is written to disk. Get falls back from the active table to en-US and finally to the key itself.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;


namespace ChipViewer.UI.Locale
{
    /// <summary>
    /// Language service — manages internationalization
    /// Supports zh-CN / en-US, hot-switching
    /// </summary>
    public class LanguageService : INotifyPropertyChanged
    {
        /// <summary>
        /// Created on the first read of Instance, so every caller shares this one object and its
        /// tables.
        /// </summary>
        private static LanguageService? _instance;
        /// <summary>
        /// The ??= assignment creates the service only while the field is still null. Creating it
        /// loads no strings, so Initialize still has to be called.
        /// </summary>
        public static LanguageService Instance => _instance ??= new LanguageService();

        /// <summary>
        /// Get and the setter see zh-CN until DetectSystemLanguage replaces it. The value stays
        /// zh-CN if detection throws.
        /// </summary>
        private string _currentCulture = "zh-CN";
        /// <summary>
        /// Accepts any string. Get only checks whether it starts with "zh", so a value such as
        /// "fr-FR" would read the en-US table.
        /// </summary>
        public string CurrentCulture
        {
            get => _currentCulture;
            // A real change logs, notifies listeners and saves, in that order.
            set
            {
                // Assigning the current value again does nothing: there is no log, no notification
                // and no file write.
                if (_currentCulture != value)
                {
                    // The previous value is kept only for the log line.
                    var old = _currentCulture;
                    // The field is updated before the log and the notification. The Get calls
                    // below, and any binding that re-reads on PropertyChanged, therefore already
                    // see the new culture.
                    _currentCulture = value;
                    System.Console.WriteLine($"[LanguageService] Language changed: {old} -> {value}");
                    // Samples two keys in the new language; switching to en-US logs "⚡ DC Power
                    // Supply" and "File".
                    System.Console.WriteLine($"[LanguageService] Dc.Header = {Get("Dc.Header")}, Menu.File = {Get("Menu.File")}");
                    // Bindings made by LExtension watch this property name, and raising it makes
                    // their converters call Get again.
                    OnPropertyChanged(nameof(CurrentCulture));
                    // Runs on every real change; system detection during Initialize does not come
                    // through here.
                    SaveSetting();
                }
            }
        }

        /// <summary>
        /// The outer key is the culture name passed to Register and the inner key is a string key
        /// such as Menu.File. It stays empty until LoadBuiltinResources runs, so Get called before
        /// Initialize returns the key unchanged.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> _resources = new();

        /// <summary>Get localized string with optional format arguments</summary>
        public string Get(string key, params object[] args)
        {
            // Map culture to resource key: "zh-CN" -> "zh-CN", "en-US" -> "en-US"
            var cultureKey = CurrentCulture.StartsWith("zh") ? "zh-CN" : "en-US";
            // Format arguments are applied only when some are passed, so without arguments a
            // stored value holding literal braces comes back as is. For example, with
            // CurrentCulture en-US, Get("Menu.File") returns "File".
            if (_resources.TryGetValue(cultureKey, out var dict) && dict.TryGetValue(key, out var value))
                return args.Length > 0 ? string.Format(value, args) : value;
            // Fallback to en-US
            if (cultureKey != "en-US" && _resources.TryGetValue("en-US", out var fb) && fb.TryGetValue(key, out var fv))
                return args.Length > 0 ? string.Format(fv, args) : fv;
            // The key is missing from both tables, so the key text itself is shown: Get("Foo.Bar")
            // returns "Foo.Bar".
            return key;
        }

        /// <summary>
        /// Initialize: Load built-in strings, detect the system language, then apply the saved setting
        /// </summary>
        public void Initialize()
        {
            // Strings are registered first so that the setter's log line, reached from
            // LoadSetting, can already resolve keys.
            LoadBuiltinResources();
            // Detection runs before the saved setting is read, so a valid saved language wins over
            // the system one.
            DetectSystemLanguage();
            // If the saved language differs from the detected one, the setter fires here, notifies
            // listeners and writes the same value back to the file.
            LoadSetting();
        }

        /// <summary>Detect system language and set default</summary>
        private void DetectSystemLanguage()
        {
            // A failure anywhere in detection leaves the field at its prior value.
            try
            {
                // Name is a culture tag such as zh-CN, zh-TW or en-GB. Every zh variant maps to
                // zh-CN, and everything else maps to en-US, including the invariant culture's
                // empty name.
                var culture = System.Threading.Thread.CurrentThread.CurrentUICulture.Name;
                // Only the default is set, through the field, so nothing is saved over the user's
                // choice before LoadSetting reads it.
                if (culture.StartsWith("zh"))
                    _currentCulture = "zh-CN";
                else
                    _currentCulture = "en-US";
                // Logs through the property getter, which returns the field just set.
                System.Console.WriteLine($"[LanguageService] Auto-detected system language: {CurrentCulture}");
            }
            catch { /* Keep default zh-CN */ }
        }

        /// <summary>
        /// Built-in language strings
        /// </summary>
        private void LoadBuiltinResources()
        {
            // Index initializers assign through the dictionary indexer. A key listed twice, like
            // Camera.RefreshTemp, therefore keeps the last value instead of throwing.
            Register("zh-CN", new Dictionary<string,string> {
                ["App.Title"] = "ChipViewer - 光电集成测试系统",
                ["DeviceManager.Title"] = "设备管理",
                // Menu
                ["Menu.File"] = "文件",
                ["Menu.SaveAs"] = "另存为数据",
                ["Menu.Import"] = "导入数据",
                ["Menu.Exit"] = "退出",
                ["Menu.View"] = "视图",
                ["Menu.Realtime"] = "实时图",
                ["Menu.Intensity"] = "强度图",
                ["Menu.Comparison"] = "对比图",
                ["Menu.Overlay"] = "叠加图",
                ["Menu.Settings"] = "设置",
                ["Menu.DeviceManagement"] = "设备管理",
                ["Menu.Analysis"] = "分析",
                ["Menu.IV"] = "IV 测量",
                ["Menu.AI"] = "AI 分析",
                ["Menu.Help"] = "帮助",
                ["Menu.About"] = "关于",
                // DC
                ["Dc.Header"] = "⚡ DC 电源控制",
                ["Dc.Connected"] = "已连接",
                ["Dc.Disconnected"] = "未连接",
                ["Dc.Error"] = "连接异常",
                ["Dc.NoDevice"] = "设备未连接",
                ["Dc.Channel"] = "通道",
                ["Dc.Voltage"] = "电压",
                ["Dc.Current"] = "电流",
                ["Dc.Actual"] = "实际",
                ["Dc.Start"] = "启动",
                ["Dc.Stop"] = "停止",
                ["Dc.Apply"] = "应用",
                ["Dc.Execute"] = "执行指令",
                ["Dc.ChartVoltage"] = "电压(V)",
                ["Dc.ChartCurrent"] = "电流(A)",
                // SMU
                ["Smu.Header"] = "SMU 控制",
                ["Smu.Connected"] = "已连接",
                ["Smu.Disconnected"] = "未连接",
                ["Smu.Error"] = "连接异常",
                ["Smu.NoDevice"] = "设备未连接",
                ["Smu.Mode"] = "模式",
                ["Smu.Voltage"] = "电压",
                ["Smu.Current"] = "电流",
                ["Smu.VoltageBias"] = "电压偏置",
                ["Smu.VoltageScan"] = "电压扫描",
                ["Smu.VoltageList"] = "电压列表扫描",
                ["Smu.CurrentBias"] = "电流偏置",
                ["Smu.CurrentScan"] = "电流扫描",
                ["Smu.CurrentList"] = "电流列表扫描",
                ["Smu.Measure"] = "测量",
                ["Smu.Start"] = "启动",
                ["Smu.Stop"] = "停止",
                ["Smu.Apply"] = "应用",
                // Camera
                ["Camera.Header"] = "相机控制",
                ["Camera.Connected"] = "已连接",
                ["Camera.Disconnected"] = "未连接",
                ["Camera.Connect"] = "连接",
                ["Camera.Disconnect"] = "断开",
                ["Camera.Live"] = "实时预览",
                ["Camera.Capture"] = "拍照",
                ["Camera.Exposure"] = "曝光",
                ["Camera.Emission"] = "发射",
                ["Camera.Integration"] = "积分",
                ["Camera.Framerate"] = "帧率",
                ["Camera.Gain"] = "增益",
                ["Camera.Temperature"] = "温度",
                ["Camera.Firmware"] = "固件",
                ["Camera.Runtime"] = "运行",
                ["Camera.LiveStart"] = "开始预览",
                ["Camera.LiveStop"] = "停止预览",
                ["Camera.CaptureStart"] = "开始拍照",
                ["Camera.CaptureStop"] = "停止拍照",
                ["Camera.RefreshTemp"] = "🔄 刷新温度",
                ["Camera.Set"] = "设定",
                ["Camera.ImageEnhance"] = "图像增强",
                ["Camera.Enabled"] = "开启",
                ["Camera.Disabled"] = "关闭",
                ["Camera.HotPixel"] = "坏点校正",
                ["Camera.PixelDefect"] = "坏点校正",
                ["Camera.RawOutput"] = "RAW输出",
                ["Camera.ConversionGain"] = "转换增益",
                ["Camera.GainLabel"] = "增益",
                ["Camera.FanControl"] = "风扇控制",
                ["Camera.FanMode"] = "模式",
                ["Camera.FanSpeed"] = "速度",
                ["Camera.SyncTrigger"] = "同步/触发",
                ["Camera.SoftwareTrigger"] = "🔄 软件触发",
                ["Camera.LoadPreset"] = "📋 加载预设",
                ["Camera.Maintenance"] = "设备维护",
                ["Camera.Restart"] = "⚠️ 重启相机",
                // Mechanical
                ["Mechanical.Header"] = "机械系统",
                ["Mechanical.Connected"] = "已连接",
                ["Mechanical.Disconnected"] = "未连接",
                ["Mechanical.Home"] = "回零",
                ["Mechanical.MoveX"] = "X轴移动",
                ["Mechanical.MoveY"] = "Y轴移动",
                ["Mechanical.PositionX"] = "X位置",
                ["Mechanical.PositionY"] = "Y位置",
                ["Mechanical.Speed"] = "速度",
                // Status bar
                ["StatusBar.Camera"] = "相机",
                ["StatusBar.Mechanical"] = "机械",
                ["StatusBar.Ready"] = "就绪",
                // Device manager
                ["DevMgr.Header"] = "设备管理",
                ["DevMgr.Title"] = "设备管理器",
                ["DevMgr.Scan"] = "扫描设备",
                ["DevMgr.Add"] = "添加",
                ["DevMgr.Remove"] = "移除",
                ["DevMgr.Connect"] = "点击连接",
                ["DevMgr.Disconnect"] = "断开连接",
                ["DevMgr.Status"] = "状态",
                ["DevMgr.Online"] = "在线",
                ["DevMgr.Offline"] = "脱机",
                ["DevMgr.Error"] = "错误",
                ["DevMgr.Type"] = "类型",
                ["DevMgr.Name"] = "名称",
                ["DevMgr.Port"] = "端口",
                ["DevMgr.BaudRate"] = "波特率",
                ["DevMgr.Address"] = "地址",
                ["DevMgr.Connecting"] = "连接中",
                ["DevMgr.DeviceInfo"] = "设备信息",
                ["DevMgr.ConnectionParams"] = "连接参数",
                ["DevMgr.ModbusAddress"] = "485地址",
                ["DevMgr.PortName"] = "端口名",
                ["DevMgr.DeviceType"] = "设备类型",
                ["DevMgr.CustomName"] = "自定义名称",
                ["DevMgr.AddedDevices"] = "✅ 已添加的设备",
                ["DevMgr.DiscoveredDevices"] = "📡 发现的设备",
                ["DevMgr.Discovered"] = "已发现",
                ["DevMgr.Added"] = "已添加",
                ["DevMgr.Scanning"] = "扫描中...",
                ["DevMgr.SystemStatus"] = "系统状态",
                ["DevMgr.ScanAll"] = "🔍 扫描所有设备",
                ["DevMgr.ConnectAll"] = "🔌 连接全部",
                ["DevMgr.DisconnectAll"] = "⛔ 断开全部",
                ["DevMgr.Refresh"] = "🔄 刷新",
                ["DevMgr.Vendor"] = "厂商",
                ["DevMgr.Model"] = "型号",
                ["DevMgr.Protocol"] = "协议",
                ["DevMgr.Interface"] = "接口",
                ["DevMgr.Version"] = "版本号",
                ["DevMgr.Devices"] = "设备列表",
                // Camera section headers
                ["Camera.Sensor"] = "传感器",
                ["Camera.Peltier"] = "半导体制冷",
                ["Camera.Heatsink"] = "散热片",
                ["Camera.RefreshTemp"] = "🔄 刷新温度",
                ["Camera.CoolingControl"] = "制冷控制",
                ["Camera.TargetTemp"] = "目标温度",
                ["Camera.PolarizerControl"] = "偏振控制",
                ["Camera.PolarizerAngle"] = "偏振角",
                ["Camera.Calibration"] = "标定数据",
                ["Camera.Snapshot"] = "📸 拍照",
                ["Camera.Start"] = "起始",
                ["Camera.End"] = "结束",
                ["Camera.Apply"] = "应用",
                // Tooltips
                ["Theme.Light"] = "切换到亮色主题",
                ["Theme.Dark"] = "切换到暗色主题",
                ["Theme.Language"] = "切换语言",
                ["Language.ZH"] = "中文",
                ["Language.EN"] = "English",
                // Status bar, common
                ["Common.Close"] = "关闭",
                ["Common.Apply"] = "应用",
                ["Common.Cancel"] = "取消",
                ["Common.Save"] = "保存",
                ["Common.Load"] = "加载",
                ["Common.Ok"] = "确定",
                ["Common.Ready"] = "就绪",
                ["Common.Set"] = "设定",
                ["Common.Date"] = "日期",
                ["Common.Type"] = "类型",
                ["Common.Model"] = "型号",
            });

            // A key found only in zh-CN shows as its raw key text while English is active, because
            // the en-US table is the last lookup before the key is returned.
            Register("en-US", new Dictionary<string,string> {
                ["App.Title"] = "ChipViewer - Photovoltaic Test System",
                ["DeviceManager.Title"] = "Device Manager",
                // Menu
                ["Menu.File"] = "File",
                ["Menu.SaveAs"] = "Save As Data",
                ["Menu.Import"] = "Import Data",
                ["Menu.Exit"] = "Exit",
                ["Menu.View"] = "View",
                ["Menu.Realtime"] = "Real-time",
                ["Menu.Intensity"] = "Intensity",
                ["Menu.Comparison"] = "Comparison",
                ["Menu.Overlay"] = "Overlay",
                ["Menu.Settings"] = "Settings",
                ["Menu.DeviceManagement"] = "Device Manager",
                ["Menu.Analysis"] = "Analysis",
                ["Menu.IV"] = "IV Measurement",
                ["Menu.AI"] = "AI Analysis",
                ["Menu.Help"] = "Help",
                ["Menu.About"] = "About",
                // DC
                ["Dc.Header"] = "⚡ DC Power Supply",
                ["Dc.Connected"] = "Connected",
                ["Dc.Disconnected"] = "Disconnected",
                ["Dc.Error"] = "Connection Error",
                ["Dc.NoDevice"] = "Device Not Connected",
                ["Dc.Channel"] = "Channel",
                ["Dc.Voltage"] = "Voltage",
                ["Dc.Current"] = "Current",
                ["Dc.Actual"] = "Actual",
                ["Dc.Start"] = "Start",
                ["Dc.Stop"] = "Stop",
                ["Dc.Apply"] = "Apply",
                ["Dc.Execute"] = "Execute Command",
                ["Dc.ChartVoltage"] = "Voltage(V)",
                ["Dc.ChartCurrent"] = "Current(A)",
                // SMU
                ["Smu.Header"] = "SMU Control",
                ["Smu.Connected"] = "Connected",
                ["Smu.Disconnected"] = "Disconnected",
                ["Smu.Error"] = "Connection Error",
                ["Smu.NoDevice"] = "Device Not Connected",
                ["Smu.Mode"] = "Mode",
                ["Smu.Voltage"] = "Voltage",
                ["Smu.Current"] = "Current",
                ["Smu.VoltageBias"] = "Voltage Bias",
                ["Smu.VoltageScan"] = "Voltage Scan",
                ["Smu.VoltageList"] = "Voltage List",
                ["Smu.CurrentBias"] = "Current Bias",
                ["Smu.CurrentScan"] = "Current Scan",
                ["Smu.CurrentList"] = "Current List",
                ["Smu.Measure"] = "Measure",
                ["Smu.Start"] = "Start",
                ["Smu.Stop"] = "Stop",
                ["Smu.Apply"] = "Apply",
                // Camera
                ["Camera.Header"] = "Camera Control",
                ["Camera.Connected"] = "Connected",
                ["Camera.Disconnected"] = "Disconnected",
                ["Camera.Connect"] = "Connect",
                ["Camera.Disconnect"] = "Disconnect",
                ["Camera.Live"] = "Live Preview",
                ["Camera.Capture"] = "Capture",
                ["Camera.Exposure"] = "Exposure",
                ["Camera.Emission"] = "Emission",
                ["Camera.Integration"] = "Integration",
                ["Camera.Framerate"] = "Frame Rate",
                ["Camera.Gain"] = "Gain",
                ["Camera.Temperature"] = "Temperature",
                ["Camera.Firmware"] = "Firmware",
                ["Camera.Runtime"] = "Runtime",
                ["Camera.LiveStart"] = "Start Preview",
                ["Camera.LiveStop"] = "Stop Preview",
                ["Camera.CaptureStart"] = "Start Capture",
                ["Camera.CaptureStop"] = "Stop Capture",
                ["Camera.RefreshTemp"] = "🔄 Refresh Temp",
                ["Camera.Set"] = "Set",
                ["Camera.ImageEnhance"] = "Image Enhance",
                ["Camera.Enabled"] = "Enabled",
                ["Camera.Disabled"] = "Disabled",
                ["Camera.HotPixel"] = "Hot Pixel",
                ["Camera.PixelDefect"] = "Pixel Defect",
                ["Camera.RawOutput"] = "RAW Output",
                ["Camera.ConversionGain"] = "Conversion Gain",
                ["Camera.GainLabel"] = "Gain",
                ["Camera.FanControl"] = "Fan Control",
                ["Camera.FanMode"] = "Mode",
                ["Camera.FanSpeed"] = "Speed",
                ["Camera.SyncTrigger"] = "Sync/Trigger",
                ["Camera.SoftwareTrigger"] = "🔄 Soft Trigger",
                ["Camera.LoadPreset"] = "📋 Load Preset",
                ["Camera.Maintenance"] = "Maintenance",
                ["Camera.Restart"] = "⚠️ Restart Camera",
                // Mechanical
                ["Mechanical.Header"] = "Mechanical System",
                ["Mechanical.Connected"] = "Connected",
                ["Mechanical.Disconnected"] = "Disconnected",
                ["Mechanical.Home"] = "Home",
                ["Mechanical.MoveX"] = "Move X",
                ["Mechanical.MoveY"] = "Move Y",
                ["Mechanical.PositionX"] = "X Position",
                ["Mechanical.PositionY"] = "Y Position",
                ["Mechanical.Speed"] = "Speed",
                // Status bar
                ["StatusBar.Camera"] = "Camera",
                ["StatusBar.Mechanical"] = "Mechanical",
                ["StatusBar.Ready"] = "Ready",
                // Device manager
                ["DevMgr.Header"] = "Device Manager",
                ["DevMgr.Title"] = "Device Manager",
                ["DevMgr.Scan"] = "Scan Devices",
                ["DevMgr.Add"] = "Add",
                ["DevMgr.Remove"] = "Remove",
                ["DevMgr.Connect"] = "Click to Connect",
                ["DevMgr.Disconnect"] = "Disconnect",
                ["DevMgr.Status"] = "Status",
                ["DevMgr.Online"] = "Online",
                ["DevMgr.Offline"] = "Offline",
                ["DevMgr.Error"] = "Error",
                ["DevMgr.Type"] = "Type",
                ["DevMgr.Name"] = "Name",
                ["DevMgr.Port"] = "Port",
                ["DevMgr.BaudRate"] = "Baud Rate",
                ["DevMgr.Address"] = "Address",
                ["DevMgr.Connecting"] = "Connecting",
                ["DevMgr.DeviceInfo"] = "Device Info",
                ["DevMgr.ConnectionParams"] = "Connection Params",
                ["DevMgr.ModbusAddress"] = "RS485 Address",
                ["DevMgr.PortName"] = "Port Name",
                ["DevMgr.DeviceType"] = "Device Type",
                ["DevMgr.CustomName"] = "Custom Name",
                ["DevMgr.AddedDevices"] = "✅ Added Devices",
                ["DevMgr.DiscoveredDevices"] = "📡 Discovered Devices",
                ["DevMgr.Discovered"] = "Discovered",
                ["DevMgr.Added"] = "Added",
                ["DevMgr.Scanning"] = "Scanning...",
                ["DevMgr.SystemStatus"] = "System Status",
                ["DevMgr.ScanAll"] = "🔍 Scan All Devices",
                ["DevMgr.ConnectAll"] = "🔌 Connect All",
                ["DevMgr.DisconnectAll"] = "⛔ Disconnect All",
                ["DevMgr.Refresh"] = "🔄 Refresh",
                ["DevMgr.Vendor"] = "Vendor",
                ["DevMgr.Model"] = "Model",
                ["DevMgr.Protocol"] = "Protocol",
                ["DevMgr.Interface"] = "Interface",
                ["DevMgr.Version"] = "Version",
                ["DevMgr.Devices"] = "Device List",
                // Camera section headers
                ["Camera.Sensor"] = "Sensor",
                ["Camera.Peltier"] = "Peltier Cooling",
                ["Camera.Heatsink"] = "Heatsink",
                ["Camera.RefreshTemp"] = "🔄 Refresh Temp",
                ["Camera.CoolingControl"] = "Cooling Control",
                ["Camera.TargetTemp"] = "Target Temp",
                ["Camera.PolarizerControl"] = "Polarizer Control",
                ["Camera.PolarizerAngle"] = "Polarizer Angle",
                ["Camera.Calibration"] = "Calibration Data",
                ["Camera.Snapshot"] = "📸 Snapshot",
                ["Camera.Start"] = "Start",
                ["Camera.End"] = "End",
                ["Camera.Apply"] = "Apply",
                // Tooltips
                ["Theme.Light"] = "Switch to Light Theme",
                ["Theme.Dark"] = "Switch to Dark Theme",
                ["Theme.Language"] = "Switch Language",
                ["Language.ZH"] = "中文",
                ["Language.EN"] = "English",
                // Status bar, common
                ["Common.Close"] = "Close",
                ["Common.Apply"] = "Apply",
                ["Common.Cancel"] = "Cancel",
                ["Common.Save"] = "Save",
                ["Common.Load"] = "Load",
                ["Common.Ok"] = "OK",
                ["Common.Ready"] = "Ready",
                ["Common.Set"] = "Set",
                ["Common.Date"] = "Date",
                ["Common.Type"] = "Type",
                ["Common.Model"] = "Model",
            });
        }

        /// <summary>
        /// Replaces any existing table for the culture as a whole rather than merging keys. Get
        /// only ever looks up zh-CN and en-US.
        /// </summary>
        private void Register(string culture, Dictionary<string, string> dict)
        {
            _resources[culture] = dict;
        }

        /// <summary>Save language setting to %APPDATA%</summary>
        private void SaveSetting()
        {
            // Every failure is swallowed, from an unwritable folder to file text that does not
            // parse. A failed save still leaves the in-memory culture changed.
            try
            {
                // ThemeService uses the same path: settings.json inside a ChipViewer folder in the
                // user's roaming application-data folder.
                var path = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "ChipViewer", "settings.json");
                // Creates the folder on first save and does nothing when the folder already
                // exists.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
                // Only the language key is replaced; the theme key already in the file is kept.
                var settings = (System.IO.File.Exists(path) ? JsonNode.Parse(System.IO.File.ReadAllText(path)) as JsonObject : null) ?? new JsonObject();
                // If the file held JSON that is not an object, such as an array, the cast above
                // yields null. A fresh object then replaces the file's content and drops the theme
                // key.
                settings["language"] = _currentCulture;
                // Writes the whole object back in compact form, overwriting the file.
                System.IO.File.WriteAllText(path, settings.ToJsonString());
            }
            catch { }
        }

        /// <summary>Load language setting from %APPDATA%</summary>
        private void LoadSetting()
        {
            // Any read or parse error leaves the culture chosen by DetectSystemLanguage in place.
            try
            {
                // Must match the path SaveSetting writes to.
                var path = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "ChipViewer", "settings.json");
                // With no file, the detected language stays and nothing is written.
                if (System.IO.File.Exists(path))
                {
                    var json = System.IO.File.ReadAllText(path);
                    // A quick text check first: the key only has to appear somewhere in the file.
                    if (json.Contains("\"language\""))
                    {
                        // The value is read by its key, wherever it stands in the file. Text
                        // that is not JSON throws, and the catch below handles it.
                        var lang = JsonNode.Parse(json)?["language"]?.GetValue<string>() ?? _currentCulture;
                        // Only the two supported tags are applied; a missing, null or other value
                        // leaves the detected culture. A non-string value makes GetValue throw,
                        // and the catch absorbs it. For example, detected en-US with "zh-CN" saved
                        // makes the setter run and switch to Chinese.
                        if (lang == "zh-CN" || lang == "en-US") CurrentCulture = lang;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Raised only from the CurrentCulture setter. WPF bindings created by LExtension listen to
        /// it through the INotifyPropertyChanged interface.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the calling member's name when none is passed. The setter
        /// passes it explicitly with nameof.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
