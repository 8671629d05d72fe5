/*
 * Loads images from disk as frozen WPF BitmapSource objects, choosing a decoder by the lowercased
 * file extension. GetBitmapSource first asks a shared disk cache for a full-size or reduced copy,
 * then decodes. Camera RAW files use the embedded EXIF thumbnail for previews or a RAW decoder for
 * full size; other formats go to format-specific decoders, with Magick as the fallback after a
 * null result or an exception. Each freshly decoded image is written back to the cache as a frozen
 * copy. The byte-conversion and JPEG-stripping helpers serve the EXIF thumbnail path, and optional
 * per-thread timing wraps each load.
 */
using Img.Helpers;
using MagicView.ServiceImage;
using MagicView.Services;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;

namespace MagicView.Helpers
{
    /// <summary>
    /// Static-only helpers, plus the nested ImageLoadResult that GetBitmapSource returns.
    /// </summary>
    public class ImageHelper
    {
        /// <summary>
        /// GDI对象释放方法
        /// </summary>
        /// <param name="hObject"></param>
        /// <returns></returns>
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(nint hObject);

        /// <summary>
        /// One disk cache shared by every call and thread. It is both read before decoding and
        /// written after it.
        /// </summary>
        private static readonly TempFileService _diskCache = new(null);    // 磁盘缓存实例

