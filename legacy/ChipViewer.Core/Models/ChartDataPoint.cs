using System;

namespace ChipViewer.Core.Models
{
    /// <summary>
    /// 图表数据点（带时间戳）
    /// </summary>
    public class ChartDataPoint
    {
        /// <summary>
        /// 采集时间
        /// </summary>
        public DateTime Time { get; set; }
        
        /// <summary>
        /// 数值
        /// </summary>
        public double Value { get; set; }
        
        /// <summary>
        /// 时间字符串（用于显示）
        /// </summary>
        public string TimeString => Time.ToString("HH:mm:ss");
    }
}
