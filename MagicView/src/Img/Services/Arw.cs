/*
 * Pulls an embedded thumbnail or preview image out of a raw image file as raw bytes. The
 * constructor parses the file's metadata directories once with MetadataExtractor and keeps them.
 * Both getters then take a thumbnail offset and length from those directories, reopen the file,
 * seek to the offset and read that many bytes. GetPreviewImage scans every EXIF directory, then
 * the first SubIFD directory, and finally hands over to GetExifThumbnailDirectory. That method
 * tries the thumbnail directory's own offsets before its own per-directory scan. A getter returns
 * the first non-empty read, or null when no source gives bytes.
 */
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using System.Collections.Generic;
using System.IO;
using System.Linq;


namespace Img.Services
{
    public class Arw
    {
        /// <summary>
        /// Kept so each read can reopen the file; no stream stays open between calls.
        /// </summary>
        string ImagePath { get; set; }
        /// <summary>
        /// Filled once in the constructor and only read afterwards, so a file changed on disk is
        /// not parsed again.
        /// </summary>
        IReadOnlyList<MetadataExtractor.Directory> Directories { get; set; }

        public Arw(string imagePath)
        {
            this.ImagePath = imagePath;
            // There is no try here. A missing or unreadable file makes the metadata read throw out
            // of the constructor, while the getters below turn their own failures into null.
            Directories = ImageMetadataReader.ReadMetadata(imagePath);
        }

