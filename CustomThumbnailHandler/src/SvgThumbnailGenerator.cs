/*
 * Renders SVG streams to GDI+ Bitmaps. Svg.Skia parses the document into a Skia picture, which is
 * scaled to fit a box clamped between 16 and 512 pixels and drawn onto a premultiplied BGRA
 * surface. Those bytes are copied into a Bitmap of the matching GDI+ pixel format. Skia's native
 * library is loaded once per process, behind a lock, before the first render. Errors are logged
 * and return null, and each call's elapsed time goes to the debug output.
 */
using System;
using System.Drawing;

using Svg.Skia;
using SkiaSharp;
using System.IO;
using System.Reflection;
using System.Diagnostics;

namespace CustomThumbnailHandler
{
    public static class SvgThumbnailGenerator
    {
        public static Bitmap GetThumbnail(Stream stream, uint maxSize)
        {
            Log.LogToFile($"size SVG {maxSize}");
            var sw = Stopwatch.StartNew();
            try
            {
                // Runs before the stream checks, so an initialization failure is rethrown into the
                // catch blocks below and the call returns null; the next call tries to initialize
                // again.
                EnsureSkiaInitialization();
                if (stream == null || !stream.CanRead)
                    return null;

                if (stream.CanSeek)
                    stream.Position = 0;
                  
                // 限制缩略图大小在合理范围内
                maxSize = Math.Max(16U, Math.Min(maxSize, 512U));
                Log.LogToFile($"size SVG {maxSize}");
                // 加载SVG
                var svg = new SKSvg();
                svg.Load(stream);

                if (svg.Picture == null)
                {
                    Log.LogToFile("SVG 解析失败", true);
                    return null;
                }

                var cull = svg.Picture.CullRect;
                if (cull.Width <= 0 || cull.Height <= 0)
                {
                    Log.LogToFile("SVG 图形区域无效", true);
                    return null;
                }

                // 计算缩放比例（等比缩放）
                var scale = Math.Min(maxSize / cull.Width, maxSize / cull.Height);
                // Ceiling keeps a partial edge pixel, and Max guarantees at least 1x1 for very
                // thin pictures.
                var w = Math.Max(1, (int)Math.Ceiling(cull.Width * scale));
                var h = Math.Max(1, (int)Math.Ceiling(cull.Height * scale));

                // 创建 Bitmap（SkiaSharp）
                var info = new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul);

                using (var surface = SKSurface.Create(info))
                {
                    var canvas = surface.Canvas;
                    canvas.Clear(SKColors.Transparent);

                    // 应用缩放
                    canvas.Scale(scale);
                    canvas.DrawPicture(svg.Picture);
                    canvas.Flush();

                    using (var img = surface.Snapshot())
                    using (var pixmap = img.PeekPixels())
                    {
                        if (pixmap == null)
                        {
                            Log.LogToFile("PeekPixels 失败", true);
                            return null;
                        }

                        // 创建 Bitmap（GDI+）
                        var bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                        var data = bmp.LockBits(new Rectangle(0, 0, w, h),
                            System.Drawing.Imaging.ImageLockMode.WriteOnly,
                            System.Drawing.Imaging.PixelFormat.Format32bppPArgb);

                        try
                        {
                            // The whole image is copied in one block, which assumes the Skia row
                            // stride equals the GDI+ stride (w*4); if they differ the rows shift.
                            var imageBytes = pixmap.Info.BytesSize;
                            byte[] managedBuffer = new byte[imageBytes];

                            // Pixels go through a managed buffer: first out of the Skia pixmap,
                            // then into the locked Bitmap memory.
                            System.Runtime.InteropServices.Marshal.Copy(pixmap.GetPixels(), managedBuffer, 0, imageBytes);
                            System.Runtime.InteropServices.Marshal.Copy(managedBuffer, 0, data.Scan0, imageBytes);
                        }
                        finally
                        {
                            bmp.UnlockBits(data);
                        }

                        return bmp;
                    }
                }
            }
            catch (ReflectionTypeLoadException rtle)
            {
                Log.LogToFile("SVG 缩略图反射加载异常: " + rtle.Message);
                foreach (var loaderEx in rtle.LoaderExceptions)
                {
                    Log.LogToFile("加载器异常: " + loaderEx?.Message);
                }
                return null;
            }
            catch (Exception ex)
            {
                Log.LogToFile("SVG 缩略图异常: " + ex.Message, true);
                Log.LogToFile("异常类型: " + ex.GetType().FullName);
                Log.LogToFile("堆栈跟踪: " + ex.StackTrace, true);
                return null;
            }
            finally
            {
                sw.Stop();
                System.Diagnostics.Debug.WriteLine($"测试 SVG 缩略图耗时：{sw.ElapsedMilliseconds} ms");
            }
        }
        private static bool _isSkiaInitialized = false;
        private static readonly object _initLock = new object();
        /// <summary>
        /// Double-checked: the unlocked test skips the lock once initialization is done, and the
        /// second test stops two threads that both passed the first from initializing twice. The
        /// flag is set only after a 1x1 SKBitmap has been created and erased, so a failure leaves
        /// it false and is rethrown.
        /// </summary>
        private static void EnsureSkiaInitialization()
        {
            if (_isSkiaInitialized) return;
            lock (_initLock)
            {
                if (_isSkiaInitialized) return;
                try
                {
                    // 强制初始化 SkiaSharp 的托管程序集
                    var asm = typeof(SKBitmap).Assembly;
                    Log.LogToFile("[DEBUG] SkiaSharp Assembly = " + asm.FullName);
                    Log.LogToFile("[DEBUG] SkiaSharp Location = " + asm.Location);

                    // 触发 native 库的加载
                    using (var bmp = new SKBitmap(1, 1))
                    {
                        // 随便执行一个无害的操作，确保 native 库被加载
                        bmp.Erase(SKColors.Transparent);
                    }

                    _isSkiaInitialized = true;
                    Log.LogToFile("[DEBUG] SkiaSharp 初始化成功");
                }
                catch (Exception ex)
                {
                    Log.LogToFile("[DEBUG] SkiaSharp 初始化失败: " + ex.Message, true);
                    Log.LogToFile("异常堆栈: " + ex.StackTrace, true);
                    throw;
                }
            }
        }
    }
   
}
