/*
 * Acts as the Explorer thumbnail COM server. For each requested item, this SharpShell handler
 * copies the item's stream into memory, picks a generator by the file's lower-cased extension, and
 * returns that generator's Bitmap, or null so the shell uses its default. A static constructor
 * installs an AssemblyResolve hook, so dependencies can be found beside this assembly or under its
 * runtimes folders. Logging here goes through a private copy of Log.LogToFile that shares Log's
 * lock and file.
 */
using SharpShell.Helpers;
using SharpShell.SharpThumbnailHandler;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace CustomThumbnailHandler

{
    /// <summary>
    /// The fixed Guid is the COM class identity written at registration, so changing it leaves
    /// existing registrations pointing at a class ID this type no longer has.
    /// </summary>
    [ComVisible(true), Guid("10A36ED9-E94D-CA28-7DAF-7212B133CBB6")]
    public class MyThumbnailHandler : SharpThumbnailHandler
    {
        /// <summary>
        /// Log's own lock, so writes from here and from Log to the same file are serialized
        /// against each other.
        /// </summary>
        static readonly object LogSyncRoot = Log.LogSyncRoot;
        /// <summary>
        /// Runs once per AppDomain before the class is first used, so the resolve hook is in place
        /// before any instance produces a thumbnail.
        /// </summary>
        static MyThumbnailHandler()
        {
            // 托管侧的兜底解析器：在程序集目录及 runtimes 目录中查找依赖
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

        }
   
        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                // Only the simple name before the first comma is used, so the version, culture and
                // key in the request are ignored, and whichever file with that name is found first
                // gets loaded.
                string name = args.Name.Split(',')[0];
                string dll = name + ".dll";

                if (name == "System.Runtime")
                {
                    LogToFile($"[DEBUG] System.Runtime ============ 被请求加载, RequestingAssembly={args.RequestingAssembly?.FullName ?? "null"}", true);
                }

                // Probes this assembly's own directory first, then each runtimes subfolder in the
                // fixed x64, x86, arm64 order, whatever the process architecture. Returning null
                // lets the runtime raise its usual load failure.
                string exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string p1 = Path.Combine(exeDir, dll);
                if (File.Exists(p1))
                {
                    LogToFile($"[DEBUG] 从 {p1} 加载 {name}");
                    return Assembly.LoadFrom(p1);
                }

                string[] RIDs = new[]
                {
                "runtimes/win-x64/native",
                "runtimes/win-x86/native",
                "runtimes/win-arm64/native"
            };

                foreach (var rid in RIDs)
                {
                    string p2 = Path.Combine(exeDir, rid, dll);
                    if (File.Exists(p2))
                    {
                        LogToFile($"[DEBUG] 从 {p2} 加载 {name}");
                        return Assembly.LoadFrom(p2);
                    }
                }

                LogToFile($"[DEBUG] 无法找到程序集: {name}");
                return null;
            }
            catch (Exception ex)
            {
                LogToFile($"[DEBUG] 程序集解析异常: {ex.Message}", true);
                return null;
            }
        }
        /// <summary>
        /// width is the size the shell asks for. The RAW, AVIF and SVG generators receive it as
        /// maxSize, and the default path casts it to int as the longest edge.
        /// </summary>
        protected override Bitmap GetThumbnailImage(uint width)
        {
            Stream stream = null;
            try
            {
                var comStream = SelectedItemStream;
                if (comStream == null)
                {
                    LogToFile("SelectedItemStream 为空", true);
                    return null;
                }

                // 创建新的 MemoryStream 副本来保存数据
                stream = CreateMemoryStreamCopy(comStream);  

                string ext = null;
                // The extension comes from the COM stream's Name; with no name or no extension,
                // the method returns null.
                if (!string.IsNullOrWhiteSpace(comStream.Name))
                    ext = Path.GetExtension(comStream.Name).ToLowerInvariant();

                if (string.IsNullOrWhiteSpace(ext))
                {
                    LogToFile($"无法识别扩展名，使用默认缩略图");
                    return null;
                }

                LogToFile($"处理文件扩展名：{ext}");

                switch (ext)
                {
                    // ✅ Raw 格式
                    case ".arw":
                    case ".cr2":
                    case ".cr3":
                    case ".crw":
                    case ".sr2":   // Sony RAW2
                    case ".srf":   // Sony RAW
                    case ".nef":
                    case ".nrw":
                        return RawThumbnailHelper.GetThumbnail(stream, width);

                    // ✅ AVIF 格式
                    case ".avif":
                        return AvifThumbnailGenerator.GetThumbnail(stream, width);
                    case ".svg":
                        return SvgThumbnailGenerator.GetThumbnail(stream, width);

                    // Any other extension goes to ThumbnailFactory, which returns a 1x1 bitmap
                    // instead of null when decoding fails.
                    default:
                        // ✅ fallback：ImageMagick
                        return ThumbnailFactory.CreateThumbnail(stream, (int)width);
                }
            }
            catch (Exception ex)
            {
                stream?.Dispose();
                LogToFile("缩略图生成异常: " + ex.Message + "\n" + ex.StackTrace, true);
                return null;
            }
            finally
            {
                // 处理完成后释放资源
                stream?.Dispose();
            }
        }
        // 创建 COM 流的独立副本以确保数据在处理期间保持有效
        private Stream CreateMemoryStreamCopy(Stream originalStream)
        {
            // 创建一个新的 MemoryStream 并复制原始流的内容
            var memoryStream = new MemoryStream();

            // 保存原始位置
            long originalPosition = originalStream.Position;

            // 重置原始流位置到开始
            originalStream.Position = 0;

            // 复制数据到新的内存流
            originalStream.CopyTo(memoryStream);

            // 恢复原始流位置
            originalStream.Position = originalPosition;

            // 重置新流位置到开始
            memoryStream.Position = 0;

            return memoryStream;
        }

        /// <summary>
        /// A copy of Log.LogToFile under the same lock, writing to the same desktop file.
        /// </summary>
        private static void LogToFile(string msg, bool isErr = false)
        {
            // Uses the same path, line format and encoding as Log.LogToFile, so lines from both
            // loggers interleave in one file in lock order.
            string logPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                "CustomThumbnailHandler_Diagnostics.txt");
            string line = $"[{DateTime.Now:HH:mm:ss.fff}] {(isErr ? "[ERR] " : "")}{msg}";
            lock (LogSyncRoot)
            {
                // 极简无缓冲写法：每条直接 OpenAppend/Close，避免缓冲丢失与冲突
                using (var stream = new FileStream(logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                using (var sw = new StreamWriter(stream, System.Text.Encoding.Unicode))
                {
                    sw.WriteLine(line);
                }
                Debug.WriteLine(line);
            }
        }
 


    }
}
