/*
 * Exposes a DC supply service to the UI as bindable state and commands, and turns its voltage and
 * current readings into chart points. Each command awaits a call on the service and then updates
 * the matching flag, so the UI changes only after the call completes without throwing. UpdateChart
 * rebuilds both point collections from the service's latest readings.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ChipViewer.Core.Models;
using ChipViewer.Core.Services;

namespace ChipViewer.UI.ViewModels;

public partial class DcViewModel : ObservableObject
{
    public ObservableCollection<ChartDataPoint> VoltagePoints { get; } = [];
    public ObservableCollection<ChartDataPoint> CurrentPoints { get; } = [];

    public IDcService DcService { get; }

    [ObservableProperty]
    private bool _isConnected;

    [ObservableProperty]
    private bool _connectionError;

    [ObservableProperty]
    private bool _powerOn;

    [ObservableProperty]
    private string _deviceName = "";

    [RelayCommand]
    public async Task Connect()
    {
        // ConnectionError is set from the awaited result, so a failed connect shows as an error
        // rather than just as disconnected.
        IsConnected = await DcService.ConnectAsync();
        ConnectionError = !IsConnected;
    }

    [RelayCommand]
    public async Task Disconnect()
    {
        await DcService.DisconnectAsync();
        IsConnected = false;
    }

    [RelayCommand]
    public async Task TogglePower(bool on)
    {
        await DcService.PowerAsync(on);
        // PowerOn changes only after PowerAsync completes; if it throws, the flag keeps its
        // previous value.
        PowerOn = on;
    }

    [RelayCommand]
    public async Task Start(string channelName)
    {
        // The name match is exact and case-sensitive and takes the first match; an unknown name
        // does nothing.
        var channel = DcService.Channels.FirstOrDefault(c => c.Name == channelName);
        if (channel != null)
            await DcService.StartAsync(channel);
    }

    [RelayCommand]
    public async Task Stop(string channelName)
    {
        var channel = DcService.Channels.FirstOrDefault(c => c.Name == channelName);
        if (channel != null)
            await DcService.StopAsync(channel);
    }

    [RelayCommand]
    public async Task ExecuteCommand()
    {
        await DcService.ExecCommandAsync("START\r\n");
    }

    [RelayCommand]
    public async Task SetChannel(DcChannelState channel)
    {
        // The five settings are sent one after another, each awaited before the next, all with the
        // value 1.
        await DcService.SetCurrentAsync(channel, 1);
        await DcService.SetInRangeAsync(channel, 1);
        await DcService.SetOverAsync(channel, 1);
        await DcService.SetUnderAsync(channel, 1);
        await DcService.SetProtAsync(channel, 1);
    }

    public void UpdateChart()
    {
        // Clearing first keeps repeated calls from stacking old points onto new ones.
        VoltagePoints.Clear();
        CurrentPoints.Clear();

        var voltages = DcService.GetVoltages();
        var currents = DcService.GetCurrents();
        var now = DateTime.Now;

        // Index i is stamped i seconds before now, so three readings become now, now minus 1 s and
        // now minus 2 s; voltages and currents are sized independently.
        for (int i = 0; i < voltages.Count; i++)
            VoltagePoints.Add(new ChartDataPoint { Time = now.AddSeconds(-i), Value = voltages[i] });

        for (int i = 0; i < currents.Count; i++)
            CurrentPoints.Add(new ChartDataPoint { Time = now.AddSeconds(-i), Value = currents[i] });
    }
}
