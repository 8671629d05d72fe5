using Img.Helpers;
using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MagicView.ServiceImage
{
    /// <summary>
    /// Formats Windows Imaging Component decodes (JPEG, PNG, BMP, GIF, TIFF, ICO, ...), through WPF's
    /// BitmapFrame. A GIF gives its first frame.
    /// </summary>
    public static class WicCore
    {
        /// <param name="full">原图；否则缩小到屏幕档位的像素数</param>
        /// <param name="autoRotate">按 EXIF 方向旋转</param>
        public static BitmapSource? GetBitmapSource(string path, bool full, bool autoRotate)
        {
            try
            {
                BitmapSource result;
                using (var stream = File.OpenRead(path))
                {
                    result = BitmapFrame.Create(stream, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
                }
                if (!full)
                    result = Downscale(result, Img.App.CurrentApp.ResolutionMaxPixels);
                if (autoRotate)
                {
                    int degrees = new ExifMetadataExtractor().GetOrientationDegrees(path);
                    if (degrees != 0)
                        result = new TransformedBitmap(result, new RotateTransform(degrees));
                }
                if (result.CanFreeze)
                    result.Freeze();
                return result;
            }
            catch (Exception ex)
            {
                LogHelper.AddLog($"WIC解码失败 {path}", ex);
                return null;
            }
        }

        /// <summary>
        /// Scales down to at most maxPixels pixels, keeping the aspect ratio; a smaller image comes
        /// back unchanged.
        /// </summary>
        public static BitmapSource Downscale(BitmapSource source, long maxPixels)
        {
            long pixels = (long)source.PixelWidth * source.PixelHeight;
            if (pixels <= maxPixels)
                return source;
            double scale = Math.Sqrt((double)maxPixels / pixels);
            var scaled = new TransformedBitmap(source, new ScaleTransform(scale, scale));
            scaled.Freeze();
            return scaled;
        }
    }
}
