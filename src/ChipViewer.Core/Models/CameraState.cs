/*
 * Holds camera and detector settings and readings as bindable values. The toolkit's source
 * generator turns each annotated private field into a public property that raises change
 * notifications, so any observer of an instance sees each update.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ChipViewer.Core.Models;

/// <summary>
/// Observable state holder for camera/detector.
/// </summary>
public partial class CameraState : ObservableObject
{
    [ObservableProperty]
    private bool _isConnected;

    [ObservableProperty]
    private bool _isLive;

    [ObservableProperty]
    private int _patternInteg = 1;

    [ObservableProperty]
    private double _exposureValue = 10.0;

    [ObservableProperty]
    private double _emission = 1.0;

    [ObservableProperty]
    private bool _emissionRunning;

    [ObservableProperty]
    private int _frameRate = 30;

    [ObservableProperty]
    private string _model = string.Empty;

    /// <summary>
    /// Width and Height start at 0 until something assigns them.
    /// </summary>
    [ObservableProperty]
    private int _width;

    [ObservableProperty]
    private int _height;

    [ObservableProperty]
    private double _sensorTemperature;
}
