using System;
using System.Collections.Generic;
using System.Linq;

namespace MagicView.Helpers
{
    /// <summary>
    /// Static lists of lowercase, dot-prefixed extensions grouped by decoder family; lookups
    /// elsewhere compare exactly, so new entries must be lowercase and include the leading dot.
    /// </summary>
    public static class ImageFormatHelper
    {
        /// <summary>
        /// 专业相机 RAW 文件格式
        /// </summary>
        public static readonly IReadOnlyList<string> CameraImageFormats = new List<string>
    {
        ".raf",   // Fuji 富士
        ".cr2",   // Canon 佳能
        ".cr3",   // Canon 佳能
        ".crw",   // Canon 佳能

        ".arw",   // Sony 索尼
        ".sr2",   // Sony Sony RAW格式
        ".srf",   // Sony 索尼
        ".nef",   // Nikon 尼康
        ".nrw",   // Nikon 尼康
        ".rw2",   // Panasonic 松下
        ".dng"    // DNG 开放格式
    }.AsReadOnly();

        /// <summary>
        /// 常见图片格式
        /// </summary>
        public static readonly IReadOnlyList<string> RegularImageFormats = new List<string>
    {
        ".bmp",   // BMP 位图
        ".dib",   // BMP 位图

        ".jpg",   // JPEG 图片
        ".jpeg",  // JPEG 图片
        ".jfif",  // JPEG 图片

        ".png",   // PNG 图片
        ".gif",   // GIF 图片
        ".tiff",  // TIFF 图片
        ".tif",   // TIFF 图片

        ".ico",   // ICO 图标
        ".cur",   // CUR 光标
        ".wdp",   // JPEG XR / HD Photo
        ".hdp",   // JPEG XR 变体
        ".jxr",   // JPEG XR
         ".heif",  // HEIC/HEIF 图片
        ".hif",   // HEIF
        ".heic",  // HEIC
        ".avif"   // AVIF 图片格式
    }.AsReadOnly();

        /// <summary>
        /// 网页常用格式
        /// </summary>
        public static readonly IReadOnlyList<string> WebImageFormats = new List<string>
    {
        ".webp",      // WebP 图片
        ".svg"        // SVG 图片
    }.AsReadOnly();

        /// <summary>
        /// PS/Ai 设计格式
        /// </summary>
        public static readonly IReadOnlyList<string> DesignImageFormats = new List<string>
    {
        ".psd",       // Photoshop 文档
        ".ai",        // Illustrator 文档
        ".emf",       // EMF 矢量图
        ".eps",       // EPS 矢量图
        ".psb"        // 大尺寸 PSD
    }.AsReadOnly();

        /// <summary>
        /// 其他图片格式
        /// </summary>
        public static readonly IReadOnlyList<string> OtherImageFormats = new List<string>
    {
        ".tga"        // Targa 图片
    }.AsReadOnly();

        /// <summary>
        /// 支持的全部格式
        /// </summary>
        public static readonly IReadOnlyList<string> AllSupportedImageFormats = new List<string>(
    CameraImageFormats
        .Concat(RegularImageFormats)
        .Concat(WebImageFormats)
        .Concat(DesignImageFormats)
        .Concat(OtherImageFormats)
        .Distinct()
).AsReadOnly();

        /// <summary>
        /// 获取所有支持的图片格式
        /// </summary>
        public static string[] GetAllFormats()
        {
            // The null-coalescing fallback cannot trigger because the field is initialised
            // statically; each call returns a fresh array the caller may modify.
            return AllSupportedImageFormats?.ToArray() ?? Array.Empty<string>();
        }

        /// <summary>
        /// 判断是否为相机raw格式
        /// </summary>
        public static bool IsCameraFormat(string input)
        {
            // Null, empty or whitespace-only input is never a camera format.
            if (string.IsNullOrWhiteSpace(input))
                return false;

            // 如果不是完整扩展名，保持兼容
            var ext = System.IO.Path.GetExtension(input);
            // A bare extension such as "cr2" has no dot, so GetExtension returns empty and the dot
            // is prefixed; "CR2" becomes ".cr2" after lowering.
            if (string.IsNullOrEmpty(ext))
                ext = "." + input.Trim();

            // The list holds lowercase entries and Contains is case-sensitive, so ".NEF" would
            // otherwise miss.
            ext = ext.ToLower();

            return CameraImageFormats.Contains(ext);
        }
    }
}
