/*
 * Turns each incoming OpenCV frame into four WPF bitmaps and a list of bright regions. The bitmaps
 * are an 8-bit gray image, a Jet false-color map, that map blended over a stored brightfield
 * frame, and a dark grid view that marks the regions. ProcessFrame runs gray conversion, coloring,
 * threshold-based region detection, blending and grid drawing in that order. It then publishes the
 * results through property setters that raise PropertyChanged. CaptureBrightfield and
 * ResetBrightfield manage the single cached background that later frames read; without one, the
 * blend view is a copy of the false-color image. Any exception inside ProcessFrame is logged to
 * the console and swallowed.
 */
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media.Imaging;

namespace ChipViewer.UI.Services;

/// <summary>
/// 图像处理管线：接收原始帧 → 产出 4 张可视化图像。
/// 编排: NormalizeToGray → ApplyColorMap → ThresholdHotspot → OverlayBrightfield → GenerateCadView
/// 输出: 通过 PropertyChanged 通知 View 层更新
/// </summary>
public class ImageProcessingPipeline : INotifyPropertyChanged
{
    // === 亮场背景缓存 ===
    private Mat? _brightfieldBackground;
    /// <summary>
    /// True only while _brightfieldBackground holds a clone stored by CaptureBrightfield.
    /// ProcessFrame checks this flag together with a null check, so after Dispose the overlay falls
    /// back to the plain false-color image even though the flag stays set.
    /// </summary>
    private bool _isBackgroundCaptured;

    // === 4 个输出属性（INotifyPropertyChanged 通知 View 更新）===
    private WriteableBitmap? _view1Gray;
    private WriteableBitmap? _view2Pseudocolor;
    private WriteableBitmap? _view3Overlay;
    private WriteableBitmap? _view4Cad;
    /// <summary>
    /// Starts as an empty array so the derived count and coordinate properties never read null.
    /// After a frame it holds the regions sorted by area, largest first.
    /// </summary>
    private (int x, int y, int area)[] _hotspots = Array.Empty<(int, int, int)>();

    public WriteableBitmap? View1Gray
    {
        get => _view1Gray;
        private set { _view1Gray = value; OnPropertyChanged(nameof(View1Gray)); }
    }

    public WriteableBitmap? View2Pseudocolor
    {
        get => _view2Pseudocolor;
        private set { _view2Pseudocolor = value; OnPropertyChanged(nameof(View2Pseudocolor)); }
    }

    public WriteableBitmap? View3Overlay
    {
        get => _view3Overlay;
        private set { _view3Overlay = value; OnPropertyChanged(nameof(View3Overlay)); }
    }

    public WriteableBitmap? View4Cad
    {
        get => _view4Cad;
        private set { _view4Cad = value; OnPropertyChanged(nameof(View4Cad)); }
    }

    /// <summary>检测到的热点数组 [(x, y, area), ...]</summary>
    public (int x, int y, int area)[] Hotspots
    {
        get => _hotspots;
        private set { _hotspots = value; OnPropertyChanged(nameof(Hotspots)); }
    }

    /// <summary>热点数量（UILogic 阈值判定用）</summary>
    public int HotspotCount => _hotspots.Length;

    /// <summary>是否有热点</summary>
    public bool HasHotspot => _hotspots.Length > 0;

