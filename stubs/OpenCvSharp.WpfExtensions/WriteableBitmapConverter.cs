// Stand-in for OpenCvSharp4.WpfExtensions, which NuGet does not serve here: only the one member the
// program calls, Mat.ToWriteableBitmap(), copying the Mat's pixels into a new WriteableBitmap.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OpenCvSharp.WpfExtensions;

public static class WriteableBitmapConverter
{
    public static WriteableBitmap ToWriteableBitmap(this Mat src)
    {
        PixelFormat format = src.Type() == MatType.CV_8UC1 ? PixelFormats.Gray8
            : src.Type() == MatType.CV_8UC3 ? PixelFormats.Bgr24
            : src.Type() == MatType.CV_8UC4 ? PixelFormats.Bgra32
            : src.Type() == MatType.CV_16UC1 ? PixelFormats.Gray16
            : throw new ArgumentException($"Unsupported Mat type {src.Type()}", nameof(src));

        using var continuous = src.IsContinuous() ? null : src.Clone();
        var mat = continuous ?? src;
        var bitmap = new WriteableBitmap(mat.Width, mat.Height, 96, 96, format, null);
        int stride = (int)mat.Step();
        bitmap.WritePixels(new Int32Rect(0, 0, mat.Width, mat.Height), mat.Data, stride * mat.Height, stride);
        return bitmap;
    }
}
