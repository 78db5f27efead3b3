/*
 * Exposes an SMU service to the view through generated relay commands and two observable flags.
 * Connect and Disconnect set IsConnected and ConnectionError from whether the service call threw.
 * Start and Refresh are skipped unless IsConnected is true.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ChipViewer.Core.Services;

namespace ChipViewer.UI.ViewModels;


public partial class SmuViewModel : ObservableObject
{
    private readonly ISmuService _smuService;

    public ISmuService SmuService => _smuService;

    [ObservableProperty]
    private bool _isConnected = false;

    [ObservableProperty]
    private bool _connectionError = false;


    public SmuViewModel(ISmuService smuService)
    {
        _smuService = smuService;
    }


    /// <summary>
    /// Exceptions are caught here and surface only as ConnectionError and a console message, so the
    /// command does not fault.
    /// </summary>
    [RelayCommand]
    public async Task Connect()
    {
        try
        {
            await _smuService.ConnectAsync();
            IsConnected = true;
            ConnectionError = false;
            Console.WriteLine("[SmuViewModel] 连接成功");
        }
        catch (Exception ex)
        {
            IsConnected = false;
            ConnectionError = true;
            Console.WriteLine($"[SmuViewModel] 连接失败: {ex.Message}");
        }
    }

    [RelayCommand]
    public async Task Disconnect()
    {
        try
        {
            await _smuService.DisconnectAsync();
            IsConnected = false;
            ConnectionError = false;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[SmuViewModel] 断开失败: {ex.Message}");
        }
    }

    [RelayCommand]
    public async Task SetMode(string? mode)
    {
        // A null command parameter re-sends the service's current Mode.
        await _smuService.SetModeAsync(mode ?? _smuService.Mode);
    }

    [RelayCommand]
    public async Task Start()
    {
        if (!IsConnected) return;
        await _smuService.StartAsync(CancellationToken.None);
    }

    [RelayCommand]
    public async Task Stop()
    {
        // Unlike Start and Refresh, this runs without checking IsConnected.
        await _smuService.StopAsync();
    }

    [RelayCommand]
    public async Task Refresh()
    {
        if (!IsConnected) return;
        await _smuService.RefreshAsync(CancellationToken.None);
    }
}
