/*
 * Deletes files either permanently or through the recycle bin, one at a time or in batches, and
 * can pick the files by predicate, extension or age. The single-file methods report success as a
 * bool and, unless DeleteFile is asked to throw, turn every error into false. The batch methods
 * wrap each path in a FileDeleteResult so that one failure does not hide the others. The filtering
 * methods only build a path array and hand it to DeleteFiles or to the batch MoveToRecycleBin, so
 * their outcomes follow those two. CreateDeletePlan and ExecuteDeletePlan split a preview from the
 * action: the plan lists what exists now, and executing it later deletes by path only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.VisualBasic.FileIO;

namespace MagicView.Helpers
{
    public static class FileDeleteHelper
    {
        /// <summary>
        /// 文件删除结果
        /// </summary>
        public class FileDeleteResult
        {
            /// <summary>
            /// 是否删除成功
            /// </summary>
            public bool Success { get; set; }
            /// <summary>
            /// 文件路径
            /// </summary>
            public string FilePath { get; set; } = string.Empty;
            /// <summary>
            /// 错误信息
            /// </summary>
            public string ErrorMessage { get; set; } = string.Empty;
        }

        /// <summary>
        /// 文件信息
        /// </summary>
        public class FileDeleteInfo
        {
            /// <summary>
            /// 文件路径
            /// </summary>
            public string FilePath { get; set; } = string.Empty;
            /// <summary>
            /// 文件名
            /// </summary>
            public string FileName { get; set; } = string.Empty;
            /// <summary>
            /// 文件大小(字节)
            /// </summary>
            public long FileSize { get; set; }
            /// <summary>
            /// 最后修改时间
            /// </summary>
            public DateTime LastModified { get; set; }
            /// <summary>
            /// 是否只读
            /// </summary>
            public bool IsReadOnly { get; set; }
        }

        /// <summary>
        /// 删除计划
        /// </summary>
        public class FileDeletePlan
        {
            /// <summary>
            /// 需要删除的文件列表
            /// </summary>
            public List<FileDeleteInfo> Files { get; set; } = [];
            /// <summary>
            /// 总文件数
            /// </summary>
            public int FileCount { get; set; }
            /// <summary>
            /// 总大小(字节)
            /// </summary>
            public long TotalSize { get; set; }
            /// <summary>
            /// 错误列表
            /// </summary>
            public List<string> Errors { get; set; } = [];

            /// <summary>
            /// 获取可读的大小描述
            /// </summary>
            public string GetSummary() => $"准备删除 {FileCount} 个文件，总大小：{FormatFileSize(TotalSize)}";
        }

        /// <summary>
        /// 删除文件
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <param name="throwOnError">是否在发生错误时抛出异常</param>
        /// <returns>删除是否成功</returns>
        public static bool DeleteFile(string filePath, bool throwOnError = false)
        {
            // Every failure below ends in the catch, including the two exceptions thrown on
            // purpose for bad input, and it rethrows only when throwOnError is true; otherwise the
            // caller gets false and no reason.
            try
            {
                // An empty or whitespace path fails here before any disk access; with throwOnError
                // it surfaces as ArgumentNullException even when the string itself is not null.
                if (string.IsNullOrWhiteSpace(filePath))
                {
                    if (throwOnError) throw new ArgumentNullException(nameof(filePath), "文件路径不能为空");
                    return false;
                }

                // A missing file counts as failure rather than as already deleted, so deleting the
                // same path twice returns true and then false.
                if (!File.Exists(filePath))
                {
                    if (throwOnError) throw new FileNotFoundException("文件不存在", filePath);
                    return false;
                }

                File.Delete(filePath);
                return true;
            }
            catch
            {
                // A bare throw keeps the original exception and its stack trace, such as an
                // IOException for a file held open by another process.
                if (throwOnError) throw;
                return false;
            }
        }

        /// <summary>
        /// 批量删除文件
        /// </summary>
        /// <param name="filePaths">文件路径数组</param>
        /// <param name="continueOnError">遇到错误时是否继续删除其他文件</param>
        /// <returns>删除结果列表</returns>
        public static List<FileDeleteResult> DeleteFiles(string[] filePaths, bool continueOnError = true)
        {
            // Results keep the input order with one entry per path, duplicates included: the
            // second copy of a repeated path finds the file gone and records '文件不存在'.
            List<FileDeleteResult> results = [];

            foreach (string filePath in filePaths)
            {
                FileDeleteResult result = new() { FilePath = filePath, Success = false };

                try
                {
                    // A missing file is recorded as a failure but is not an exception, so it never
                    // stops the loop even when continueOnError is false; a null path also lands
                    // here because File.Exists returns false for null.
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                        result.Success = true;
                    }
                    else
                    {
                        result.ErrorMessage = "文件不存在";
                    }
                }
                catch (Exception ex)
                {
                    result.ErrorMessage = ex.Message;

                    // 如果设置了遇到错误立即停止
                    if (!continueOnError)
                    {
                        // The failed result is added before rethrowing, but the list is local, so
                        // a caller that catches the exception gets neither this result nor the
                        // earlier ones; files already deleted stay deleted.
                        results.Add(result);
                        throw;
                    }
                }

                results.Add(result);
            }

            return results;
        }

        /// <summary>
        /// 移动到回收站（比直接删除更安全）
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <param name="showDialog">是否显示确认对话框</param>
        /// <returns>是否成功</returns>
        public static bool MoveToRecycleBin(string filePath, bool showDialog = false)
        {
            // Any exception from the delete, including one raised when the user cancels a dialog,
            // becomes false with no message.
            try
            {
                if (!File.Exists(filePath))
                    return false;

                // OnlyErrorDialogs can still show error dialogs, so a call with showDialog false
                // may still wait on the user.
                UIOption ui_option = showDialog ? UIOption.AllDialogs : UIOption.OnlyErrorDialogs;
                FileSystem.DeleteFile(filePath, ui_option, RecycleOption.SendToRecycleBin);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 批量移动到回收站
        /// </summary>
        public static List<FileDeleteResult> MoveToRecycleBin(string[] filePaths, bool showDialog = false)
        {
            // The single-file overload hides the exception, so every failure gets the same fixed
            // message whatever its cause.
            List<FileDeleteResult> results = [];

            foreach (string filePath in filePaths)
            {
                FileDeleteResult result = new()
                {
                    FilePath = filePath,
                    Success = MoveToRecycleBin(filePath, showDialog)
                };

                if (!result.Success)
                {
                    result.ErrorMessage = "移动到回收站失败";
                }

                results.Add(result);
            }

            return results;
        }

        /// <summary>
        /// 安全删除（先移除只读属性再删除）
        /// </summary>
        public static bool ForceDelete(string filePath)
        {
            // Returns false for a missing file, and also for any error while clearing the
            // attribute or deleting.
            try
            {
                if (!File.Exists(filePath))
                    return false;

                FileInfo file_info = new(filePath);

                // 移除只读属性
                if (file_info.IsReadOnly)
                {
                    // File.Delete refuses a read-only file, so the attribute is cleared first; the
                    // setter writes it to disk at once, and if the delete then fails the file
                    // stays writable.
                    file_info.IsReadOnly = false;
                }

                File.Delete(filePath);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 批量强制删除
        /// </summary>
        public static List<FileDeleteResult> ForceDelete(string[] filePaths)
        {
            // One result per path in input order, with a fixed message because ForceDelete reports
            // no cause.
            List<FileDeleteResult> results = [];

            foreach (string filePath in filePaths)
            {
                FileDeleteResult result = new()
                {
                    FilePath = filePath,
                    Success = ForceDelete(filePath)
                };

                if (!result.Success)
                {
                    result.ErrorMessage = "强制删除失败";
                }

                results.Add(result);
            }

            return results;
        }

        /// <summary>
        /// 根据条件删除文件
        /// </summary>
        /// <param name="directory">目录路径</param>
        /// <param name="condition">删除条件函数</param>
        /// <param name="moveToRecycleBin">是否移动到回收站</param>
        /// <returns>删除结果</returns>
        public static List<FileDeleteResult> DeleteFilesByCondition(string directory, Func<FileInfo, bool> condition, bool moveToRecycleBin = false)
        {
            // Only the top level of directory is listed. The condition sees each file's FileInfo;
            // for example, f => f.Length == 0 selects empty files. A missing directory throws
            // here, before anything is deleted.
            string[] filesToDelete = Directory.GetFiles(directory)
                .Select(f => new FileInfo(f))
                .Where(condition)
                .Select(f => f.FullName)
                .ToArray();

            // The batch calls run with their defaults: DeleteFiles continues past errors, and the
            // recycle bin is used without a confirmation dialog.
            return moveToRecycleBin
                ? MoveToRecycleBin(filesToDelete)
                : DeleteFiles(filesToDelete);
        }

        /// <summary>
        /// 删除指定扩展名的文件
        /// </summary>
        /// <param name="directory">目录路径</param>
        /// <param name="extensions">文件扩展名数组</param>
        /// <param name="recursive">是否递归子目录</param>
        /// <param name="moveToRecycleBin">是否移动到回收站</param>
        /// <returns>删除结果</returns>
        public static List<FileDeleteResult> DeleteFilesByExtensions(string directory, string[] extensions, bool recursive = false, bool moveToRecycleBin = false)
        {
            System.IO.SearchOption search_option = recursive ? System.IO.SearchOption.AllDirectories : System.IO.SearchOption.TopDirectoryOnly;
            List<string> filesToDelete = [];

            foreach (string ext in extensions)
            {
                // A leading dot is stripped, so 'jpg' and '.jpg' both give the pattern '*.jpg'.
                string pattern = $"*.{ext.TrimStart('.')}";
                // Each extension is searched separately, so the files come grouped by extension in
                // the order given, not sorted.
                filesToDelete.AddRange(Directory.GetFiles(directory, pattern, search_option));
            }

            // An extension given twice ("jpg" and ".JPG") lists the same files twice; each is kept once.
            return moveToRecycleBin
                ? MoveToRecycleBin([.. filesToDelete.Distinct()])
                : DeleteFiles([.. filesToDelete.Distinct()]);
        }

        /// <summary>
        /// 删除旧文件（保留最近 N 天的文件）
        /// </summary>
        /// <param name="directory">目录路径</param>
        /// <param name="daysOld">多少天前的文件</param>
        /// <param name="extensions">文件扩展名过滤（可选）</param>
        /// <param name="moveToRecycleBin">是否移动到回收站</param>
        /// <returns>删除结果</returns>
        public static List<FileDeleteResult> DeleteOldFiles(string directory, int daysOld, string[]? extensions = null, bool moveToRecycleBin = false)
        {
            // Example: with daysOld 7 at noon today, the cutoff is noon seven days ago, and only
            // files last written before that instant qualify; daysOld 0 takes every file written
            // before now.
            DateTime cutoffDate = DateTime.Now.AddDays(-daysOld);

            // The query is lazy: the directory is listed and filtered only when ToArray runs
            // below, after the optional extension filter has been added.
            IEnumerable<FileInfo> files = Directory.GetFiles(directory, "*.*", System.IO.SearchOption.TopDirectoryOnly)
                .Select(f => new FileInfo(f))
                .Where(f => f.LastWriteTime < cutoffDate);

            // 如果指定了扩展名，进一步过滤
            if (extensions != null && extensions.Length > 0)
            {
                // Both sides are compared without dots and in lower case, so '.PNG' matches
                // 'a.png'; a file with no extension compares as an empty string.
                HashSet<string> extSet = [.. extensions.Select(e => e.TrimStart('.').ToLower())];
                files = files.Where(f => extSet.Contains(f.Extension.TrimStart('.').ToLower()));
            }

            string[] filesToDelete = files.Select(f => f.FullName).ToArray();

            return moveToRecycleBin
                ? MoveToRecycleBin(filesToDelete)
                : DeleteFiles(filesToDelete);
        }

        /// <summary>
        /// 创建删除计划（预览将要删除的文件）
        /// </summary>
        public static FileDeletePlan CreateDeletePlan(string[] filePaths)
        {
            // An empty input gives a plan with no files, zero size and no errors.
            FileDeletePlan plan = new();

            foreach (string filePath in filePaths)
            {
                try
                {
                    // Missing paths are left out silently; only exceptions reach Errors.
                    if (File.Exists(filePath))
                    {
                        FileInfo fileInfo = new(filePath);
                        plan.Files.Add(new FileDeleteInfo
                        {
                            FilePath = filePath,
                            FileName = fileInfo.Name,
                            FileSize = fileInfo.Length,
                            LastModified = fileInfo.LastWriteTime,
                            IsReadOnly = fileInfo.IsReadOnly
                        });
                        // TotalSize sums the lengths read at planning time; for example, 1024 and
                        // 512 bytes give 1536, which GetSummary shows as '1.5 KB'.
                        plan.TotalSize += fileInfo.Length;
                    }
                }
                catch (Exception ex)
                {
                    plan.Errors.Add($"{filePath}: {ex.Message}");
                }
            }

            // FileCount is taken from the list at the end, so it counts only files that made it
            // into the plan.
            plan.FileCount = plan.Files.Count;
            return plan;
        }

        /// <summary>
        /// 执行删除计划
        /// </summary>
        public static List<FileDeleteResult> ExecuteDeletePlan(FileDeletePlan plan, bool moveToRecycleBin = false)
        {
            // Only the paths are taken from the plan and nothing recorded in it is checked again:
            // a file replaced since planning is still deleted, and one removed since then is
            // reported as missing.
            string[] filePaths = [.. plan.Files.Select(f => f.FilePath)];
            return moveToRecycleBin
                ? MoveToRecycleBin(filePaths)
                : DeleteFiles(filePaths);
        }

        /// <summary>
        /// 格式化文件大小
        /// </summary>
        private static string FormatFileSize(long bytes)
        {
            // Units stop at TB, so anything larger stays in TB, for example '2048 TB'.
            string[] sizes = ["B", "KB", "MB", "GB", "TB"];
            double len = bytes;
            int order = 0;

            // Divides by 1024 while the value is at least 1024: 1536 becomes 1.5 with order 1.
            // Values under 1024, including negatives, stay in bytes.
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len /= 1024;
            }

            // The '0.##' format drops trailing zeros, so 1024 prints '1 KB' and 1600 (1.5625)
            // prints '1.56 KB'.
            return $"{len:0.##} {sizes[order]}";
        }
    }
}
