using ImageMagick;
using Img.Helpers;
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MagicView.ServiceImage
{
    /// <summary>
    /// Decodes any format Magick.NET reads, and holds the one Magick-image-to-BitmapSource
    /// conversion the other Magick-based decoders share.
    /// </summary>
    public static class MagickCore
    {
        /// <summary>
        /// Null when Magick cannot read the file.
        /// </summary>
        /// <param name="full">原图；否则缩小到屏幕档位的像素数</param>
        /// <param name="autoRotate">按 EXIF 方向旋转</param>
        public static BitmapSource? GetBitmapSource(string path, bool full, bool autoRotate)
        {
            return Decode(path, new MagickReadSettings(), full, autoRotate);
        }

        internal static BitmapSource? Decode(string path, MagickReadSettings settings, bool full, bool autoRotate)
        {
            try
            {
                using var image = new MagickImage(path, settings);
                if (autoRotate)
                    image.AutoOrient();
                return ToBitmapSource(image, full);
            }
            catch (Exception ex)
            {
                LogHelper.AddLog($"Magick解码失败 {path}", ex);
                return null;
            }
        }

        /// <summary>
        /// Copies the pixels as 8-bit BGRA into a frozen BitmapSource at 96 DPI. A preview (full
        /// false) is first scaled down to App.ResolutionMaxPixels, keeping the aspect ratio.
        /// </summary>
        public static BitmapSource ToBitmapSource(MagickImage image, bool full)
        {
            if (!full)
            {
                long pixels = (long)image.Width * image.Height;
                long maxPixels = Img.App.CurrentApp.ResolutionMaxPixels;
                if (pixels > maxPixels)
                {
                    double scale = Math.Sqrt((double)maxPixels / pixels);
                    image.Resize((uint)(image.Width * scale), (uint)(image.Height * scale));
                }
            }
            int width = (int)image.Width;
            int height = (int)image.Height;
            image.Depth = 8; // 统一 8-bit
            byte[] bgra = image.ToByteArray(MagickFormat.Bgra);
            var bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, bgra, width * 4);
            bitmap.Freeze();
            return bitmap;
        }
    }
}
