/*
 * Loads the SVG into a Skia picture and picks one uniform scale so the picture's cull rectangle
 * fits the requested box. It then draws the picture into a premultiplied BGRA Skia bitmap and
 * copies those pixels into a frozen WPF BitmapSource. A picture that is missing or has no width or
 * height gives null, and so does any exception, which is also logged.
 */
using Img.Helpers;
using SkiaSharp;
using Svg.Skia;
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MagicView.ServiceImage
{
    /// <summary>
    /// Renders an SVG with Svg.Skia, scaled to fit width × height with its aspect ratio kept, on a
    /// transparent background.
    /// </summary>
    public static class SvgSkiaCore
    {
        public static BitmapSource? GetBitmapSource(string path, int width, int height)
        {
            try
            {
                using var svg = new SKSvg();
                var picture = svg.Load(path);
                if (picture == null || picture.CullRect.Width <= 0 || picture.CullRect.Height <= 0)
                    return null;
                var bounds = picture.CullRect;
                // The smaller of the two ratios makes the whole picture fit; for example, a 200 ×
                // 100 picture asked for at 800 × 800 gets scale min(4, 8) = 4 and becomes 800 ×
                // 400.
                float scale = Math.Min(width / bounds.Width, height / bounds.Height);
                int pixelWidth = Math.Max(1, (int)Math.Round(bounds.Width * scale));
                // Max(1, …) keeps a very thin picture at least one pixel in each direction, so the
                // bitmap is never zero-sized.
                int pixelHeight = Math.Max(1, (int)Math.Round(bounds.Height * scale));

                using var bitmap = new SKBitmap(new SKImageInfo(pixelWidth, pixelHeight, SKColorType.Bgra8888, SKAlphaType.Premul));
                using (var canvas = new SKCanvas(bitmap))
                {
                    canvas.Clear(SKColors.Transparent);
                    canvas.Scale(scale);
                    // Scale comes before Translate, so the translation is in picture units and the
                    // cull rectangle's top-left corner lands on the bitmap's origin.
                    canvas.Translate(-bounds.Left, -bounds.Top);
                    canvas.DrawPicture(picture);
                }
                // Pbgra32 matches the Bgra8888 Premul layout of the Skia bitmap, so its bytes are
                // read as they are while the bitmap is still alive.
                var source = BitmapSource.Create(pixelWidth, pixelHeight, 96, 96, PixelFormats.Pbgra32, null,
                    bitmap.GetPixels(), bitmap.ByteCount, bitmap.RowBytes);
                source.Freeze();
                return source;
            }
            catch (Exception ex)
            {
                LogHelper.AddLog($"SVG渲染失败 {path}", ex);
                return null;
            }
        }
    }
}