        /// <summary>
        /// 图片读取总成
        /// </summary>
        /// <param name="path"></param>
        /// <param name="full">原图</param>
        /// <param name="autoRotate">图片旋转是否开启</param>
        public static ImageLoadResult GetBitmapSource(string path, bool full = false, bool autoRotate = false, bool cacheLoadOriginal = false, bool cacheLoadRawOriginal = false)
        {
            try
            {
                // Paired with TimeStop in the finally block, so the timing covers cache hits,
                // fallbacks and failures alike.
                TimeStart();

                // Lowercase with the leading dot, e.g. "Photo.NEF" gives ".nef", matching the
                // format lists and case labels below.
                var ext = Path.GetExtension(path)?.ToLowerInvariant();
                BitmapSource? cached = null;
                bool isCachedFull = false;

                // A full request accepts only a cached full-size image. A preview request may take
                // a full-size cached copy when a flag allows it, else the reduced one.
                if (full)
                {
                    isCachedFull = true;
                    cached = _diskCache.LoadBitmapSource(path, isCachedFull);
                }
                else
                {
                    isCachedFull = true;
                    if (cacheLoadRawOriginal)
                    {
                        cached = _diskCache.LoadBitmapSource(path, isCachedFull);
                    }
                    else if (cacheLoadOriginal && !ImageFormatHelper.CameraImageFormats.Contains(ext))
                    {
                        cached = _diskCache.LoadBitmapSource(path, isCachedFull);
                    }
                    // No full-size copy was found or tried, so fall back to the reduced cache
                    // entry and report IsFull false.
                    if (cached == null)
                    {
                        isCachedFull = false;
                        cached = _diskCache.LoadBitmapSource(path, isCachedFull);
                    }
                }

                // Cache hits return at once, with Decoder "cache", and skip both decoding and
                // re-saving.
                if (cached != null)
                    return new ImageLoadResult { Bitmap = cached, IsFull = isCachedFull, Decoder = "cache" };

                BitmapSource? loaded = null;
                string decoder = "";

                // 2. 原始解码
                if (ImageFormatHelper.CameraImageFormats.Contains(ext))
                {
                    if (full)
                    {
                        if (ext == ".sr2" || ext == ".sr3" || ext == ".nef" || ext == ".raf")
                        {
                            loaded = SdcbLibRawCore.GetBitmapSource(path);
                            LogHelper.AddLog($"SdcbLibRaw解码");
                            decoder = "SdcbLibRaw";
                        }
                        else
                        {
                            loaded = MagickCore.GetBitmapSource(path, full, autoRotate);
                            decoder = "Magick";
                        }
                    }
                    else
                    {
                        // Previews of RAW files use the JPEG thumbnail embedded in the EXIF data,
                        // which avoids decoding the RAW sensor data.
                        var exif = new ExifMetadataExtractor();
                        byte[]? bytes = exif.GetExifThumbnail(path);
                        if (bytes != null)
                        {
                            int rotate = 0;
                            // Rotation is read from EXIF orientation only when asked; otherwise
                            // the thumbnail is shown as stored.
                            if (autoRotate)
                                rotate = exif.GetOrientationDegrees(path);

                            // 去除EXIF缩略图里嵌入的JPEG APPn元数据
                            byte[]? cleaned = StripJpegAppSegments(bytes);
                            // A null result means the bytes were not a well-formed JPEG segment
                            // stream, so the untouched thumbnail is decoded instead.
                            if (cleaned != null)
                                bytes = cleaned;

                            loaded = ConvertBytesToBitmapSource(bytes, rotate);
                            decoder = "Exif";
                        }
                        else
                        {
                            loaded = MagickCore.GetBitmapSource(path, full, autoRotate);
                            decoder = "Magick";
                        }
                    }
                }
                else
                {
                    switch (ext)
                    {
                        case ".avif":
                        case ".heif":
                        case ".hif":
                        case ".heic":
                            // HEIF-family files return from inside the switch, so they skip the
                            // shared Magick retry and the cache write further down.
                            loaded = LibHeifSharpCore.GetBitmapSource(path, full);
                            if (loaded != null)
                            {
                                // Reduced images are cached at the app's ResolutionMaxPixels
                                // limit; full ones at their decoded size.
                                if (full)
                                    _diskCache.SaveBitmapSourceTask(path, full, CloneAsFrozen(loaded));
                                else
                                    _diskCache.SaveBitmapSourceTask(path, full, CloneAsFrozen(loaded), Img.App.CurrentApp.ResolutionMaxPixels); // 只保存基于比例后的缩略图版
                            }
                            decoder = "LibHeifSharp";
                            return new ImageLoadResult { Bitmap = loaded, IsFull = full, Decoder = decoder };

                        case ".svg":
                            // SVG is rasterized to a fixed 1080 by 1080 target, reported as
                            // full-size and never cached.
                            loaded = SvgSkiaCore.GetBitmapSource(path, 1080, 1080);
                            decoder = "SvgSkia";
                            return new ImageLoadResult { Bitmap = loaded, IsFull = true, Decoder = decoder };

                        case ".jpeg":
                        case ".tiff":
                        case ".jfif":
                        case ".bmp":
                        case ".jpg":
                        case ".png":
                        case ".gif":
                        case ".tif":
                        case ".tga":
                        case ".ico":
                            loaded = WicCore.GetBitmapSource(path, full, autoRotate);
                            decoder = "Wic";
                            break;
                        case ".ai":
                            loaded = AiToBitmapSource.GetBitmapSource(path, full, autoRotate);
                            break;
                        case ".eps":
                            loaded = EpsToBitmapSource.GetBitmapSource(path);
                            if (loaded != null)
                                decoder = "EpsToBitmapSource";
                            break;
                        default:
                            loaded = MagickCore.GetBitmapSource(path, full, autoRotate);
                            decoder = "Magick";
                            break;
                    }
                }
                // Any decoder that returned null gets one Magick attempt before giving up.
                if (loaded == null)
                {
                    LogHelper.AddLog("图片失败重试第一次");
                    loaded = MagickCore.GetBitmapSource(path, full, autoRotate);
                    decoder = "Magick";
                }
                // 3. 写入缓存
                if (loaded != null)
                {
                    // The cache receives a frozen clone, so the cached bitmap is separate from the
                    // one returned to the caller.
                    _diskCache.SaveBitmapSourceTask(path, full, CloneAsFrozen(loaded));
                }

                return new ImageLoadResult { Bitmap = loaded, IsFull = full, Decoder = decoder };
            }
            catch (Exception ex)
            {
                // An exception anywhere above gets one last Magick attempt. If that throws too,
                // the caller receives null rather than an exception.
                try
                {
                    LogHelper.AddLog("图片失败重试第二次", ex);
                    var loaded = MagickCore.GetBitmapSource(path, full, autoRotate);
                    return new ImageLoadResult { Bitmap = loaded, IsFull = full, Decoder = "Magick" };
                }
                catch (Exception ex2)
                {
                    LogHelper.AddLog("图片处理失败!", ex2);
                    return null;
                }

            }
            finally
            {
                TimeStop(path);
            }
        }
        /// <summary>
        /// Copies the pixels into a new bitmap and freezes it. A frozen WPF object is read-only and
        /// can be read from threads other than the one that created it.
        /// </summary>
        private static BitmapSource CloneAsFrozen(BitmapSource source)
        {
            var clone = new WriteableBitmap(source);
            clone.Freeze();
            return clone;
        }
        /// <summary>
        /// 开启计时
        /// </summary>
        private static void TimeStart()
        {
            if (TimeSwitch)
            {
                // _sw.Value is this thread's own stopwatch, so a start here matches the stop made
                // later on the same thread.
                _sw.Value.Start();
            }
        }
        /// <summary>
        /// One stopwatch per thread, so loads overlapping on several threads keep their own timings.
        /// </summary>
        private static readonly ThreadLocal<Stopwatch> _sw = new(() => new Stopwatch());

