/*
 * Holds the state of one DC power channel as bindable values. Each annotated field becomes a
 * generated public property that raises change notifications when its value changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ChipViewer.Core.Models;

/// <summary>
/// Observable state holder for a single DC power channel.
/// </summary>
public partial class DcChannelState : ObservableObject
{
    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private double _voltage;

    [ObservableProperty]
    private double _current;

    [ObservableProperty]
    private bool _isRunning;

    [ObservableProperty]
    private bool _isConnected;

    /// <summary>
    /// ActualVoltage and ActualCurrent are separate from Voltage and Current, and nothing here
    /// keeps the two pairs in step.
    /// </summary>
    [ObservableProperty]
    private double _actualVoltage;

    [ObservableProperty]
    private double _actualCurrent;

    /// <summary>
    /// Status starts as "STANDBY" with no link to IsRunning.
    /// </summary>
    [ObservableProperty]
    private string _status = "STANDBY";
}
