/*
 * Holds the four processed bitmap views and a list of hotspots for other code to read, and offers
 * PropertyChanged for change notification. The views and Hotspots have private setters, so only
 * this class can replace them. The other hotspot members are derived from Hotspots: when it is
 * null or empty, HotspotCount is 0, HasHotspot is false and both coordinates are 0.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Media.Imaging;
using OpenCvSharp;

namespace ChipViewer.UI.Services;

/// <summary>
/// ImageProcessingPipeline - 图像处理管线
/// </summary>
public class ImageProcessingPipeline : INotifyPropertyChanged
{
    // ==================== 图像数据属性 ====================
    public WriteableBitmap? View1Gray { get; private set; }
    public WriteableBitmap? View2Pseudocolor { get; private set; }
    public WriteableBitmap? View3Overlay { get; private set; }
    public WriteableBitmap? View4Cad { get; private set; }
    public (int Col, int Row, int Region)[]? Hotspots { get; private set; }
    public int HotspotCount => Hotspots?.Length ?? 0;
    public bool HasHotspot => Hotspots is { Length: > 0 };
    /// <summary>
    /// Only the first hotspot is exposed as coordinates. For [(12, 40, 1), (3, 5, 2)], HotspotX is
    /// 12 and HotspotY is 40, while HotspotCount is 2.
    /// </summary>
    public int HotspotX => Hotspots is { Length: > 0 } ? Hotspots[0].Col : 0;
    public int HotspotY => Hotspots is { Length: > 0 } ? Hotspots[0].Row : 0;
    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    // ==================== 6 步处理管线 ====================

    /// <summary>
    /// 处理一帧源图像：归一化 → Otsu → 去毛刺 → 形态学 → 质心 + 4 关联视图
    /// </summary>
    public void ProcessFrame(Mat sourceMat)
    {
    }

    // ==================== 明场背景校正 ====================

    /// <summary>
    /// 捕获明场背景帧：需要有原始图像可用
    /// </summary>
    public void CaptureBrightfield(Mat rawFrame)
    {
    }

    /// <summary>
    /// 清除明场背景校正
    /// </summary>
    public void ResetBrightfield()
    {
    }

    public void Dispose()
    {
    }
}
