/*
 * WPF panel where the user chooses which image extensions get a shell thumbnail handler. A fixed
 * list of extensions appears as checkboxes, initialized from an ini section. UpdateButton_Click
 * compares each box with its last saved state and writes or removes the HKEY_CLASSES_ROOT handler
 * entry only for changed extensions. It starts an elevated registrar with /register when the first
 * box goes on and /unregister when the last goes off. Successful changes are saved to the ini,
 * then Explorer is killed, its caches deleted and Explorer restarted. The Apply and Clear handlers
 * act on every checked extension instead.
 */
using Img.Helpers;
using MagicView.Helpers;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Img.UserContents
{
    public partial class ThumbnailUserControl : UserControl
    {

        /// <summary>
        /// One checkbox row per extension; OldChecked holds the state last persisted to the ini
        /// file, IsChecked the state the user is editing, and their difference drives what
        /// UpdateButton_Click changes.
        /// </summary>
        public class ThumbnailExtensionItem : INotifyPropertyChanged
        {
            public string DisplayName { get; set; } = string.Empty;   // UI 显示
            public string Extension { get; set; } = string.Empty;     // 真实后缀
            /// <summary>
            /// Does not raise PropertyChanged; it is written only when the list is built and after
            /// a successful save.
            /// </summary>
            public bool OldChecked { get; set; }
            private bool _isChecked;
            /// <summary>
            /// Raises PropertyChanged only on a real change, so assigning the same value again does
            /// not notify bindings.
            /// </summary>
            public bool IsChecked
            {
                get => _isChecked;
                set
                {
                    if (_isChecked != value)
                    {
                        _isChecked = value;
                        PropertyChanged?.Invoke(this,
                            new PropertyChangedEventArgs(nameof(IsChecked)));
                    }
                }
            }

            public event PropertyChangedEventHandler? PropertyChanged;
            /// <summary>
            /// Returns the dotted extension, which is the text shown when the item is displayed
            /// without a template.
            /// </summary>
            public override string ToString() => Extension;
        }

        /// <summary>
        /// Every entry is lower-case with a leading dot, as ClearThumbnailHandler requires. An
        /// entry without the dot would make its clear throw, and the callers would log it as a
        /// failure.
        /// </summary>
        private static readonly string[] DefaultExtensions =
        {
                ".dib",
                ".cur",
                ".wdp",
                ".hdp",
                ".jxr",
                ".webp",
                ".svg",
                ".avif",
                ".cr2",
                ".cr3",
                ".crw",
                ".arw",
                ".sr2",
                ".srf",
                ".nef",
                ".nrw",
                ".psd",
                };

        public ObservableCollection<ThumbnailExtensionItem> ExtensionItems { get; }
            = new ObservableCollection<ThumbnailExtensionItem>();

        // 缩略图处理器接口 IID
        private const string ThumbnailHandlerIid = "{e357fccd-a995-4576-b01f-234630154e96}";
        // 注册表所用的 CLSID
        private readonly string handlerClassId;


        /// <summary>
        /// Read while the list is built and written after each update; the section below holds one
        /// boolean key per extension.
        /// </summary>
        IniFileHelper iniConfig = new IniFileHelper();
        private string iniConfigSection = "ThumbnailExtensions";

        public ThumbnailUserControl()
        {

            InitializeComponent();

            // This CLSID is the value written under each extension's ShellEx thumbnail key.
            handlerClassId = "{10A36ED9-E94D-CA28-7DAF-7212B133CBB6}";


            // 确保 XAML 绑定到本实例
            if (DataContext == null)
            {
                // A DataContext set before this point is kept, and the XAML bindings then resolve
                // against it instead of this control.
                DataContext = this;
            }

            // 初始化扩展列表
            InitializeExtensions();

        }
        private void InitializeExtensions()
        {
            // Clearing first means a repeated call rebuilds the list instead of appending
            // duplicates.
            ExtensionItems.Clear();

            foreach (var ext in DefaultExtensions)
            {
                // Same key transformation as the write in UpdateButton_Click; if the two diverge,
                // saved choices stop loading and every box shows unchecked.
                var key = ext.Trim('.').ToUpperInvariant();
                // A missing key reads as false. For example, ".webp" looks up key "WEBP" and
                // starts unchecked when it is absent.
                bool isChecked = iniConfig.ReadBool(iniConfigSection, key, false);

                // IsChecked and OldChecked start equal, so nothing counts as changed until the
                // user toggles a box.
                ExtensionItems.Add(new ThumbnailExtensionItem
                {
                    DisplayName = key,          // 显示时用大写
                    Extension = ext,            // 注册表里用小写带点的
                    IsChecked = isChecked,
                    OldChecked = isChecked
                });
            }
        }

        /// <summary>
        /// 返回两个列表：
        ///   - newlySelected：这次新打钩的
        ///   - removed：这次取消打钩的
        /// </summary>
        private void GetChanges(out List<string> newlySelected,
                                      out List<string> removed)
        {
            newlySelected = new List<string>();
            removed = new List<string>();

            // Example: a box saved unchecked and now checked goes to newlySelected, and one saved
            // checked and now unchecked goes to removed. A box whose two states match goes to
            // neither. Both lists hold the dotted extension.
            foreach (var item in ExtensionItems)
            {
                // 之前没勾，现在勾上 => 新增
                if (!item.OldChecked && item.IsChecked)
                {
                    newlySelected.Add(item.Extension);
                }
                // 之前勾着，现在取消 => 移除
                else if (item.OldChecked && !item.IsChecked)
                {
                    removed.Add(item.Extension);
                }
            }
        }


        /// <summary>
        /// 取消挂载：清除选中扩展名的缩略图 Handler
        /// </summary>
        private void OnClearClick(object sender, RoutedEventArgs e)
        {
            // Works on every checked box, not on the changes since the last save, and leaves the
            // ini and OldChecked untouched.
            var selected = GetSelectedExtensions();
            if (selected.Count == 0)
            {
                LogHelper.AddLog("未选中任何扩展名，跳过清除操作。");
                return;
            }

            // 逐个清除
            foreach (var ext in selected)
            {
                try
                {
                    // A failure for one extension is logged, and the loop continues with the rest.
                    ClearThumbnailHandler(ext);
                    LogHelper.AddLog($"✔ 已清除挂载：{ext}");
                }
                catch (Exception ex)
                {
                    LogHelper.AddLog($"❌ 清除失败 {ext}：{ex.Message}");
                }
            }

            // 清除注册表后，立即刷新缩略图
            KillExplorer();
            // Explorer is stopped before the delete so the cache files are not in use by it; files
            // that still cannot be deleted are skipped.
            ClearThumbnailCache();
            StartExplorer();
        }

        /// <summary>
        /// 清除给定扩展名（如 ".dib"）的 ShellEx 缩略图处理器
        /// </summary>
        private void ClearThumbnailHandler(string ext)
        {
            // Only dotted extensions are accepted; callers catch and log the exception this
            // throws.
            if (!ext.StartsWith("."))
                throw new ArgumentException("扩展名必须以 . 开头", nameof(ext));

            // 1. 删 HKCR\.ext\ShellEx\{e357...}
            using var rk = Registry.ClassesRoot.OpenSubKey(ext, true);
            if (rk != null)
            {
                // Passing false makes a missing ShellEx entry a no-op instead of an error. A
                // missing extension key skips both deletions.
                rk.DeleteSubKeyTree(@"ShellEx\" + ThumbnailHandlerIid, false);

                // 2. 删 HKCR\<ProgID>\ShellEx\{e357...}（如果存在）
                string progId = rk.GetValue(null) as string;
                // The ProgID comes from the extension key's default value, so a handler written
                // under the ProgID is removed too. A ProgID with no key opens as null and is
                // skipped.
                if (!string.IsNullOrWhiteSpace(progId))
                {
                    using var clsRk = Registry.ClassesRoot.OpenSubKey(progId, true);
                    clsRk?.DeleteSubKeyTree(@"ShellEx\" + ThumbnailHandlerIid, false);
                }
            }
        }


        /// <summary>
        /// 点击“注册挂载”：先把选中的写入注册表，再重启 Explorer & 清缓存
        /// </summary>
        private void OnApplyClick(object sender, RoutedEventArgs e)
        {
            // Like OnClearClick, this acts on all checked boxes; it neither runs the registrar nor
            // saves to the ini.
            var selected = GetSelectedExtensions();
            if (selected.Count == 0)
            {
                LogHelper.AddLog("未选中任何扩展名，跳过挂载操作。");
                return;
            }

            foreach (var ext in selected)
            {
                try
                {
                    RegisterThumbnailHandler(ext, handlerClassId);
                    LogHelper.AddLog($"✔ 成功挂载：{ext}");
                }
                catch (Exception ex)
                {
                    LogHelper.AddLog($"❌ 挂载失败 {ext}：{ex.Message}");
                }
            }

            LogHelper.AddLog("✔ 所有挂载完成，正在重启 Explorer …");
            // 立即生效
            KillExplorer();
            ClearThumbnailCache();
            StartExplorer();
        }

        /// <summary> 取所有 IsChecked==true 的扩展名（如 ".jpg"） </summary>
        private List<string> GetSelectedExtensions()
        {
            // The order follows DefaultExtensions, because the list is built in that order.
            return ExtensionItems
                .Where(i => i.IsChecked)
                .Select(i => i.Extension)   // 这里保持真实后缀如 ".jpg"
                .ToList();
        }

        /// <summary> 在注册表里写入缩略图 Handler </summary>
        private void RegisterThumbnailHandler(string ext, string clsid)
        {
            // Writing to HKCR needs rights the process may not have; UpdateButton_Click catches a
            // failure per extension and leaves that extension unsaved.
            using (var rk = Registry.ClassesRoot.CreateSubKey(ext, true))
            {
                // 扩展名下
                using (var sh = rk.CreateSubKey(@"ShellEx\" + ThumbnailHandlerIid, true))
                {
                    // The empty name sets the key's default value to the CLSID. An existing value
                    // is overwritten, so registering twice leaves the same state.
                    sh.SetValue(string.Empty, clsid);
                }
                // ProgID 下
                string progId = rk.GetValue(null) as string;
                // CreateSubKey creates the extension key when it did not exist. Such a new key has
                // no default value, so only the entry at extension level is written.
                if (!string.IsNullOrWhiteSpace(progId))
                {
                    using (var clsRk = Registry.ClassesRoot.CreateSubKey($@"{progId}\ShellEx\{ThumbnailHandlerIid}", true))
                    {
                        clsRk.SetValue(string.Empty, clsid);
                    }
                }
            }
        }

        /// <summary> 手动重启 Explorer </summary>
        private void OnRestartExplorerClick(object sender, RoutedEventArgs e)
        {
            // Only a restart happens here; the caches are not cleared.
            KillExplorer();
            StartExplorer();
            LogHelper.AddLog("✔ Explorer 已重启。");
        }
        /// <summary>杀掉所有 explorer.exe 进程</summary>
        private void KillExplorer()
        {
            // Every process named explorer is killed. A process that already exited or cannot be
            // killed is ignored.
            foreach (var p in Process.GetProcessesByName("explorer"))
            {
                try { p.Kill(); } catch { }
            }
        }
        /// <summary>启动一个新的 explorer.exe（会重新加载注册表里的 Shell 扩展）</summary>
        private void StartExplorer()
        {
            // Started after the registry edits so the new process loads the updated ShellEx
            // entries. A failed start is swallowed and leaves no shell running.
            try { Process.Start("explorer.exe"); } catch { }
        }

        /// <summary>
        /// 删除 Windows 的缩略图／图标缓存文件
        /// 缓存路径：
        ///   %LocalAppData%\Microsoft\Windows\Explorer\thumbcache_*.db
        ///   %LocalAppData%\Microsoft\Windows\Explorer\iconcache_*.db
        /// </summary>
        private void ClearThumbnailCache()
        {
            try
            {
                string cacheDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Microsoft", "Windows", "Explorer");
                // With no Explorer cache folder there is nothing to delete.
                if (!Directory.Exists(cacheDir))
                    return;

                // 删除 thumbcache_*.db
                var diCache = new DirectoryInfo(cacheDir);
                // Each file is deleted on its own, so one locked file does not stop the rest.
                foreach (var file in diCache.GetFiles("thumbcache_*.db"))
                    TryDelete(file);

                // 也可顺带删除 iconcache_*.db （可选）
                foreach (var file in diCache.GetFiles("iconcache_*.db"))
                    TryDelete(file);
            }
            catch { }
        }

        private void TryDelete(FileInfo file)
        {
            try { file.Delete(); }
            catch { }
        }

        private void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            // 计算出本次与原来相比，哪些是“新增”打钩，哪些是“取消”打钩
            GetChanges(out var newlySelected, out var removed);

            // —— 若既没新增也没取消，直接跳过——
            if (newlySelected.Count == 0 && removed.Count == 0)
            {
                LogHelper.AddLog("没有任何扩展状态发生变化，跳过更新。");
                return;
            }

            // —— 只有第一次从「全部未勾选」→「至少勾选一个」时，才真正调用注册器 ——
            bool wasAnyChecked = ExtensionItems.Any(i => i.OldChecked);
            bool isAnyChecked = ExtensionItems.Any(i => i.IsChecked);

            if (!wasAnyChecked && isAnyChecked)
            {
                LogHelper.AddLog("首次启用缩略图 Shell 扩展，正在注册 COM...");
                // The registrar is started without waiting for it, so the registry writes and
                // Explorer restart below go ahead while it may still be running.
                RunRegistrar("/register");
            }
            else if (wasAnyChecked && !isAnyChecked)
            {
                LogHelper.AddLog("所有扩展均被禁用，正在卸载缩略图 Shell 扩展...");
                RunRegistrar("/unregister");
            }
            else
            {
                // 后续在这些扩展间“切换打钩项”时，不用再反复注册/卸载
                LogHelper.AddLog("扩展状态发生变化，但 Shell 扩展已处于注册状态，跳过 COM 注册/卸载。");
            }

            // ——最后，只把“新增的”扩展挂上 CLSID；只把“取消的”扩展对应的 ShellEx\Handler 删掉——
            var failed = new List<string>();
            // Only changed extensions are touched; a box that was checked before and is still
            // checked is not rewritten.
            foreach (var newExt in newlySelected)
            {
                try
                {
                    RegisterThumbnailHandler(newExt, handlerClassId);
                    LogHelper.AddLog($"✔ 挂载成功：{newExt}");
                }
                catch (Exception ex)
                {
                    LogHelper.AddLog($"❌ 挂载失败 {newExt}：{ex.Message}");
                    failed.Add(newExt);
                }
            }
            foreach (var removedExt in removed)
            {
                try
                {
                    ClearThumbnailHandler(removedExt);
                    LogHelper.AddLog($"✔ 已取消挂载：{removedExt}");
                }
                catch (Exception ex)
                {
                    LogHelper.AddLog($"❌ 取消挂载失败 {removedExt}：{ex.Message}");
                    failed.Add(removedExt);
                }
            }

            // Saving skips the extensions whose registry change failed, so the ini keeps what the
            // registry holds and the next click tries them again; for the rest OldChecked is
            // brought in line so the next click computes changes from this point.
            foreach (var item in ExtensionItems)
            {
                if (failed.Contains(item.Extension)) continue;
                iniConfig.WriteValue(iniConfigSection, item.Extension.Trim('.').ToUpperInvariant(), item.IsChecked);
                item.OldChecked = item.IsChecked; // 更新旧状态
            }

            // 刷新 Explorer & 清除缓存
            LogHelper.AddLog("正在重启 Explorer 以刷新缩略图...");
            // Runs even when every change failed, so any click that found changes restarts
            // Explorer.
            KillExplorer();
            ClearThumbnailCache();
            StartExplorer();
        }
        /// <summary>
        /// 以管理员身份调用 ThumbnailRegistrar.exe 注册/卸载 Shell 扩展
        /// args = "/register" 或 "/unregister"
        /// </summary>
        private void RunRegistrar(string args)
        {
            // ThumbnailRegistrar.exe 位于主程序目录下的 ShellExt 子目录
            string registrarPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ShellExt", "ThumbnailRegistrar.exe");
            // If the registrar is missing or not started, the registry edits and Explorer restart
            // still happen afterwards; only the COM step is skipped.
            if (!File.Exists(registrarPath))
            {
                System.Windows.MessageBox.Show(
                    "未找到 ThumbnailRegistrar.exe：\n" + registrarPath,
                    "错误",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            // UseShellExecute must be true for the runas verb to request elevation. The started
            // process is neither awaited nor checked for its exit code.
            var psi = new ProcessStartInfo
            {
                FileName = registrarPath,
                Arguments = args,
                UseShellExecute = true,
                Verb = "runas"  // 强制以管理员执行
            };
            try
            {
                Process.Start(psi);
            }
            catch (Win32Exception ex)
            {
                // Declining the elevation prompt lands here; the COM step is skipped as when the
                // registrar is missing.
                LogHelper.AddLog($"❌ ThumbnailRegistrar.exe 未运行：{ex.Message}");
            }
        }
    }
}
