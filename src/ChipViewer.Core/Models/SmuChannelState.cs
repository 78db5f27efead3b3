using CommunityToolkit.Mvvm.ComponentModel;

namespace ChipViewer.Core.Models;

/// <summary>
/// Observable state holder for a single SMU source channel.
/// </summary>
public partial class SmuChannelState : ObservableObject
{
    /// <summary>
    /// Each annotated field becomes a generated property, and setting it to an equal value raises
    /// no change event.
    /// </summary>
    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private double _voltage;

    [ObservableProperty]
    private double _current;

    /// <summary>
    /// Starts as "Voltage Bias" until another mode is assigned.
    /// </summary>
    [ObservableProperty]
    private string _mode = "Voltage Bias";

    [ObservableProperty]
    private bool _isRunning;

    [ObservableProperty]
    private bool _isConnected;
}
