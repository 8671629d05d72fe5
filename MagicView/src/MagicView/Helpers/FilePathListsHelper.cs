/*
 * Lists the files of a folder, optionally filtered by extension and searched recursively, and
 * sorts them by name, size, type or one of three dates. Each file is first captured as a
 * FileItemInfo, SortFileItems sorts these in place, and only then do the wrapper methods reduce
 * them to paths. Name ordering and every tie-break use the Windows natural comparison from
 * shlwapi, so 'img2' comes before 'img10'. GetFilesGroupedByFolder reuses the same sorted
 * recursive list and buckets it by parent folder.
 */
using System.Runtime.InteropServices;

namespace MagicView.Helpers
{
    /// <summary>
    /// 文件项信息
    /// </summary>
    public class FileItemInfo
    {
        /// <summary>
        /// Takes a snapshot at construction, so later changes on disk are not seen. Reading Length
        /// throws FileNotFoundException for a file that no longer exists; SortFilePaths filters
        /// with File.Exists before building these.
        /// </summary>
        public FileItemInfo(FileInfo file_info)
        {
            FullPath = file_info.FullName;
            Name = file_info.Name;
            Size = file_info.Length;
            // Lower-cased so that type sorting and extension filters ignore case; '.JPG' and
            // '.jpg' group together.
            Extension = file_info.Extension.ToLower();
            DateModified = file_info.LastWriteTime;
            DateCreated = file_info.CreationTime;
            DateAccessed = file_info.LastAccessTime;
        }

        public string FullPath { get; set; }
        public string Name { get; set; }
        public long Size { get; set; }
        public string Extension { get; set; }
        public DateTime DateModified { get; set; }
        public DateTime DateCreated { get; set; }
        public DateTime DateAccessed { get; set; }
    }

    public static partial class FilePathListsHelper
    {
        /// <summary>
        /// StrCmpLogicalW compares runs of digits by numeric value and ignores case, so 'a9' sorts
        /// before 'a10'; it returns negative, zero or positive like any comparer.
        /// </summary>
        [LibraryImport("shlwapi.dll", StringMarshalling = StringMarshalling.Utf16)]
        internal static partial int StrCmpLogicalW(string psz1, string psz2);

        // Windows 自然排序比较器
        private class NaturalStringComparer : IComparer<string>
        {
            public int Compare(string? x, string? y)
            {
                // Nulls sort before every string and two nulls are equal, so the native call never
                // receives null.
                if (x == null && y == null) return 0;
                if (x == null) return -1;
                if (y == null) return 1;

                return StrCmpLogicalW(x, y);
            }
        }

        // 获取排序后的文件列表
        public static List<string> GetFiles(string folder_path, string[]? file_extensions = null,
            FileSortBy sort_by = FileSortBy.Name, SortOrder sort_order = SortOrder.Ascending,
            SearchOption search_option = SearchOption.TopDirectoryOnly)
        {
            // A projection of GetFileItems to paths; validation, filtering and sorting all happen
            // there.
            return [.. GetFileItems(folder_path, file_extensions, sort_by, sort_order, search_option).Select(f => f.FullPath)];
        }

        // 获取文件信息对象列表
        public static List<FileItemInfo> GetFileItems(string folder_path, string[]? file_extensions = null,
            FileSortBy sort_by = FileSortBy.Name, SortOrder sort_order = SortOrder.Ascending,
            SearchOption search_option = SearchOption.TopDirectoryOnly)
        {
            // Throws ArgumentException for an empty path and DirectoryNotFoundException for a
            // missing one, before any listing.
            ValidateFolderPath(folder_path);

            HashSet<string>? extensions_set = null;
            // An empty extension array is treated like null and returns every file.
            if (file_extensions != null && file_extensions.Length > 0)
            {
                // Entries are normalised to a leading dot and lower case, so 'JPG', '.jpg' and
                // '.Jpg' all become '.jpg'; a file with no extension has an empty Extension and
                // never matches.
                extensions_set = [.. file_extensions.Select(ext =>
                    ext.StartsWith('.') ? ext.ToLower() : "." + ext.ToLower())];
            }

            List<FileItemInfo> fileItems = [];

            try
            {
                DirectoryInfo dir_info = new(folder_path);
                // With AllDirectories the whole tree is read in one call, so one unreadable
                // subfolder makes the call throw and no files are returned.
                FileInfo[] fileInfos = dir_info.GetFiles("*", search_option);

                foreach (var fileInfo in fileInfos)
                {
                    if (extensions_set == null || extensions_set.Contains(fileInfo.Extension.ToLower()))
                    {
                        fileItems.Add(new FileItemInfo(fileInfo));
                    }
                }

                SortFileItems(fileItems, sort_by, sort_order);
            }
            catch (UnauthorizedAccessException ex)
            {
                // Only access errors are rewrapped with the folder path; other IO errors propagate
                // unchanged.
                throw new UnauthorizedAccessException($"没有权限访问文件夹: {folder_path}", ex);
            }

            return fileItems;
        }

        // 按指定扩展名获取文件列表
        public static List<string> GetFilesByExtension(string folder_path, string file_extension,
            FileSortBy sort_by = FileSortBy.Name, SortOrder sort_order = SortOrder.Ascending,
            SearchOption search_option = SearchOption.TopDirectoryOnly)
        {
            return GetFiles(folder_path, [file_extension], sort_by, sort_order, search_option);
        }

        // 获取多个扩展名的文件列表
        public static List<string> GetFilesByExtensions(string folder_path, string[] file_extensions,
            FileSortBy sort_by = FileSortBy.Name, SortOrder sort_order = SortOrder.Ascending,
            SearchOption search_option = SearchOption.TopDirectoryOnly)
        {
            return GetFiles(folder_path, file_extensions, sort_by, sort_order, search_option);
        }

