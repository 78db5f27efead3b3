/*
 * View model for the motion module. It exposes the IMechanicalService and an observable
 * IsConnected flag, and the toolkit's RelayCommand generator turns each public method into a
 * command, for example Connect into ConnectCommand.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ChipViewer.Core.Enums;
using ChipViewer.Core.Services;

namespace ChipViewer.UI.ViewModels;

/// <summary>
/// MechanicalViewModel - 运动模块视图模型
/// </summary>
public partial class MechanicalViewModel : ObservableObject
{
    // ==================== 设备服务 ====================

    public IMechanicalService MechanicalService { get; }

    // ==================== 连接状态 ====================

    [ObservableProperty]
    private bool _isConnected;

    // ==================== 设备命令 ====================

    [RelayCommand]
    public async Task Connect()
    {
        await Task.CompletedTask;
    }

    [RelayCommand]
    public async Task Disconnect()
    {
        await Task.CompletedTask;
    }

    [RelayCommand]
    public async Task Initialize()
    {
        await Task.CompletedTask;
    }

    [RelayCommand]
    public async Task Home()
    {
        await Task.CompletedTask;
    }

    /// <summary>
    /// The generated MoveToCommand takes the target position as a (double, double) tuple command
    /// parameter.
    /// </summary>
    [RelayCommand]
    public async Task MoveTo((double, double) position)
    {

    }

    [RelayCommand]
    public async Task EmergencyStop()
    {
        await Task.CompletedTask;
    }
}