    // 保持向后兼容的单热点属性
    public int HotspotX => _hotspots.Length > 0 ? _hotspots[0].x : 0;
    /// <summary>
    /// Both coordinates come from index 0, the largest region, and read 0 when there is none. A
    /// real region centered at x or y 0 looks the same as no region. No PropertyChanged is raised
    /// for this or the other computed properties, only for Hotspots.
    /// </summary>
    public int HotspotY => _hotspots.Length > 0 ? _hotspots[0].y : 0;

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// 处理一帧图像，产出 4 张可视化结果。
    /// </summary>
    public void ProcessFrame(Mat sourceMat)
    {
        if (sourceMat == null || sourceMat.Empty()) return;

        try
        {
            // Step 1: 统一为 8-bit 灰度（View 1 基础图像）
            Console.WriteLine($"[ImagePipeline] ProcessFrame: {sourceMat.Width}x{sourceMat.Height}, Channels={sourceMat.Channels()}, Depth={sourceMat.Type()}");
            Console.WriteLine("[ImagePipeline] Step 1: NormalizeToGray");
            // The gray Mat is the shared input for the false-color map, the threshold and View1.
            // The using declarations release the temporary Mats even when a later step throws.
            using var gray = NormalizeToGray(sourceMat);
            Console.WriteLine($"[ImagePipeline] Step 1 OK: gray={gray.Width}x{gray.Height}, Channels={gray.Channels()}");

            // Step 2: PseudoColor 伪彩映射（View 2）
            Console.WriteLine("[ImagePipeline] Step 2: ApplyColorMap");
            using var pseudocolor = new Mat();
            // The Jet map turns the single-channel 8-bit image into 3-channel BGR, the same layout
            // the blend step needs.
            Cv2.ApplyColorMap(gray, pseudocolor, ColormapTypes.Jet);
            Console.WriteLine($"[ImagePipeline] Step 2 OK: pseudocolor={pseudocolor.Width}x{pseudocolor.Height}, Channels={pseudocolor.Channels()}");

            // Step 3: 热点检测 → 轮廓 + 中心 (X, Y)
            Console.WriteLine("[ImagePipeline] Step 3: FindContours + Hotspots");
            using var binary = new Mat();
            // Pixels strictly above 220 become 255 and all others 0, so only near-saturated areas
            // survive.
            Cv2.Threshold(gray, binary, 220, 255, ThresholdTypes.Binary);

            // 形态学去噪
            var morph = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(3, 3));
            // An opening with a 3x3 rectangle erases white specks and lines thinner than the
            // kernel before contours are traced, so single-pixel noise cannot form regions.
            Cv2.MorphologyEx(binary, binary, MorphTypes.Open, morph);
            morph.Dispose();

            // External retrieval keeps only outer boundaries, so holes inside a bright blob do not
            // count as separate regions.
            Cv2.FindContours(binary, out var contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);

            // 遍历全部轮廓，筛选面积 ≥ 500px² 的热点
            var hotspotList = new List<(int x, int y, int area)>();
            // Contours under 500 square pixels are dropped. The center comes from the minimum-area
            // rectangle and is truncated, for example 130.9 becomes 130. The area is truncated the
            // same way.
            foreach (var contour in contours)
            {
                double area = Cv2.ContourArea(contour);
                if (area >= 500)
                {
                    var rect = Cv2.MinAreaRect(contour);
                    int cx = (int)rect.Center.X;
                    int cy = (int)rect.Center.Y;
                    hotspotList.Add((cx, cy, (int)area));
                }
            }

            // 按面积降序排序
            hotspotList.Sort((a, b) => b.area.CompareTo(a.area));
            // The sorted list is published before the overlay and grid steps. If a later step
            // throws, Hotspots already reflects this frame while the four views still show the
            // previous one.
            Hotspots = hotspotList.ToArray();

            Console.WriteLine($"[ImagePipeline] Step 3 OK: 发现 {Hotspots.Length} 个热点");
            for (int i = 0; i < Hotspots.Length; i++)
            {
                Console.WriteLine($"[ImagePipeline]   热点#{i + 1}: ({Hotspots[i].x}, {Hotspots[i].y}) 面积={Hotspots[i].area}");
            }

            // Step 4: Overlay 信号融合（View 3）
            Console.WriteLine("[ImagePipeline] Step 4: Overlay");
            using var overlay = new Mat();
            if (_isBackgroundCaptured && _brightfieldBackground != null)
            {
                Console.WriteLine($"[ImagePipeline] Using cached brightfield: Channels={_brightfieldBackground.Channels()}, Depth={_brightfieldBackground.Type()}");
                Mat brightfieldPreview;
                int channels = _brightfieldBackground.Channels();
                if (channels == 1)
                {
                    // 灰度 → 转 8-bit → 转 3 通道
                    var grayBf = new Mat();
                    // A 16-bit background is scaled by 1/257 so that 65535 maps to 255. An 8-bit
                    // background is kept at scale 1.
                    double bfScale = _brightfieldBackground.Depth() == MatType.CV_16U ? 1.0 / 257.0 : 1.0;
                    _brightfieldBackground.ConvertTo(grayBf, MatType.CV_8UC1, bfScale);
                    brightfieldPreview = new Mat();
                    Cv2.CvtColor(grayBf, brightfieldPreview, ColorConversionCodes.GRAY2BGR);
                    grayBf.Dispose();
                }
                else if (channels == 4)
                {
                    brightfieldPreview = new Mat();
                    Cv2.CvtColor(_brightfieldBackground, brightfieldPreview, ColorConversionCodes.BGRA2BGR);
                }
                else
                {
                    brightfieldPreview = _brightfieldBackground.Clone();
                }
                // AddWeighted needs both inputs to have the same size and type. The branches above
                // bring the background to 3-channel 8-bit, except a 3-channel background, which is
                // cloned as-is. Each output pixel is 0.7 of the background plus 0.3 of the color
                // map, for example 0.7·200 + 0.3·100 = 170. A size mismatch with the current frame
                // throws into the catch below.
                using (brightfieldPreview)
                    Cv2.AddWeighted(brightfieldPreview, 0.7, pseudocolor, 0.3, 0, overlay);
            }
            else
            {
                Console.WriteLine("[ImagePipeline] No background, copying pseudocolor for Q3");
                pseudocolor.CopyTo(overlay);
            }
            Console.WriteLine($"[ImagePipeline] Step 4 OK: overlay={overlay.Width}x{overlay.Height}");

            // Step 5: CAD 设备物理位置图（View 4）—— 标注所有热点
            Console.WriteLine("[ImagePipeline] Step 5: CAD View");
            // The grid is sized from the source frame, so region coordinates measured on gray fall
            // inside it.
            using var cad = GenerateCadView(sourceMat.Width, sourceMat.Height);
            if (Hotspots.Length > 0)
            {
                const int gridStep = 64;
                for (int i = 0; i < Hotspots.Length; i++)
                {
                    int hx = Hotspots[i].x;
                    int hy = Hotspots[i].y;
                    // Each center snaps to the middle of its 64-pixel grid cell. For example, x =
                    // 130 gives 130/64 = 2, then 2·64 + 32 = 160. Several regions in one cell
                    // therefore draw at the same point.
                    int ccx = hx / gridStep * gridStep + gridStep / 2;
                    int ccy = hy / gridStep * gridStep + gridStep / 2;

                    // 主热点大圆用白色，辅助热点小圆用红色
                    var dotColor = i == 0 ? Scalar.All(255) : new Scalar(0, 0, 255);
                    // Index 0 is the largest region and gets a filled white dot of radius 12. The
                    // others get red outline rings of radius 8 and thickness 2, with BGR (0,0,255)
                    // being red.
                    int dotRadius = i == 0 ? 12 : 8;
                    int dotThick = i == 0 ? -1 : 2;

                    Cv2.Circle(cad, new Point(ccx, ccy), dotRadius, dotColor, dotThick);

                    // 主热点标注文字
                    if (Hotspots.Length > 1)
                    {
                        // With several regions, labels read MAIN, H2, H3 and so on in size order.
                        // A lone region gets the single label HOTSPOT instead.
                        string label = i == 0 ? "MAIN" : $"H{i + 1}";
                        Cv2.PutText(cad, label, new Point(ccx - 15, ccy - 8),
                            HersheyFonts.HersheySimplex, 0.4, dotColor, 1);
                    }
                    else
                    {
                        Cv2.PutText(cad, "HOTSPOT", new Point(ccx - 25, ccy - 12),
                            HersheyFonts.HersheySimplex, 0.5, Scalar.All(255), 1);
                    }
                }
                Console.WriteLine($"[ImagePipeline] CAD 标注了 {Hotspots.Length} 个热点");
            }

            Console.WriteLine($"[ImagePipeline] Step 5 OK: cad={cad.Width}x{cad.Height}");

            // Step 6: 通知 View 层更新 4 张图像
            Console.WriteLine("[ImagePipeline] Step 6: OnViewsUpdated");
            // The views are converted only after all four Mats exist, so a failure in an earlier
            // step leaves every view unchanged.
            OnViewsUpdated(gray, pseudocolor, overlay, cad);
            Console.WriteLine("[ImagePipeline] Step 6 OK: All views updated");

            // 清理临时 Mat
            pseudocolor.Dispose();
            // These explicit releases run only when all steps succeed.
            binary.Dispose();
            overlay.Dispose();
            cad.Dispose();
            gray.Dispose();
            Console.WriteLine("[ImagePipeline] Step 7: Disposed all Mats");
        }
        catch (Exception ex)
        {
            // 图像处理失败不影响串口通信，记录日志
            Console.WriteLine("[ImagePipeline] 处理异常: " + ex.Message);
            // The exception is not rethrown, so callers cannot tell a failed frame from a
            // successful one.
            Console.WriteLine("[ImagePipeline] Stack: " + ex.StackTrace);
        }
    }

    /// <summary>
    /// 捕获当前帧为亮场背景（Q3 叠加视图）。
    /// 调用方需传入一个 CV_16UC1 或 CV_8UC1 的原始帧。
    /// </summary>
    public void CaptureBrightfield(Mat rawFrame)
    {
        if (rawFrame == null || rawFrame.Empty()) return;
        _brightfieldBackground?.Dispose();
        // A clone is stored so the caller can release or reuse its frame. The previous background
        // is released first, so only one is held.
        _brightfieldBackground = rawFrame.Clone();
        _isBackgroundCaptured = true;
        Console.WriteLine($"[ImagePipeline] 亮场背景已捕获: {rawFrame.Width}x{rawFrame.Height}");
    }

    /// <summary>
    /// 重置亮场背景缓存。
    /// </summary>
    public void ResetBrightfield()
    {
        _brightfieldBackground?.Dispose();
        _brightfieldBackground = null;
        // With the flag cleared, later frames copy the false-color image into View3.
        _isBackgroundCaptured = false;
    }

    /// <summary>
    /// 统一转换为 8-bit 灰度图。
    /// 处理 3通道↔单通道↔16-bit 的自动转换。
    /// </summary>
    private static Mat NormalizeToGray(Mat source)
    {
        Mat gray;
        int ch = source.Channels();
        int depth = source.Depth();

        // 16-bit 单通道 → 归一化到 8-bit
        if (ch == 1 && depth == MatType.CV_16UC1)
        {
            // The 1/257 scale maps the full 16-bit range 0..65535 onto 0..255. Single-channel Mats
            // that are not 16-bit, 3 channels or 4 channels are cloned without conversion.
            gray = new Mat();
            source.ConvertTo(gray, MatType.CV_8UC1, 1.0 / 257.0);
        }
        // 4 通道 BGRA → 灰度
        else if (ch == 4)
        {
            gray = new Mat();
            Cv2.CvtColor(source, gray, ColorConversionCodes.BGRA2GRAY);
        }
        // 3 通道 BGR → 灰度
        else if (ch == 3)
        {
            gray = new Mat();
            Cv2.CvtColor(source, gray, ColorConversionCodes.BGR2GRAY);
        }
        // 已经是灰度
        else
        {
            gray = source.Clone();
        }

        return gray;
    }

    /// <summary>
    /// 生成 CAD 物理位置视图：暗色底图 + 网格坐标 + 标注。
    /// 当前为静态占位。
    /// </summary>
    private static Mat GenerateCadView(int width, int height)
    {
        var cad = new Mat(new Size(width, height), MatType.CV_8UC3, Scalar.All(5));

        // 画网格线 (每 64px 一条)
        int gridStep = 64;
        // Lines are drawn at every multiple of 64 up to and including the edge. A width of 640
        // gives 11 vertical lines, from 0 to 640.
        for (int x = 0; x <= width; x += gridStep)
        {
            Cv2.Line(cad, new Point(x, 0), new Point(x, height), Scalar.All(20), 1);
        }
        for (int y = 0; y <= height; y += gridStep)
        {
            Cv2.Line(cad, new Point(0, y), new Point(width, y), Scalar.All(20), 1);
        }

        // 标注坐标
        for (int x = 0; x <= width; x += gridStep * 2)
        {
            // Labels appear every 128 pixels, every second line. A width of 640 gives X0, X128 and
            // so on up to X640.
            Cv2.PutText(cad, $"X{x}", new Point(x + 2, 12),
                HersheyFonts.HersheySimplex, 0.3, Scalar.All(60), 1);
        }
        for (int y = 0; y <= height; y += gridStep * 2)
        {
            Cv2.PutText(cad, $"Y{y}", new Point(2, y + 12),
                HersheyFonts.HersheySimplex, 0.3, Scalar.All(60), 1);
        }

        return cad;
    }

    /// <summary>
    /// 将 4 张 Mat 转为 WriteableBitmap 并通知 View。
    /// 通过属性变更通知 View 层自动 Bind。
    /// </summary>
    internal void OnViewsUpdated(Mat gray, Mat pseudocolor, Mat overlay, Mat cad)
    {
        // Each call builds new bitmaps on the calling thread, and each assignment raises one
        // PropertyChanged.
        View1Gray = gray.ToWriteableBitmap();
        View2Pseudocolor = pseudocolor.ToWriteableBitmap();
        View3Overlay = overlay.ToWriteableBitmap();
        View4Cad = cad.ToWriteableBitmap();
    }

    /// <summary>
    /// 释放内部资源。
    /// </summary>
    public void Dispose()
    {
        // The class does not implement IDisposable, so a using statement will not call this; it
        // must be called directly.
        _brightfieldBackground?.Dispose();
        _brightfieldBackground = null;
    }
}
