/*
 * Turns an AVIF stream into a GDI+ Bitmap in up to three stages. First it looks for an embedded
 * thumbnail, whose offset and length come from the HeicThumbnailDirectory that MetadataExtractor
 * reports. If that yields no bytes, it decodes the whole image with Magick.NET and re-encodes a
 * shrunken JPEG. Finally it decodes whichever byte array it got into a Bitmap. Each stage puts
 * back the stream position it found, so the next stage starts from the same place, and failures
 * are logged through Log.LogToFile and end as null rather than as exceptions.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using ImageMagick;
using MetadataExtractor;
using MetadataExtractor.Formats.Heif;

namespace CustomThumbnailHandler
{
    public static class AvifThumbnailGenerator
    {
        /// <summary>
        /// Tag numbers looked up in the HeicThumbnailDirectory for the thumbnail's byte offset in
        /// the stream and its length in bytes.
        /// </summary>
        private const int HeicThumbnailOffsetTag = 1;
        private const int HeicThumbnailLengthTag = 2;

        /// <summary>
        // 获取 AVIF 文件的缩略图（先尝试 EXIF 提取，再用 ImageMagick fallback）
        /// </summary>
        public static Bitmap GetThumbnail(Stream stream, uint maxSize)
        {
            if (stream == null) return null;

            try
            {
                // 1️⃣ 尝试 MetadataExtractor 提取嵌入缩略图
                // If extraction gives nothing, the stream position is already restored, so the
                // Magick fallback can rewind and read the whole file.
                byte[] thumb = ExtractAvifThumbnail(stream);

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
                // Anything the stages let through is logged with the error flag and falls through
                // to the null return below.
                Log.LogToFile("AVIF: " + ex.Message, true);
            }

            return null;
        }


        /// <summary>
        /// 提取 AVIF 文件中的内嵌缩略图。
        /// </summary>
        /// <param name="stream">输入 AVIF 文件流（必须可读可寻址）。</param>
        /// <returns>缩略图字节数组（JPEG 或 PNG 格式），如无法提取则返回 null。</returns>
        public static byte[] ExtractAvifThumbnail(Stream stream)
        {
            if (stream == null || !stream.CanRead)
            {
                Log.LogToFile("流不能为空且必须可读");
                return null;
            }

            // Seeking is needed both to jump to the thumbnail offset and to put the position back
            // afterward, so a forward-only stream is refused up front.
            if (!stream.CanSeek)
            {
                Log.LogToFile("流必须支持 Seek 操作");
                return null;
            }

            // Saved so the finally block can return the stream to where the caller left it, on
            // success, on every early return and after exceptions.
            long originalPosition = stream.Position;

            try
            {
                // Metadata is parsed from the current position, while the offset it reports is
                // later applied as an absolute Position in this same stream.
                var metadata = ImageMetadataReader.ReadMetadata(stream);

                // 直接读取强类型的 HeicThumbnailDirectory，如果存在的话
                var heicThumbnailDir = metadata.OfType<HeicThumbnailDirectory>().FirstOrDefault();

                if (heicThumbnailDir == null)
                {
                    Log.LogToFile("未找到 AVIF 缩略图目录");
                    return null;
                }

                // Both tags must be present as Int32 values and the length must be positive; a
                // missing tag or a zero or negative length means there is nothing to read.
                if (!heicThumbnailDir.TryGetInt32(HeicThumbnailOffsetTag, out int thumbOffset) ||
                    !heicThumbnailDir.TryGetInt32(HeicThumbnailLengthTag, out int thumbLength) ||
                    thumbLength <= 0)
                {
                    Log.LogToFile("缩略图偏移量或长度无效");
                    return null;
                }

                // The length is compared with the bytes left after the offset instead of adding
                // offset and length, so the check cannot overflow. For example, in a 1000-byte
                // stream, offset 900 with length 200 fails because only 100 bytes remain.
                if (thumbOffset < 0 || thumbOffset > stream.Length || thumbLength > stream.Length - thumbOffset)
                {
                    Log.LogToFile("缩略图偏移量或长度超出文件范围");
                    return null;
                }

                stream.Position = thumbOffset;

                byte[] thumbData = new byte[thumbLength];
                // A single Read call is made, and a short read is treated as failure below rather
                // than retried.
                int bytesRead = stream.Read(thumbData, 0, thumbLength);

                if (bytesRead != thumbLength)
                {
                    Log.LogToFile($"缩略图数据不完整，预期 {thumbLength} 字节，实际读取 {bytesRead} 字节");
                    return null;
                }

                Log.LogToFile($"成功提取 AVIF 缩略图，大小: {thumbLength} 字节");
                return thumbData;
            }
            catch (Exception ex)
            {
                Log.LogToFile("提取 AVIF 缩略图失败：" + ex.Message, true);
                return null;
            }
            finally
            {
                // Restoring the position is itself guarded, so an error here is logged instead of
                // replacing the method's return value with an exception.
                try
                {
                    stream.Position = originalPosition;
                }
                catch (Exception ex)
                {
                    Log.LogToFile("恢复流位置时出错：" + ex.Message, true);
                }
            }
        }

        /// <summary>
        /// Decodes the whole stream with Magick.NET, shrinks it to fit a maxSize square and
        /// re-encodes it as JPEG bytes. Returns null when both the forced-AVIF read and the
        /// auto-detected retry fail.
        /// </summary>
        private static byte[] GetMagickThumbnail(Stream stream, uint maxSize)
        {
            if (stream == null)
                return null;

            // -1 marks that no position was saved, which is the case for non-seekable streams; the
            // retry and the finally block only reposition when it is zero or more.
            long originalPosition = -1;
            try
            {
                // 保存原始流位置
                if (stream.CanSeek)
                {
                    originalPosition = stream.Position;
                    // 对于 AVIF 文件，重置位置以确保从头开始读取
                    stream.Position = 0;
                }

                // 创建专用于 AVIF 文件的读取设置
                var readSettings = new MagickReadSettings
                {
                    // 明确指定格式为 AVIF
                    Format = MagickFormat.Avif,
                    // 设置适当的密度以获得更好的解码质量
                    Density = new Density(72, 72)
                };

                Log.LogToFile($"使用 Magick.NET 处理 AVIF 图像，设置: 格式={readSettings.Format}, 密度={readSettings.Density}", false);

                using (var image = new MagickImage(stream, readSettings))
                {
                    Log.LogToFile($"成功读取 AVIF 图像: {image.Width}x{image.Height}, 格式={image.Format}", false);

                    // 按 maxSize 等比缩小图像（保持宽高比）
                    var geometry = new MagickGeometry(maxSize, maxSize);
                    // FillArea false keeps the whole image inside the box, and Greater limits
                    // resizing to images larger than it. So a 4000x3000 image with maxSize 256
                    // becomes 256x192, while a 200x100 image is left as is.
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
                        // Sharpening runs after the resize, on the already reduced pixels, and
                        // only for requested sizes of 256 or less.
                        image.UnsharpMask(1.0, 0.5, 0.5,0.0);
                    }

                    // 转换为字节数组
                    var thumbBytes = image.ToByteArray();
                    Log.LogToFile($"生成 JPEG 缩略图完成，大小: {thumbBytes.Length} 字节", false);

                    return thumbBytes;
                }
            }
            catch (MagickException ex)
            {
                // A MagickException from the forced-AVIF read, resize or encode leads to one more
                // attempt without read settings, letting Magick.NET detect the format itself.
                Log.LogToFile($"Magick.NET 处理 AVIF 图像时发生错误: {ex.Message}\n{ex.StackTrace}", true);

                // 尝试使用默认设置作为备选方案
                try
                {
                    if (stream.CanSeek && originalPosition >= 0)
                    {
                        // Goes back to the position saved before the first attempt moved to 0, so
                        // the retry reads from where the caller had the stream.
                        stream.Position = originalPosition;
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
                        // The retry encodes with quality 80 instead of 85; resizing and sharpening
                        // otherwise match the first attempt.
                        image.Quality = 80;

                        if (maxSize <= 256)
                        {
                            image.UnsharpMask(1.0, 0.5, 0.5,0);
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
                // Exceptions other than MagickException get no retry.
                Log.LogToFile($"处理 AVIF 图像时发生未知错误: {ex.Message}\n{ex.StackTrace}", true);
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

    
        /// <summary>
        /// Decodes encoded image bytes into a Bitmap whose pixels no longer depend on the input
        /// stream; returns null after logging when decoding fails.
        /// </summary>
        private static Bitmap CreateBitmapFromStream(Stream stream)
        {
            if (stream == null)
                return null;

            try
            {
                // Rewinding makes the whole stream get decoded even if the caller left it partway
                // through.
                if (stream.CanSeek)
                    stream.Position = 0;

                // 拷贝到内存流确保线程安全
                using (var ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    ms.Position = 0;

                    using (var decoded = new Bitmap(ms))
                    {
                        // A GDI+ Bitmap built from a stream needs that stream for its whole
                        // lifetime, so a copy is drawn from the decoded image before the using
                        // block disposes ms.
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
    }
}
