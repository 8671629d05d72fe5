/*
 * Produces Bitmaps for camera RAW files in stages. It first looks for a thumbnail whose offset and
 * length are stored in EXIF directories found by MetadataExtractor, and copies those bytes
 * straight out of the stream. Otherwise it decodes the whole file with Magick.NET, forcing the ARW
 * reader and retrying with format detection, then shrinks the result and re-encodes it as JPEG.
 * The chosen bytes are decoded into an independent GDI+ Bitmap. Each helper restores the stream
 * position it found, and failures are logged and turned into null.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using ImageMagick;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using System.Reflection;
using MetadataExtractor.Formats.Heif;

namespace CustomThumbnailHandler
{
    public static class RawThumbnailHelper
    {
        /// <summary>
        /// Tag numbers read from an EXIF directory as the thumbnail's offset into the stream and
        /// its length in bytes.
        /// </summary>
        private const int TagThumbnailOffset = 0x0201;
        private const int TagThumbnailLength = 0x0202;

        /// <summary>
        /// An embedded thumbnail is returned at its stored size; maxSize only limits the Magick.NET
        /// path.
        /// </summary>
        public static Bitmap GetThumbnail(Stream stream, uint maxSize)
        {
            if (stream == null) return null;
            try
            {
                // 1️⃣ 尝试 MetadataExtractor 提取嵌入缩略图
                byte[] thumb = GetExifThumbnail(stream);

                // 2️⃣ 如果 MetadataExtractor 没拿到，则回退 ImageMagick
                if (thumb == null || thumb.Length == 0)
                {
                    thumb = GetMagickThumbnail(stream, maxSize);
                }

                // 3️⃣ 若成功则转为 Bitmap 返回
                if (thumb != null && thumb.Length > 0)
                {
                    using (var ms = new MemoryStream(thumb))
                    {
                        var bmp = CreateBitmapFromStream(ms);
                        if (bmp != null)
                            return bmp;
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                Log.LogToFile($"RAW渲染缩略图失败: {ex.Message}", true);
            }

            return null;
        }
 
        // 将 Stream 转为 Bitmap（线程安全）
      private static Bitmap CreateBitmapFromStream(Stream stream)
{
    if (stream == null)
        return null;

    try
    {
        if (stream.CanSeek)
            stream.Position = 0;

        // 拷贝到内存流确保线程安全
        using (var ms = new MemoryStream())
        {
            stream.CopyTo(ms);
            ms.Position = 0;

            // Decoded from ms and then copied, since a GDI+ Bitmap keeps reading the stream it was
            // made from; the copy stays valid after ms is disposed.
            using (var decoded = new Bitmap(ms))
            {
                return new Bitmap(decoded);
            }
        }
    }
    catch (Exception ex)
    {
        Log.LogToFile($"Bitmap 转换失败：{ex.Message}", true);
        return null;
    }
}
 

/// <summary>
/// Reads metadata from the start of the stream and returns the first thumbnail any directory
/// yields: the ExifThumbnailDirectory is tried first, then each ExifDirectoryBase in the order
/// MetadataExtractor lists them.
/// </summary>
private static byte[] GetExifThumbnail(Stream stream)
{
    if (stream == null)
        return null;

    // For a seekable stream this holds the caller's position, which the finally block puts back on
    // every exit.
    long originalPosition = 0;
    try
    {
        if (stream.CanSeek)
        {
            originalPosition = stream.Position;
            stream.Position = 0;
        }

        var directories = ImageMetadataReader.ReadMetadata(stream);

        Log.LogToFile($"读取到 {directories?.Count ?? 0} 个元数据目录", false);

        // 优先查找 ExifThumbnailDirectory
        var thumbDir = directories?
            .OfType<ExifThumbnailDirectory>()
            .FirstOrDefault();

        if (thumbDir != null)
        {
            var thumbData = ReadThumbnailFromDirectory(thumbDir, stream);
            if (thumbData != null)
                return thumbData;
        }

        // 尝试其他可能包含缩略图的目录
        foreach (var dir in directories?.OfType<ExifDirectoryBase>() ?? Enumerable.Empty<ExifDirectoryBase>())
        {
            var thumbData = ReadThumbnailFromDirectory(dir, stream);
            if (thumbData != null)
                return thumbData;
        }

        return null;
    }
    catch (ReflectionTypeLoadException ex)
    {
        Log.LogToFile($"元数据读取失败（类型加载）: {ex.Message}", true);
        if (ex.LoaderExceptions != null)
        {
            foreach (var loaderEx in ex.LoaderExceptions)
            {
                if (loaderEx != null)
                    Log.LogToFile($"加载器异常: {loaderEx.Message}", true);
            }
        }
        return null;
    }
    catch (Exception ex)
    {
        Log.LogToFile($"元数据读取失败: {ex.Message}\n{ex.StackTrace}", true);
        return null;
    }
    finally
    {
        if (stream.CanSeek && originalPosition >= 0)
            stream.Position = originalPosition;
    }
}

/// <summary>
/// Copies length bytes starting at offset only when both tags exist, the length is positive and the
/// range lies inside the stream. Comparing against the bytes left after offset avoids overflow; for
/// example, a 5000-byte stream rejects offset 4990 with length 20.
/// </summary>
private static byte[] ReadThumbnailFromDirectory(ExifDirectoryBase dir, Stream stream)
{
    if (dir == null || stream == null)
        return null;

    if (!dir.TryGetInt32(TagThumbnailOffset, out var offset) ||
        !dir.TryGetInt32(TagThumbnailLength, out var length) ||
        length <= 0)
        return null;

    if (!stream.CanSeek)
        return null;

    if (offset < 0 || offset > stream.Length || length > stream.Length - offset)
        return null;

    long originalPosition = stream.Position;
    try
    {
        stream.Position = offset;
        // leaveOpen keeps the caller's stream usable after the reader is disposed; the encoding
        // argument does not affect ReadBytes.
        using (var reader = new BinaryReader(stream, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            // ReadBytes returns fewer bytes only at the end of the stream, and a short array falls
            // through to the null return.
            var thumbData = reader.ReadBytes(length);

            if (thumbData.Length == length)
            {
                Log.LogToFile($"从 {dir.Name} 读取到缩略图数据（长度: {length}）", false);
                return thumbData;
            }
        }
    }
    catch (Exception ex)
    {
        Log.LogToFile($"从 {dir.Name} 读取缩略图失败: {ex.Message}", true);
    }
    finally
    {
        // The caller's position is put back whether the bytes were returned or the read threw.
        stream.Position = originalPosition;
    }
    return null;
}


        /// <summary>
        /// Decodes the full RAW image into JPEG bytes no larger than maxSize on either side. The
        /// first read forces the ARW format for every RAW extension routed here, and a
        /// MagickException from it triggers a second, auto-detected read.
        /// </summary>
        private static byte[] GetMagickThumbnail(Stream stream, uint maxSize)
        {
            if (stream == null)
                return null;

            // -1 means no position was saved, so neither the retry nor the finally block touches a
            // non-seekable stream.
            long originalPosition = -1;
            try
            {
                // 保存原始流位置
                if (stream.CanSeek)
                {
                    originalPosition = stream.Position;
                    stream.Position = 0;
                }

                // 创建专用于 RAW 文件的读取设置
                var readSettings = new MagickReadSettings
                {
                    // 明确指定格式为原始格式，避免错误识别
                    Format = MagickFormat.Arw,
                    // 设置适当的密度以获得更好的解码质量
                    Density = new Density(72, 72)
                };

                Log.LogToFile($"使用 Magick.NET 处理 ARW 图像，设置: 格式={readSettings.Format}, 密度={readSettings.Density}", false);

                using (var image = new MagickImage(stream, readSettings))
                {
                    Log.LogToFile($"成功读取 ARW 图像: {image.Width}x{image.Height}, 格式={image.Format}", false);

                    // 按 maxSize 等比缩小图像
                    var geometry = new MagickGeometry(maxSize, maxSize);
                    // Shrinks only images larger than the box and keeps the aspect ratio: a
                    // 6000x4000 image with maxSize 256 becomes about 256x171, while a 200x150
                    // image stays as it is.
                    geometry.FillArea = false;
                    geometry.Greater = true;
                    image.Resize(geometry);

                    Log.LogToFile($"调整图像大小至: {image.Width}x{image.Height}", false);

                    // 设置 JPEG 格式和质量
                    image.Format = MagickFormat.Jpeg;
                    image.Quality = 85; // 提高质量

                    // 较小尺寸（不超过 256）时应用适当的锐化
                    if (maxSize <= 256)
                    {
                        // Sharpening runs after the resize and only for requests of 256 or less.
                        image.UnsharpMask(1.0, 0.5, 0.5, 0.0);
                    }

                    // 转换为字节数组
                    var thumbBytes = image.ToByteArray();
                    Log.LogToFile($"生成 JPEG 缩略图完成，大小: {thumbBytes.Length} 字节", false);

                    return thumbBytes;
                }
            }
            catch (MagickException ex)
            {
                Log.LogToFile($"Magick.NET 处理 ARW 图像时发生错误: {ex.Message}\n{ex.StackTrace}", true);

                // 尝试使用默认设置作为备选方案
                try
                {
                    if (stream.CanSeek && originalPosition >= 0)
                    {
                        // Rewinds to the start, as the first decode did, so this decode starts over
                        // with format detection whatever position the caller passed.
                        stream.Position = 0;
                    }

                    Log.LogToFile("尝试使用默认设置重新读取图像", false);

                    using (var image = new MagickImage(stream))
                    {
                        Log.LogToFile($"使用默认设置读取图像成功: {image.Width}x{image.Height}", false);

                        var geometry = new MagickGeometry(maxSize, maxSize);
                        geometry.FillArea = false;
                        geometry.Greater = true;
                        image.Resize(geometry);

                        image.Format = MagickFormat.Jpeg;
                        // The retry uses JPEG quality 80, against 85 in the first attempt.
                        image.Quality = 80;

                        if (maxSize <= 256)
                        {
                            image.UnsharpMask(1.0, 0.5, 0.5, 0.0);
                        }

                        return image.ToByteArray();
                    }
                }
                catch (Exception fallbackEx)
                {
                    Log.LogToFile($"备选方案也失败了: {fallbackEx.Message}", true);
                }

                return null;
            }
            catch (Exception ex)
            {
                // Exceptions other than MagickException get no second read.
                Log.LogToFile($"处理 ARW 图像时发生未知错误: {ex.Message}\n{ex.StackTrace}", true);
                return null;
            }
            finally
            {
                // 确保总是重置流位置
                if (stream.CanSeek && originalPosition >= 0)
                {
                    try
                    {
                        stream.Position = originalPosition;
                    }
                    catch (Exception ex)
                    {
                        Log.LogToFile($"恢复流位置时出错: {ex.Message}", true);
                    }
                }
            }
        }

    }
}