        // 通过 ExifThumbnailDirectory 获取缩略图
        public byte[] GetExifThumbnailDirectory()
        {
            try
            {
                // Only the first thumbnail directory is used. With none present, the method goes
                // straight to the per-directory search.
                var exifThumbnail = Directories.OfType<ExifThumbnailDirectory>().FirstOrDefault();
                if (exifThumbnail != null)
                {
                    // 方法1：尝试使用AdjustedThumbnailOffset
                    int? offset = exifThumbnail.AdjustedThumbnailOffset;
                    // A missing length tag gives null, and then methods 1 and 2 are skipped and the
                    // per-directory search below is tried.
                    int? length = exifThumbnail.TryGetInt32(ExifThumbnailDirectory.TagThumbnailLength, out var len) ? len : null;

                    // Both values are required and the length must be positive, so a zero or
                    // missing length never opens the file.
                    if (offset != null && length != null && length > 0)
                    {
                        using var stream = File.OpenRead(this.ImagePath);
                        using var reader = new BinaryReader(stream);
                        // Setting Position past the end of the file does not throw; ReadBytes then
                        // returns an empty array, and the Length check lets the next method run. A
                        // negative offset does throw, and the outer catch returns null without
                        // trying methods 2 and 3.
                        stream.Position = offset.Value;
                        // ReadBytes stops at end of file. For example, offset 1000 with length 500
                        // in a 1200-byte file returns 200 bytes, and that still counts as a
                        // result.
                        var thumbnailData = reader.ReadBytes(length.Value);
                        if (thumbnailData != null && thumbnailData.Length > 0)
                        {
                            return thumbnailData;
                        }
                    }

                    // 方法2：直接使用ThumbnailOffset
                    offset = exifThumbnail.TryGetInt32(ExifThumbnailDirectory.TagThumbnailOffset, out var off) ? off : null;
                    if (offset != null && length != null && length > 0)
                    {
                        using var stream = File.OpenRead(this.ImagePath);
                        using var reader = new BinaryReader(stream);
                        stream.Position = offset.Value;
                        var thumbnailData = reader.ReadBytes(length.Value);
                        if (thumbnailData != null && thumbnailData.Length > 0)
                        {
                            return thumbnailData;
                        }
                    }
                }

                // 方法3：逐个尝试从 EXIF 目录获取缩略图数据
                foreach (var directory in Directories)
                {
                    // Other directory kinds are skipped. Directories are tried in the order
                    // ReadMetadata returned them, and the first non-empty read wins.
                    if (directory is ExifDirectoryBase exifDir)
                    {
                        // A failure in one directory, such as a bad offset, is swallowed so the
                        // remaining directories are still tried.
                        try
                        {
                            // 尝试获取缩略图偏移量和长度标签（普通查询不抛异常）
                            if (exifDir.ContainsTag(ExifThumbnailDirectory.TagThumbnailOffset) && exifDir.ContainsTag(ExifThumbnailDirectory.TagThumbnailLength))
                            {
                                // GetInt32 throws when the value cannot be read as an integer;
                                // that lands in the empty catch and moves on to the next
                                // directory.
                                int? offset = exifDir.GetInt32(ExifThumbnailDirectory.TagThumbnailOffset);
                                int? length = exifDir.GetInt32(ExifThumbnailDirectory.TagThumbnailLength);

                                if (offset != null && length != null && length > 0)
                                {
                                    using var stream = File.OpenRead(this.ImagePath);
                                    using var reader = new BinaryReader(stream);
                                    stream.Position = offset.Value;
                                    var thumbnailData = reader.ReadBytes(length.Value);
                                    if (thumbnailData != null && thumbnailData.Length > 0)
                                    {
                                        return thumbnailData;
                                    }
                                }
                            }
                        }
                        catch (System.Exception)
                        {
                        }
                    }
                }

                // Reached when no directory produced bytes, so callers must handle null.
                return null;
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        // 获取预览图（JPEG 格式缩略图）
        public byte[] GetPreviewImage()
        {
            // Any failure outside the per-directory handlers still ends in the thumbnail lookup,
            // through the catch at the bottom.
            try
            {
                // 尝试从 ExifIFD0Directory 获取主 JPEG 缩略图
                foreach (var directory in Directories)
                {
                    // A try for each directory, so one directory with a bad offset or an
                    // unreadable tag does not stop the scan.
                    try
                    {
                        // Uses the same offset and length pair and the same rules as
                        // GetExifThumbnailDirectory: the first EXIF directory with both tags, a
                        // positive length and a non-empty read decides the result.
                        if (directory is ExifDirectoryBase exifDir)
                        {
                            if (exifDir.ContainsTag(ExifThumbnailDirectory.TagThumbnailOffset) && exifDir.ContainsTag(ExifThumbnailDirectory.TagThumbnailLength))
                            {
                                int? offset = exifDir.GetInt32(ExifThumbnailDirectory.TagThumbnailOffset);
                                int? length = exifDir.GetInt32(ExifThumbnailDirectory.TagThumbnailLength);

                                if (offset != null && length != null && length > 0)
                                {
                                    using var stream = File.OpenRead(this.ImagePath);
                                    using var reader = new BinaryReader(stream);
                                    stream.Position = offset.Value;
                                    var thumbnailData = reader.ReadBytes(length.Value);
                                    if (thumbnailData != null && thumbnailData.Length > 0)
                                    {
                                        return thumbnailData;
                                    }
                                }
                            }
                        }
                    }
                    catch (System.Exception)
                    {
                    }
                }

                // 只尝试一次获取 SubIFD 缩略图
                var subifdDir = Directories.OfType<ExifSubIfdDirectory>().FirstOrDefault();
                // Runs only when the loop above found nothing, and reads the first SubIFD
                // directory by the same rules.
                if (subifdDir != null)
                {
                    try
                    {
                        if (subifdDir.ContainsTag(ExifThumbnailDirectory.TagThumbnailOffset) && subifdDir.ContainsTag(ExifThumbnailDirectory.TagThumbnailLength))
                        {
                            int? offset = subifdDir.GetInt32(ExifThumbnailDirectory.TagThumbnailOffset);
                            int? length = subifdDir.GetInt32(ExifThumbnailDirectory.TagThumbnailLength);

                            if (offset != null && length != null && length > 0)
                            {
                                using var stream = File.OpenRead(this.ImagePath);
                                using var reader = new BinaryReader(stream);
                                stream.Position = offset.Value;
                                var thumbnailData = reader.ReadBytes(length.Value);
                                if (thumbnailData != null && thumbnailData.Length > 0)
                                {
                                    return thumbnailData;
                                }
                            }
                        }
                    }
                    catch (System.Exception)
                    {
                    }
                }

                // 最后尝试 EXIF 缩略图
                return GetExifThumbnailDirectory();
            }
            catch (System.Exception)
            {
                // GetExifThumbnailDirectory catches its own exceptions, so this fallback returns
                // bytes or null and does not throw.
                return GetExifThumbnailDirectory();
            }
        }
    }
}
