/*
 * Default path for formats with no dedicated generator. Magick.NET decodes the stream with its own
 * format detection, orients and shrinks the image, and its RGBA pixels are reordered into a 32-bit
 * GDI+ Bitmap. Any failure yields a 1x1 Bitmap rather than null.
 */
using ImageMagick;
using System;
using System.Drawing;
using System.IO;

namespace CustomThumbnailHandler
{
    public class ThumbnailFactory
    {
        public static Bitmap CreateThumbnail(Stream stream, int maxEdge)
        {
            try
            {
                if (stream == null || !stream.CanRead)
                    throw new ArgumentException("Stream 无效");
              
                // maxEdge is handed to the reader as its width and height; the resize below still
                // enforces the limit.
                var readSettings = new MagickReadSettings
                {
                    Width = (uint)maxEdge,
                    Height = (uint)maxEdge
                };
                using (var magickImage = new MagickImage(stream, readSettings))

                {
                    // HEIC/JPEG 自动旋转
                    magickImage.AutoOrient();

                    // 缩放
                    if (magickImage.Width > maxEdge || magickImage.Height > maxEdge)
                    {
                        magickImage.Resize((uint)maxEdge, (uint)maxEdge);
                    }

                    // 8-bit depth and an alpha channel fix the export below at four bytes per
                    // pixel.
                    magickImage.Depth = 8; // 统一 8-bit
                    magickImage.ColorType = ColorType.TrueColorAlpha; // 保留透明通道

                    return MagickImageToBitmap(magickImage);
                }
            }
            catch (Exception ex)
            {
                Log.LogToFile("缩略图生成失败: " + ex.Message);

                // fallback：生成 1x1 空图，避免 Explorer/Photoshop 卡死
                return new Bitmap(1, 1);
            }
        }

        private static Bitmap MagickImageToBitmap(MagickImage image)
        {
            // 转 RGBA
            var pixels = image.GetPixels().ToByteArray(PixelMapping.RGBA);

            int width = (int)image.Width;
            int height = (int)image.Height;

            // 转换为 .NET BGRA
            byte[] bgraPixels = new byte[pixels.Length];
            // Swaps R and B in each 4-byte pixel, since Format32bppArgb keeps its bytes in memory
            // as B, G, R, A.
            for (int i = 0; i < pixels.Length; i += 4)
            {
                bgraPixels[i] = pixels[i + 2];      // B
                bgraPixels[i + 1] = pixels[i + 1];  // G
                bgraPixels[i + 2] = pixels[i];      // R
                bgraPixels[i + 3] = pixels[i + 3];  // A
            }

            var bmp = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            var bmpData = bmp.LockBits(
                new Rectangle(0, 0, width, height),
                System.Drawing.Imaging.ImageLockMode.WriteOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            // One copy fills the whole bitmap because each 32-bit row is exactly width*4 bytes,
            // which matches the packed array.
            System.Runtime.InteropServices.Marshal.Copy(bgraPixels, 0, bmpData.Scan0, bgraPixels.Length);
            bmp.UnlockBits(bmpData);

            return bmp;
        }

    }
}
