using System.Windows.Media.Imaging;
using ChipViewer.Core.Services;

namespace ChipViewer.UI.Services
{
    /// <summary>
    /// 扩展的 Camera Service 接口 - 4帧图像模式
    /// 
    /// 四个视图：
    /// ① 帧1：灰阶图（原始CMOS图像）- 不动
    /// ② 帧2：伪彩图（pseudo-color heatmap）
    /// ③ 帧3：叠加图（overlay of hotspot on original）
    /// ④ 帧4：CAD定位图（CAD layout with localized hotspot）
    /// </summary>
    public interface ICameraServiceEx : ICameraService
    {
        /// <summary>
        /// 最新一帧图像（①灰阶图）
        /// </summary>
        WriteableBitmap LatestFrame { get; }

        /// <summary>
        /// 伪彩图（②热斑热图）
        /// </summary>
        WriteableBitmap View2Pseudocolor { get; }

        /// <summary>
        /// 叠加图（③热斑叠加在原始图像）
        /// </summary>
        WriteableBitmap View3Overlay { get; }

        /// <summary>
        /// CAD图（④热斑在CAD版图中的位置）
        /// </summary>
        WriteableBitmap View4Cad { get; }

        /// <summary>
        /// 热斑X坐标（原图坐标）
        /// </summary>
        int HotspotX { get; }

        /// <summary>
        /// 热斑Y坐标（原图坐标）
        /// </summary>
        int HotspotY { get; }

        /// <summary>
        /// 是否检测到热斑
        /// </summary>
        bool HasHotspot { get; }

        /// <summary>
        /// 捕获亮场图像（停止发光，用于 LEEND 差分）
        /// </summary>
        void CaptureBackground();

        /// <summary>
        /// 重置亮场背景（清除已捕获的亮场图）
        /// </summary>
        void ResetBackground();
    }
}
