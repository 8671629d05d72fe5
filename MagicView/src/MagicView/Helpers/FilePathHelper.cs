/*
 * Opens Windows Explorer with a file selected and, when the file is missing, asks whether to open
 * its folder instead; every failure is shown to the user through ShowError and reported as false.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace MagicView.Helpers
{
    public static class FilePathHelper
    {
        /// <summary>
        /// 打开文件所在的文件夹并选中该文件
        /// </summary>
        /// <param name="filePath">文件完整路径</param>
        /// <returns>操作是否成功</returns>
        public static bool OpenFolderAndSelectFile(string filePath)
        {
            // 1. 输入验证
            if (string.IsNullOrWhiteSpace(filePath))
            {
                ShowError("文件路径不能为空！");
                return false;
            }

            try
            {
                // 2. 规范化路径（处理相对路径、环境变量等）
                string normalizedPath = Path.GetFullPath(filePath);

                // 3. 检查文件是否存在
                if (!File.Exists(normalizedPath))
                {
                    // A No answer returns false without any further message; Yes falls through and
                    // selects the parent folder itself in Explorer.
                    MessageBoxResult result = MessageBox.Show($"文件不存在：{normalizedPath}\n是否仅打开所在文件夹？",
                        "提示", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    if (result == MessageBoxResult.No) return false;

                    // 获取文件所在目录（处理根目录情况）
                    string? directoryPath = Path.GetDirectoryName(normalizedPath);
                    if (string.IsNullOrWhiteSpace(directoryPath) || !Directory.Exists(directoryPath))
                    {
                        ShowError("文件夹路径无效！");
                        return false;
                    }
                    normalizedPath = directoryPath; // 退化为打开文件夹
                }

                // 4. 构建资源管理器参数
                var arguments = $"/select,\"{normalizedPath}\"";

                // 5. 启动资源管理器
                ProcessStartInfo startInfo = new()
                {
                    FileName = "explorer.exe",
                    Arguments = arguments,
                    CreateNoWindow = true,
                    UseShellExecute = true
                };

                // true only means Explorer was launched; it does not confirm that the selection
                // happened.
                Process.Start(startInfo);
                return true;
            }
            catch (Exception ex)
            {
                ShowError($"操作失败：{ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 线程安全的错误提示
        /// </summary>
        private static void ShowError(string message)
        {
            // MessageBox must be shown on the UI thread, so calls from other threads are passed
            // through the application dispatcher and block until the box is closed.
            if (Application.Current.Dispatcher.CheckAccess())
            {
                MessageBox.Show(message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                Application.Current.Dispatcher.Invoke(() =>
                    MessageBox.Show(message, "错误", MessageBoxButton.OK, MessageBoxImage.Error));
            }
        }
    }
}
