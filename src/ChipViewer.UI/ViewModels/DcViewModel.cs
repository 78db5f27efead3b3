/*
 * View model that drives a DC supply through IDcService and feeds two live charts. Connect,
 * Disconnect, ExecuteCommand and SetChannel catch exceptions and log them to the console;
 * TogglePower, Start and Stop let them propagate to the caller. Every command except Connect does
 * nothing unless IsConnected is set, and Start also needs PowerOn. UpdateChart, called from
 * outside, samples channel 0 into two rolling collections of at most 60 points.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ChipViewer.Core.Models;
using ChipViewer.Core.Services;

namespace ChipViewer.UI.ViewModels;

public partial class DcViewModel : ObservableObject
{
    private readonly IDcService _dcService;
    /// <summary>
    /// Exposed so bindings can read the service's channel states directly; SetChannel raises a
    /// change on this property to make views re-read it.
    /// </summary>
    public IDcService DcService => _dcService;

    [ObservableProperty] private bool _isConnected = false;
    [ObservableProperty] private bool _connectionError = false;
    [ObservableProperty] private bool _powerOn = false;
    [ObservableProperty] private string _deviceName = "未连接";

    /// <summary>
    /// Each chart keeps only the 60 newest samples.
    /// </summary>
    private const int MaxPoints = 60;

    public ObservableCollection<ChartDataPoint> VoltagePoints { get; } = new();
    public ObservableCollection<ChartDataPoint> CurrentPoints { get; } = new();

    public DcViewModel(IDcService dcService)
    {
        _dcService = dcService;
    }

    public void UpdateChart()
    {
        // Only channel 0 is charted, and the channel list can be empty, for example before
        // connecting, so the method skips sampling rather than indexing into it.
        if (_dcService.Channels.Count == 0) return;

        var ch = _dcService.Channels[0];
        AddChartPoint(VoltagePoints, ch.ActualVoltage);
        AddChartPoint(CurrentPoints, ch.ActualCurrent);
    }

    private void AddChartPoint(ObservableCollection<ChartDataPoint> collection, double value)
    {
        var point = new ChartDataPoint { Time = DateTime.Now, Value = value };
        collection.Add(point);
        // Trims from the front, so the 61st add removes the oldest point and leaves 60 in time
        // order.
        while (collection.Count > MaxPoints)
            collection.RemoveAt(0);
    }

    /// <summary>连接电源</summary>
    [RelayCommand]
    public async Task Connect()
    {
        try
        {
            await _dcService.ConnectAsync();
            // The flags change only after ConnectAsync returns without throwing.
            IsConnected = true;
            ConnectionError = false;

            // 连接成功后读取设定值
            try
            {
                // Reads the device's present values; ModbusDcService's connect has already read the
                // editable setpoints back. This needs at least one channel after connecting.
                await _dcService.ExecuteCommandAsync();
                // An empty channel list throws here, but the inner catch handles it, so the
                // connection still counts as successful.
                var ch = _dcService.Channels[0];
                Console.WriteLine($"[DcViewModel] 连接成功，读取设定值: V={ch.Voltage:F2}V, I={ch.Current:F4}A");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DcViewModel] 读取设定值失败: {ex.Message}");
            }
        }
        catch (Exception ex)
        {
            IsConnected = false;
            ConnectionError = true;
            Console.WriteLine($"[DcViewModel] 连接失败: {ex.Message}");
        }
    }

    /// <summary>断开电源</summary>
    [RelayCommand]
    public async Task Disconnect()
    {
        try
        {
            await _dcService.DisconnectAsync();
            // State is reset only when DisconnectAsync succeeds; if it throws, the flags keep
            // their previous values.
            IsConnected = false;
            DeviceName = "未连接";
            ConnectionError = false;
            PowerOn = false;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DcViewModel] 断开失败: {ex.Message}");
        }
    }

    /// <summary>总电源开关</summary>
    [RelayCommand]
    public async Task TogglePower(bool on)
    {
        if (!IsConnected) return;
        await _dcService.TogglePowerAsync(on);
        // PowerOn is updated only after the service call completes, so a failed toggle leaves it
        // unchanged.
        PowerOn = on;
    }

    /// <summary>单通道输出开关</summary>
    [RelayCommand]
    public async Task Start(string channelName)
    {
        // Output can start only with master power on, while Stop needs just a connection so
        // outputs can always be switched off.
        if (!IsConnected || !PowerOn) return;
        await _dcService.StartChannelAsync(channelName);
    }

    /// <summary>单通道输出开关</summary>
    [RelayCommand]
    public async Task Stop(string channelName)
    {
        if (!IsConnected) return;
        await _dcService.StopChannelAsync(channelName);
    }

    /// <summary>手动查询/执行命令</summary>
    [RelayCommand]
    public async Task ExecuteCommand()
    {
        if (!IsConnected) return;
        try
        {
            await _dcService.ExecuteCommandAsync();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DcViewModel] 查询失败: {ex.Message}");
        }
    }

    /// <summary>应用通道设定值到电源</summary>
    [RelayCommand]
    public async Task SetChannel(DcChannelState channel)
    {
        if (!IsConnected)
        {
            Console.WriteLine("[DcViewModel] 电源未连接，无法设置参数");
            return;
        }

        Console.WriteLine($"[DcViewModel] 设置 {channel.Name}: V={channel.Voltage}V, A={channel.Current}A");
        try
        {
            await _dcService.SetChannelAsync(channel.Name, channel.Voltage, channel.Current);
            Console.WriteLine($"[DcViewModel] 参数已下发到电源");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DcViewModel] 设置失败: {ex.Message}");
        }
        // Raised even when the set fails, so bound views refresh the channel values from the
        // service.
        OnPropertyChanged(nameof(DcService));
    }
}
