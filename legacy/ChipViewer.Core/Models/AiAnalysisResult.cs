/*
 * Holds one AI defect-analysis result as observable properties: each underscored field marked
 * [ObservableProperty] becomes a generated public property that raises change notifications for
 * bindings.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ChipViewer.Core.Models;

/// <summary>
/// AI分析结果
/// </summary>
public partial class AiAnalysisResult : ObservableObject
{
    [ObservableProperty]
    private bool _hasDefect;
    
    [ObservableProperty]
    private string _defectType = string.Empty;
    
    [ObservableProperty]
    private double _confidence;
    
    [ObservableProperty]
    private double _defectX;
    
    [ObservableProperty]
    private double _defectY;
    
    [ObservableProperty]
    private DateTime _timestamp;
}