        // 获取所有文件
        public static List<string> GetAllFiles(string folder_path,
            FileSortBy sort_by = FileSortBy.Name, SortOrder sort_order = SortOrder.Ascending,
            SearchOption search_option = SearchOption.TopDirectoryOnly)
        {
            return GetFiles(folder_path, null, sort_by, sort_order, search_option);
        }

        // 获取排序后的文件列表按文件夹分组
        public static Dictionary<string, List<string>> GetFilesGroupedByFolder(string folder_path,
            string[]? file_extensions = null, FileSortBy sort_by = FileSortBy.Name, SortOrder sort_order = SortOrder.Ascending)
        {
            // Always searches recursively, whatever the caller wants, and the files arrive already
            // sorted, so inside each folder they keep the chosen order.
            List<string> files = GetFiles(folder_path, file_extensions, sort_by, sort_order, SearchOption.AllDirectories);
            // Keys are the parent folders exactly as they appear in the listed paths; the pairs
            // are later inserted in natural order of those folders, so 'root\d2' comes before
            // 'root\d10'.
            Dictionary<string, List<string>> groupedFiles = [];

            foreach (var file in files)
            {
                string? folder = Path.GetDirectoryName(file);
                if (folder != null)
                {
                    if (!groupedFiles.ContainsKey(folder))
                        groupedFiles[folder] = [];

                    groupedFiles[folder].Add(file);
                }
            }

            // 按文件夹路径排序
            return groupedFiles
                .OrderBy(kvp => kvp.Key, new NaturalStringComparer())
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
        }

        // 排序文件路径列表方法
        public static List<string> SortFilePaths(List<string> file_paths,
            FileSortBy sort_by = FileSortBy.Name, SortOrder sort_order = SortOrder.Ascending)
        {
            // Null becomes a new empty list, but an empty input list is returned as the same
            // instance, not a copy.
            if (file_paths == null || file_paths.Count == 0)
                return file_paths ?? [];

            // Paths that no longer exist are dropped, and the result uses FileInfo's full path, so
            // relative inputs come back absolute.
            List<FileItemInfo> fileItems = [.. file_paths
                .Where(File.Exists)
                .Select(path => new FileItemInfo(new FileInfo(path)))];

            SortFileItems(fileItems, sort_by, sort_order);

            return [.. fileItems.Select(f => f.FullPath)];
        }

        // 验证文件夹路径
        private static void ValidateFolderPath(string folder_path)
        {
            if (string.IsNullOrWhiteSpace(folder_path))
                throw new ArgumentException("文件夹路径不能为空", nameof(folder_path));

            if (!Directory.Exists(folder_path))
                throw new DirectoryNotFoundException($"文件夹不存在: {folder_path}");
        }

        // 排序文件项列表
        private static void SortFileItems(List<FileItemInfo> file_items, FileSortBy sort_by, SortOrder sort_order)
        {
            // Name sorting uses FullPath, so a recursive listing is ordered by folder first and
            // then by file name. For the other keys, descending reverses only the key; ties stay
            // in ascending natural path order, so two 10-byte files 'b2' and 'b10' keep that order
            // under Size descending. An unknown FileSortBy value falls back to ascending path
            // order and ignores sort_order.
            var sorted = sort_by switch
            {
                FileSortBy.Name => sort_order == SortOrder.Ascending
                    ? file_items.OrderBy(f => f.FullPath, new NaturalStringComparer()).ToList()
                    : file_items.OrderByDescending(f => f.FullPath, new NaturalStringComparer()).ToList(),

                FileSortBy.Size => sort_order == SortOrder.Ascending
                    ? file_items.OrderBy(f => f.Size).ThenBy(f => f.FullPath, new NaturalStringComparer()).ToList()
                    : file_items.OrderByDescending(f => f.Size).ThenBy(f => f.FullPath, new NaturalStringComparer()).ToList(),

                FileSortBy.Type => sort_order == SortOrder.Ascending
                    ? file_items.OrderBy(f => f.Extension).ThenBy(f => f.FullPath, new NaturalStringComparer()).ToList()
                    : file_items.OrderByDescending(f => f.Extension).ThenBy(f => f.FullPath, new NaturalStringComparer()).ToList(),

                FileSortBy.DateModified => sort_order == SortOrder.Ascending
                    ? file_items.OrderBy(f => f.DateModified).ThenBy(f => f.FullPath, new NaturalStringComparer()).ToList()
                    : file_items.OrderByDescending(f => f.DateModified).ThenBy(f => f.FullPath, new NaturalStringComparer()).ToList(),

                FileSortBy.DateCreated => sort_order == SortOrder.Ascending
                    ? file_items.OrderBy(f => f.DateCreated).ThenBy(f => f.FullPath, new NaturalStringComparer()).ToList()
                    : file_items.OrderByDescending(f => f.DateCreated).ThenBy(f => f.FullPath, new NaturalStringComparer()).ToList(),

                FileSortBy.DateAccessed => sort_order == SortOrder.Ascending
                    ? file_items.OrderBy(f => f.DateAccessed).ThenBy(f => f.FullPath, new NaturalStringComparer()).ToList()
                    : file_items.OrderByDescending(f => f.DateAccessed).ThenBy(f => f.FullPath, new NaturalStringComparer()).ToList(),

                _ => file_items.OrderBy(f => f.FullPath, new NaturalStringComparer()).ToList()
            };

            // 更新原始列表的顺序
            file_items.Clear();
            // The sorted copy is written back into the same list instance, so the caller's
            // reference sees the new order without a return value.
            file_items.AddRange(sorted);
        }
    }
}
