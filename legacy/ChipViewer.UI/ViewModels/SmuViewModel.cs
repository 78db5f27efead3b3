/*
 * View model for the SMU, where each command forwards to ISmuService. Connect and Disconnect clear
 * ConnectionError, call the service and copy its IsConnected back. Refresh asks the service to
 * check the link and copies the result, changing IsConnected only when it differs.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ChipViewer.Core.Enums;
using ChipViewer.Core.Services;
using ChipViewer.Core.Models;

namespace ChipViewer.UI.ViewModels;

/// <summary>
/// SmuViewModel - SMU 电源表视图模型
/// </summary>
public partial class SmuViewModel : ObservableObject
{
    // ==================== 设备服务 ====================

    public ISmuService SmuService { get; }

    // ==================== 连接状态 ====================

    [ObservableProperty]
    private bool _isConnected;

    [ObservableProperty]
    private bool _connectionError;

    // ==================== 设备命令 ====================

    [RelayCommand]
    public async Task Connect()
    {
        ConnectionError = false;
        try
        {
            await SmuService.Connect();
            IsConnected = SmuService.IsConnected;
        }
        catch (Exception ex)
        {
            // Any exception is logged and raises this flag; IsConnected keeps its last value.
            ConnectionError = true;
            Console.WriteLine($"[SmuViewModel] Connect failed: {ex.Message}");
        }
    }

    [RelayCommand]
    public async Task Disconnect()
    {
        ConnectionError = false;
        try
        {
            await SmuService.Disconnect();
            IsConnected = SmuService.IsConnected;
        }
        catch (Exception ex)
        {
            // A failed disconnect sets the flag without logging, and IsConnected keeps its
            // previous value.
            ConnectionError = true;
        }
    }

    [RelayCommand]
    public async Task SetMode(string mode)
    {
        SmuMeasurementMode value;
        // Matching is exact and case-sensitive. Only "high" and "low" are accepted; anything else,
        // such as "High" or null, returns without calling the service.
        if (mode == "high")
        {
            value = SmuMeasurementMode.High;
        }
        else if (mode == "low")
        {
            value = SmuMeasurementMode.Low;
        }
        else
        {
            return;
        }
        await SmuService.SetMode(value);
    }

    [RelayCommand]
    public async Task Start()
    {
        // Start, Stop and Refresh have no try/catch, so service exceptions reach the command and
        // ConnectionError is not changed.
        await SmuService.Start();
    }

    [RelayCommand]
    public async Task Stop()
    {
        await SmuService.Stop();
    }

    [RelayCommand]
    public async Task Refresh()
    {
        await SmuService.CheckConnection();

        bool newIsConnected = SmuService.IsConnected;

        if (newIsConnected != IsConnected)
        {
            IsConnected = newIsConnected;
        }
    }
}
