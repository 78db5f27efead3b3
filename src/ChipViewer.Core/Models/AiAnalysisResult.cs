/*
 * Holds one defect-analysis outcome (defect flag, type, confidence, X/Y position, time) as fields
 * whose source-generated properties raise change notifications.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ChipViewer.Core.Models;

public partial class AiAnalysisResult : ObservableObject
{
    /// <summary>
    /// The generator exposes this as HasDefect, and the other fields the same way; setting a value
    /// equal to the current one raises no notification.
    /// </summary>
    [ObservableProperty]
    private bool _hasDefect = false;

    [ObservableProperty]
    private string _defectType = string.Empty;

    [ObservableProperty]
    private double _confidence = 0;

    [ObservableProperty]
    private double _defectX = 0;

    [ObservableProperty]
    private double _defectY = 0;

    [ObservableProperty]
    private DateTime _timestamp = DateTime.MinValue;
}
