/*
 * Holds one timestamped chart value and its 24-hour hour:minute label.
 */
using System;

namespace ChipViewer.Core.Models;

/// <summary>
/// 图表数据点（VOLT/CURR单点数据）
/// </summary>
public class ChartDataPoint
{
    public DateTime Time { get; set; }
    public double Value { get; set; }

    /// <summary>
    /// Drops date and seconds, so 14:05:59 shows as 14:05.
    /// </summary>
    public string TimeString => Time.ToString("HH:mm");
}