        /// <summary>
        ///  计时开关
        /// </summary>
        public static bool TimeSwitch { get; set; } = false; // 默认值


        /// <summary>
        /// 结束计时
        /// </summary>
        public static void TimeStop(string path)
        {
            // Stop, log and reset happen together, so the next TimeStart on this thread starts
            // again from zero.
            if (TimeSwitch)
            {
                _sw.Value.Stop();
                LogHelper.AddLog($"耗时统计：{_sw.Value.ElapsedMilliseconds} 毫秒 {path}");
                _sw.Value.Reset(); // 重置计时器
            }
        }
        /// <summary>
        /// 将byte数组转换为BitmapSource，并在内存中完成旋转
        /// </summary>
        /// <param name="imageByte"></param>
        /// <param name="rotateDegrees">顺时针旋转角度：0/90/180/270。为 0 时跳过变换。</param>
        /// <returns></returns>
        public static BitmapSource? ConvertBytesToBitmapSource(byte[] imageByte, int rotateDegrees = 0)
        {
            // Returns null for empty input and for undecodable data, instead of throwing.
            if (imageByte == null || imageByte.Length == 0)
                return null;

            try
            {
                using var ms = new MemoryStream(imageByte);
                // OnLoad decodes all pixels at once, so the frame stays valid after the using
                // block disposes the stream.
                var frame = BitmapFrame.Create(ms, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);

                // Normalizes to 0 to 359 degrees, e.g. -90 gives ((-90 % 360) + 360) % 360 = 270.
                // Any other angle, such as 45, falls back to 0 and no rotation.
                rotateDegrees = ((rotateDegrees % 360) + 360) % 360;
                if (rotateDegrees != 90 && rotateDegrees != 180 && rotateDegrees != 270)
                    rotateDegrees = 0;

                BitmapSource result;
                if (rotateDegrees == 0)
                {
                    // 无需旋转，直接用 BitmapFrame 本身——它本就是已解码的只读源
                    result = frame;
                }
                else
                {
                    // 按顺时针角度旋转
                    var transformed = new TransformedBitmap(frame, new RotateTransform(rotateDegrees));
                    if (transformed.CanFreeze)
                        transformed.Freeze();
                    result = transformed;
                }

                if (result.CanFreeze)
                    result.Freeze();
                return result;
            }
            catch (Exception ex)
            {
                LogHelper.AddLog("byte转BitmapSource失败", ex);
                return null;
            }
        }

