/*
 * Appends timestamped diagnostic lines to a text file on the current user's desktop and echoes
 * them to the debug output. A shared lock makes concurrent callers write whole lines one at a
 * time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace CustomThumbnailHandler
{
    public static class Log
    {
        /// <summary>
        /// Also taken by MyThumbnailHandler's private logger, which writes to the same file.
        /// </summary>
        internal static readonly object LogSyncRoot = new object();
        public static void LogToFile(string msg, bool isErr = false)
        {
            string logPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                "CustomThumbnailHandler_Diagnostics.txt");
            // Timestamps carry only the time of day, to the millisecond; error lines get an [ERR]
            // prefix.
            string line = $"[{DateTime.Now:HH:mm:ss.fff}] {(isErr ? "[ERR] " : "")}{msg}";
            lock (LogSyncRoot)
            {
                // 极简无缓冲写法：每条直接 OpenAppend/Close，避免缓冲丢失与冲突
                using (var stream = new FileStream(logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                using (var sw = new StreamWriter(stream, Encoding.Unicode))
                {
                    sw.WriteLine(line);
                }
                Debug.WriteLine(line);
            }
        }
    }
}
