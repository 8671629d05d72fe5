/*
 * Turns byte counts into short text in steps of 1024: FormatSize always shows two decimals, while
 * FormatSizeWindows shows small sizes as whole bytes and rounds larger ones by magnitude.
 */
namespace MagicView.Helpers
{
    /// <summary>
    /// 文件大小格式化工具类
    /// </summary>
    public static class FileSizeFormatter
    {
        // 常量定义，避免硬编码
        private static readonly string[] size_units = ["B", "KB", "MB", "GB", "TB", "PB"];

        /// <summary>
        /// 格式化文件大小为可读字符串
        /// </summary>
        /// <param name="bytes">文件大小（字节）</param>
        /// <returns>格式化后的字符串，如 "1.50 MB"</returns>
        /// <example>
        /// FormatSize(1024) => "1.00 KB"
        /// FormatSize(1536) => "1.50 KB"
        /// FormatSize(1048576) => "1.00 MB"
        /// </example>
        public static string FormatSize(long bytes)
        {
            // Without this check zero would print as '0.00 B'; negative counts skip the loop and
            // keep two decimals, so -5 gives '-5.00 B'.
            if (bytes == 0)
                return "0 B";

            int unit_index = 0;
            double size = bytes;

            // 只在已知数据集合中查找单位，避免越界
            while (size >= 1024 && unit_index < size_units.Length - 1)
            {
                size /= 1024;
                unit_index++;
            }

            return $"{size:F2} {size_units[unit_index]}";
        }

        /// <summary>
        /// 根据windows的标准样式格式化文件大小
        /// </summary>
        public static string FormatSizeWindows(long bytes)
        {
            if (bytes == 0)
                return "0 字节";

            // Sizes under 1 KB are whole bytes with the current culture's group separators.
            if (bytes < 1024)
                return $"{bytes:N0} 字节";

            int unitIndex = 0;
            double size = bytes;

            while (size >= 1024 && unitIndex < size_units.Length - 1)
            {
                size /= 1024;
                unitIndex++;
            }

            // 小于 10 时保留 2 位小数，否则取整
            string format = size < 10 ? "F2" : "F0";
            // Example: 5000 bytes is about 4.88 KB, so 'F2' gives '4.88 KB'; 20480 bytes is 20 KB,
            // giving '20 KB'; values just under 1 MB can round to '1024 KB'.
            return $"{size.ToString(format)} {size_units[unitIndex]}";
        }
    }
}