        /// <summary>
        /// 剥离 JPEG 中的 APP1(EXIF)/APP2(ICC)/APP13 元数据段，
        /// 其余段与 SOS 之后的图像数据原样保留。
        /// 无长度字段的标记（TEM 0x01、RST0-RST7 0xD0-0xD7）不会被当长度解析。
        /// 若数据不是有效的 JPEG 段结构，返回 null 表示不做处理（直接用原始 byte[]）。
        /// </summary>
        public static byte[]? StripJpegAppSegments(byte[] jpeg)
        {
            // Needs at least the SOI marker plus two more bytes to be worth parsing.
            if (jpeg == null || jpeg.Length < 4)
                return null;
            // 必须以 SOI(FF D8) 开头
            if (jpeg[0] != 0xFF || jpeg[1] != 0xD8)
                return null;

            using var output = new MemoryStream(jpeg.Length);
            output.WriteByte(0xFF);
            output.WriteByte(0xD8);

            int offset = 2;
            // The loop needs offset+3 in range so that the marker byte and the two length bytes
            // can be read.
            while (offset + 3 < jpeg.Length)
            {
                // Once the walk leaves marker alignment, the rest is copied unchanged rather than
                // guessed at.
                if (jpeg[offset] != 0xFF)
                {
                    // 不是标记分隔符，没法再安全判断，整体透传
                    output.Write(jpeg, offset, jpeg.Length - offset);
                    return output.ToArray();
                }

                byte marker = jpeg[offset + 1];
                // 图像数据起始，之后是熵编码数据，一直到 EOI 都保留
                if (marker == 0xDA /* SOS */)
                {
                    output.Write(jpeg, offset, jpeg.Length - offset);
                    return output.ToArray();
                }
                // EOI 结尾标记，写入后直接结束
                if (marker == 0xD9)
                {
                    output.WriteByte(0xFF);
                    output.WriteByte(0xD9);
                    return output.ToArray();
                }

                // TEM(0x01) 和 RST0-RST7(0xD0-0xD7) 没有长度字段，直接保留
                if (marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7))
                {
                    output.WriteByte(0xFF);
                    output.WriteByte(marker);
                    offset += 2;
                    continue;
                }

                // 段内容长度(含 2 字节长度本身)
                int segLen = (jpeg[offset + 2] << 8) | jpeg[offset + 3];
                // A length below 2, or one that runs past the array end, marks a broken stream;
                // null tells the caller to use the original bytes.
                if (segLen < 2)
                    return null;
                if (offset + 2 + segLen > jpeg.Length)
                    return null;

                // 需要剥离的 APP 段：APP1(EXIF)、APP2(ICC)、APP13(Photoshop)，其余段保留
                bool isAppMarker = marker >= 0xE0 && marker <= 0xEF;
                bool isExifIccOrPhotoshop = marker == 0xE1 /* EXIF */ || marker == 0xE2 /* ICC */ || marker == 0xED /* Photoshop */;
                // Only APP1, APP2 and APP13 are dropped; APP0 (JFIF), quantization and Huffman
                // tables and frame headers are kept, so the image still decodes.
                bool strip = isAppMarker && isExifIccOrPhotoshop;

                if (!strip)
                    output.Write(jpeg, offset, 2 + segLen);

                offset += 2 + segLen;
            }

            return output.ToArray();
        }

        /// <summary>
        /// 将系统Bitmap资源转为BitmapSource
        /// </summary>
        /// <param name="bitmap"></param>
        /// <returns></returns>
        public static BitmapSource ConvertBitmapToBitmapSource(System.Drawing.Bitmap bitmap)
        {
            // GetHbitmap creates a GDI handle that the garbage collector does not free. The
            // finally block deletes it whether or not the conversion succeeds.
            nint hBitmap = bitmap.GetHbitmap();
            try
            {
                BitmapSource bitmapSource = Imaging.CreateBitmapSourceFromHBitmap(
                    hBitmap, IntPtr.Zero, Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
                // The result is frozen so it can be handed across threads.
                bitmapSource.Freeze();
                return bitmapSource;
            }
            finally
            {
                DeleteObject(hBitmap);
            }
        }

        /// <summary>
        /// 图片读取结果
        /// </summary>
        public sealed class ImageLoadResult
        {
            /// <summary>
            /// Null when every decode attempt failed.
            /// </summary>
            public BitmapSource? Bitmap { get; init; }
            /// <summary>
            /// Whether Bitmap is the full-size image rather than a reduced preview; cache hits
            /// report which cache entry they came from.
            /// </summary>
            public bool IsFull { get; init; }
            /// <summary>
            /// Names the decoder or source used, such as "cache", "Exif" or "Magick", for logging
            /// and display.
            /// </summary>
            public string Decoder { get; init; }
        }
    }
}
