/*
 * Holds the mechanical transfer system's state as bindable properties, which the toolkit generates
 * from the annotated fields.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ChipViewer.Core.Models;

/// <summary>
/// Observable state holder for mechanical transfer system.
/// </summary>
public partial class MechanicalState : ObservableObject
{
    [ObservableProperty]
    private bool _isConnected;

    [ObservableProperty]
    private bool _isInitialized;

    /// <summary>
    /// Status starts as "Idle", and nothing here ties it to IsConnected or IsInitialized.
    /// </summary>
    [ObservableProperty]
    private string _status = "Idle";

    [ObservableProperty]
    private double _positionX;

    [ObservableProperty]
    private double _positionY;
}
