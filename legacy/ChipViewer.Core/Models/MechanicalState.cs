/*
 * Observable state of the mechanical stage: connection and initialization flags, a status text
 * that starts as "未初始化", and the X and Y position.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ChipViewer.Core.Models;

/// <summary>
/// 机械平台状态
/// </summary>
public partial class MechanicalState : ObservableObject
{
    [ObservableProperty]
    private bool _isConnected;
    
    [ObservableProperty]
    private bool _isInitialized;
    
    [ObservableProperty]
    private string _status = "未初始化";
    
    [ObservableProperty]
    private double _positionX;
    
    [ObservableProperty]
    private double _positionY;
}
