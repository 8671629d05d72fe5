/*
 * Registers this program as the opener for image file extensions in the Windows registry and
 * removes that registration again. Each extension gets its own ProgID, such as
 * "MagicView.png.File", under HKEY_CLASSES_ROOT with a description, an icon and an open command.
 * The extension's default value is pointed at that ProgID, and any opener it displaces is saved so
 * that unassociation can put it back. The per-user FileExts entry for the extension is adjusted
 * alongside: its UserChoice subkey is deleted, and the ProgID is added to or removed from
 * OpenWithProgids. The batch methods loop over a list of extensions, combine the per-extension
 * results into one flag and send a single shell association-changed notification at the end.
 */
using System.Diagnostics;
using Microsoft.Win32;
using System.IO;
using System.Runtime.InteropServices;

namespace Img.Helpers;
/// <summary>
/// 文件关联辅助类，提供将程序关联到图片文件类型的功能，并在系统中注册相关的文件类型和打开方式。
/// </summary>
public class FileAssociationHelper
{
    #region 常量定义

    /// <summary>
    /// 应用程序名称常量（用于注册表注册）
    /// </summary>
    private const string AppName = "MagicView";

    /// <summary>
    /// 文件类型描述常量（显示在文件类型列表中）
    /// </summary>
    private const string FileTypeDesc = "图片文件(MagicView)";

    /// <summary>
    /// 文件类型图标索引常量（使用EXE第一个图标）
    /// </summary>
    private const int IconIndex = 0;

    /// <summary>
    /// 扩展名键下保存被本程序替换的原打开方式（取消关联时恢复）
    /// </summary>
    private const string PreviousProgIdValue = AppName + ".PreviousProgId";

    #endregion

    /// <summary>
    /// 当前程序可执行文件的完整路径。
    /// </summary>
    private static readonly string AppPath =
Process.GetCurrentProcess().MainModule?.FileName
        ?? Path.Combine(AppContext.BaseDirectory, "MagicView.exe");
    #region Windows API 声明（通知系统刷新）

    /// <summary>
    /// 用于通知Windows资源管理器刷新文件类型关联信息
    /// </summary>
    [DllImport("shell32.dll", SetLastError = true)] private static extern void SHChangeNotify(uint wEventId, uint uFlags, nint dwItem1, nint dwItem2);

    /// <summary>
    /// SHChangeNotify事件ID：文件类型关联已更改
    /// </summary>
    private const uint SHCNE_ASSOCCHANGED = 0x08000000;

    /// <summary>
    /// SHChangeNotify标志：无属性
    /// </summary>
    private const uint SHCNF_IDLIST = 0x0000;

    #endregion
    /// <summary>
    /// 一键关联所有格式
    /// </summary>
    /// <param name="formats">扩展名列表</param>
    /// <returns>true=全部关联成功，false=至少一个失败</returns>
    public static bool AssociateAllFormats(string[] formats)
    {
        // Only a missing executable stops the batch early; a failing extension sets allSuccess to
        // false, but the loop still goes on to the remaining extensions.
        try
        {
            // The open command written for every extension embeds AppPath, so registering with a
            // path that does not exist would give commands that cannot start anything.
            if (!File.Exists(AppPath))
            {
                LogHelper.AddLog($"错误：程序路径不存在 -> {AppPath}");
                return false;
            }

            bool allSuccess = true;
            foreach (var ext in formats)
            {
                // AssociateSingleFormat catches its own exceptions and reports them as false, so
                // one bad extension does not abort the loop.
                var result = AssociateSingleFormat(ext);
                LogHelper.AddLog($"{ext} 关联结果：{result}");
                if (!result) allSuccess = false;
            }

            // One notification after all the writes lets the shell refresh icons and openers once
            // rather than per extension; with SHCNF_IDLIST both item pointers are passed as zero.
            SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, nint.Zero, nint.Zero);
            LogHelper.AddLog(allSuccess ? "所有格式关联成功！" : "部分格式关联失败，请查看上方日志。");
            return allSuccess;
        }
        catch (UnauthorizedAccessException ex)
        {
            LogHelper.AddLog($"权限不足：{ex.Message} -> 建议首次以管理员身份运行");
            return false;
        }
        catch (Exception ex)
        {
            LogHelper.AddLog($"关联失败：{ex}");
            return false;
        }
    }

    /// <summary>
    /// 关联单个扩展名
    /// </summary>
    /// <param name="extension">扩展名（带点）</param>
    /// <returns>true=成功，false=失败</returns>
    private static bool AssociateSingleFormat(string extension)
    {
        // A blank entry returns false, which marks the whole batch as partly failed. "png" and
        // ".png" both become the key ".png" with the ProgID "MagicView.png.File".
        if (string.IsNullOrWhiteSpace(extension)) return false;
        if (!extension.StartsWith('.')) extension = "." + extension;
        string progId = $"{AppName}.{extension.TrimStart('.')}.File";

        try
        {
            // 1. 注册扩展名到 ProgID 的映射
            using (var extKey = Registry.ClassesRoot.CreateSubKey(extension, RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                // CreateSubKey opens the key if it exists and creates it otherwise; a null result
                // stops this extension before any value is written.
                if (extKey is null)
                {
                    LogHelper.AddLog($"创建注册表键失败：HKCR\\{extension}");
                    return false;
                }
                // The empty name is the key's default value; it points the extension at the ProgID
                // written below, so the ProgID must exist for the link to do anything. The opener it
                // replaces is kept beside it, so that unassociating restores it.
                if (extKey.GetValue("") is string previous && previous.Length > 0 && previous != progId)
                    extKey.SetValue(PreviousProgIdValue, previous);
                // The previous-value check above skips saving when the default already names this
                // ProgID, so associating twice keeps the opener saved the first time rather than
                // saving the program's own ProgID.
                extKey.SetValue("", progId);
            }

            // 2. 注册 ProgID（文件类型描述、图标和打开命令）
            using (var progIdKey = Registry.ClassesRoot.CreateSubKey(progId, RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                if (progIdKey is null)
                {
                    LogHelper.AddLog($"创建注册表键失败：HKCR\\{progId}");
                    return false;
                }

                // The ProgID's default value is the type description that the shell shows for
                // these files.
                progIdKey.SetValue("", FileTypeDesc);


                // 图标
                using (var iconKey = progIdKey.CreateSubKey("DefaultIcon", RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    // GetIconSpec gives either the path of a per-format .ico file or an
                    // "executable,index" pair; if the DefaultIcon key cannot be created, the icon
                    // is skipped without failing the extension.
                    string iconValue = GetIconSpec(extension);
                    LogHelper.AddLog(iconValue);
                    iconKey?.SetValue("", iconValue);
                }

                // 打开命令
                using var commandKey = progIdKey.CreateSubKey(@"shell\open\command", RegistryKeyPermissionCheck.ReadWriteSubTree);
                // By this point the extension's default value already names the ProgID; a missing
                // command key is reported as a failure for this extension.
                if (commandKey is null)
                {
                    LogHelper.AddLog($"创建打开命令失败：HKCR\\{progId}\\shell\\open\\command");
                    return false;
                }
                // Quoting both the executable path and %1 keeps paths with spaces as single
                // arguments; the shell replaces %1 with the path of the file being opened.
                commandKey.SetValue("", $"\"{AppPath}\" \"%1\"");
            }

            // 同步到当前用户的 OpenWith 列表（避免 Windows 的默认关联缓存覆盖）
            EnsureUserOpenWith(extension, progId);

            // EnsureUserOpenWith swallows its own errors, so the result reflects only the HKCR
            // writes.
            return true;
        }
        catch (Exception ex)
        {
            LogHelper.AddLog($"扩展名 {extension} 关联异常：{ex}");
            return false;
        }
    }
    /// <summary>
    /// 确保当前用户的 OpenWith 列表包含本程序的 ProgID
    /// </summary>
    /// <param name="extension">扩展名（带点）</param>
    /// <param name="progId">ProgID 标识</param>
    private static void EnsureUserOpenWith(string extension, string progId)
    {
        try
        {
            // This is the per-user FileExts entry for the extension; CreateSubKey creates it if it
            // does not exist yet.
            string userChoiceKeyPath = $@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\{extension}";
            using var key = Registry.CurrentUser.CreateSubKey(userChoiceKeyPath, RegistryKeyPermissionCheck.ReadWriteSubTree);
            if (key is null) return;
            // Deleting UserChoice drops the user's recorded default for this extension, so that
            // choice no longer overrides the HKCR default set above; a failed delete is ignored.
            try { key.DeleteSubKey("UserChoice", throwOnMissingSubKey: false); } catch (Exception) { }
            using var openWith = key.CreateSubKey("OpenWithProgids", RegistryKeyPermissionCheck.ReadWriteSubTree);
            // The ProgID is stored as a value name with an empty string as its data; adding it
            // again just overwrites the same value.
            openWith?.SetValue(progId, string.Empty);
        }
        catch (Exception)
        {
        }
    }
    /// <summary>
    /// 一键关联所有格式（优先通过 SetUserFTA 设置默认程序）
    /// </summary>
    /// <param name="formats">扩展名列表</param>
    /// <returns>true=全部关联成功，false=至少一个失败</returns>
    public static bool AssociateAllFormatsBySetUserFta(string[] formats)
    {
        try
        {
            if (!File.Exists(AppPath))
            {
                LogHelper.AddLog($"错误：程序路径不存在 -> {AppPath}");
                return false;
            }

            // Because of the short-circuit in the condition below, the helper runs only for an
            // extension whose ProgID was registered successfully; either step failing clears ok.
            bool ok = true;
            foreach (var ext in formats)
            {
                // Here blank entries are skipped and do not count as failures, whereas
                // AssociateAllFormats passes them to AssociateSingleFormat, which returns false.
                if (string.IsNullOrWhiteSpace(ext)) continue;
                string dot = ext.StartsWith('.') ? ext : "." + ext;
                // The ProgID is built the same way as in AssociateSingleFormat, so the helper
                // targets the key just written: "jpg" becomes ".jpg" and "MagicView.jpg.File".
                string progId = $"{AppName}.{dot.TrimStart('.')}.File";

                // 先确保 ProgID 已注册；未注册成功则不把默认程序指向它
                if (!AssociateSingleFormat(dot) || !RunSetUserFta(dot, progId))
                    ok = false;
            }

            // A single notification is sent after every extension has been handled, as in
            // AssociateAllFormats.
            SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, nint.Zero, nint.Zero);
            return ok;
        }
        catch (Exception ex)
        {
            // Unlike AssociateAllFormats, this path logs no per-extension results, only an
            // unexpected exception.
            LogHelper.AddLog($"AssociateAllFormatsBySetUserFta 失败：{ex}");
            return false;
        }
    }
    /// <summary>
    /// 调用 SetUserFTA 设置指定扩展名的默认打开程序
    /// </summary>
    /// <param name="extension">扩展名（带点）</param>
    /// <param name="progId">ProgID 标识</param>
    /// <returns>true=成功，false=失败</returns>
    private static bool RunSetUserFta(string extension, string progId)
    {
        try
        {
            // The helper is looked for in the Resources subfolder first and then beside the
            // executable; if neither exists the extension counts as failed.
            string appDir = Path.GetDirectoryName(AppPath) ??
AppContext.BaseDirectory;
            string exe = Path.Combine(appDir, "Resources", "SetUserFTA.exe");
            if (!File.Exists(exe))
                exe = Path.Combine(appDir, "SetUserFTA.exe");
            if (!File.Exists(exe)) return false;

            // The arguments are the extension and the ProgID separated by a space, for example
            // ".png MagicView.png.File"; with UseShellExecute off, CreateNoWindow suppresses a
            // console window.
            var psi = new ProcessStartInfo
            {
                FileName = exe,
                Arguments = $"{extension} {progId}",
                WorkingDirectory = Path.GetDirectoryName(exe),
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var p = Process.Start(psi);
            if (p is null) return false;
            // The caller blocks until the helper exits, one process per extension in turn, and
            // only exit code 0 counts as success.
            p.WaitForExit();
            return p.ExitCode == 0;
        }
        catch (Exception)
        {
            // Any failure to start or run the helper is reported as false.
            return false;
        }
    }

    /// <summary>
    /// 取消关联所有格式（移除注册表中关联的文件类型和打开方式）
    /// </summary>
    /// <returns>true=全部取消成功，false=至少有一个失败</returns>
    public static bool UnassociateAllFormats(string[] formats)
    {
        try
        {
            bool allSuccess = true;
            foreach (var ext in formats)
            {
                // Each call handles its own exceptions, so every extension is attempted even after
                // a failure.
                var result = UnassociateSingleFormat(ext);
                LogHelper.AddLog($"{ext} 取消关联结果：{result}");
                if (!result) allSuccess = false;
            }

            // As with association, a single refresh notification follows all the removals.
            SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, nint.Zero, nint.Zero);
            LogHelper.AddLog(allSuccess ? "所有格式取消关联成功！" : "部分格式取消关联失败，请查看上方日志。");
            return allSuccess;
        }
        catch (Exception ex)
        {
            LogHelper.AddLog($"取消关联失败：{ex}");
            return false;
        }
    }

    /// <summary>
    /// 取消关联单个扩展名
    /// </summary>
    /// <param name="extension">扩展名（带点）</param>
    /// <returns>true=成功，false=失败</returns>
    private static bool UnassociateSingleFormat(string extension)
    {
        // The same normalization as in association makes the computed ProgID match the one that
        // was created.
        if (string.IsNullOrWhiteSpace(extension)) return false;
        if (!extension.StartsWith('.')) extension = "." + extension;
        string progId = $"{AppName}.{extension.TrimStart('.')}.File";

        bool ok = true;
        try
        {
            // 先检查当前关联是否属于本程序
            try
            {
                // The extension's opener is reset only when its default value still names this
                // program's ProgID, so an opener chosen later by another program is kept. The key
                // itself stays, with its content type, perceived type and other programs' entries.
                using var extKey = Registry.ClassesRoot.OpenSubKey(extension, false);
                if (extKey is not null)
                {
                    // The default value is compared to the ProgID by exact string equality.
                    string current = extKey.GetValue("")?.ToString();
                    if (current == progId)
                    {
                        // The key is reopened writable only when a change is needed, because the
                        // first handle was opened read-only.
                        using var writableKey = Registry.ClassesRoot.OpenSubKey(extension, true);
                        // The opener replaced at association is put back; without one the default
                        // value is removed.
                        if (writableKey.GetValue(PreviousProgIdValue) is string previous)
                            writableKey.SetValue("", previous);
                        else
                            writableKey.DeleteValue("", false);
                        // The saved opener is removed in both branches, so a later association
                        // saves a fresh one; a missing value does not throw.
                        writableKey.DeleteValue(PreviousProgIdValue, false);
                        LogHelper.AddLog($"已恢复注册表键：HKCR\\{extension}");
                    }
                    else
                    {
                        // An extension whose default names another program is left untouched, but
                        // its ProgID is still removed below.
                        LogHelper.AddLog($"{extension} 当前关联的不是 MagicView，跳过删除");
                    }
                }
            }
            catch (Exception)
            {
                // 删除单个键失败时继续删除 ProgID 等，但结果记为失败
                ok = false;
            }

            // 删除 ProgID
            try
            {
                // The ProgID is removed together with its DefaultIcon and shell\open\command
                // subkeys; passing false means a key that is already gone raises no error.
                Registry.ClassesRoot.DeleteSubKeyTree(progId, false);
                LogHelper.AddLog($"已删除注册表键：HKCR\\{progId}");
            }
            catch (Exception)
            {
                ok = false;
            }

            // CleanUserFileExts swallows its own errors, so it never changes ok.
            CleanUserFileExts(extension, progId);

            // A failure in either inner block does not stop the other steps, but the result
            // reports it.
            return ok;
        }
        catch (Exception ex)
        {
            LogHelper.AddLog($"扩展名 {extension} 取消关联异常：{ex}");
            return false;
        }
    }

    /// <summary>
    /// 清理当前用户的 OpenWith/UserChoice 中的本程序关联
    /// </summary>
    /// <param name="extension">扩展名（带点）</param>
    /// <param name="progId">ProgID 标识</param>
    private static void CleanUserFileExts(string extension, string progId)
    {
        try
        {
            string userChoiceKeyPath = $@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\{extension}";
            // The key is opened rather than created: if there is no per-user entry, there is
            // nothing to clean.
            using var key = Registry.CurrentUser.OpenSubKey(userChoiceKeyPath, true);
            if (key is null) return;

            // 先删 UserChoice（若存在）
            try { key.DeleteSubKey("UserChoice", throwOnMissingSubKey: false); } catch (Exception) { }

            // 再删 OpenWith 的列表中本程序的项（并保留其他程序的记录）
            try
            {
                using var openWith = key.OpenSubKey("OpenWithProgids", true);
                if (openWith is not null)
                {
                    // Only this program's value is deleted, so other programs listed in
                    // OpenWithProgids stay.
                    openWith.DeleteValue(progId, throwOnMissingValue: false);
                }
            }
            catch (Exception) { }
        }
        catch (Exception)
        {
            // 忽略异常即可
        }
    }


    /// <summary>
    /// 检查指定格式是否已关联到本程序
    /// </summary>
    /// <param name="extension">扩展名（带点）</param>
    /// <returns>true=已关联，false=未关联</returns>
    public static bool IsFormatAssociated(string extension)
    {
        // The extension is normalized as in association; only the HKCR default value is checked,
        // not the per-user UserChoice.
        if (string.IsNullOrWhiteSpace(extension)) return false;
        if (!extension.StartsWith('.'))
            extension = "." + extension;

        string progId = $"{AppName}.{extension.TrimStart('.')}.File";

        try
        {
            using var extKey = Registry.ClassesRoot.OpenSubKey(extension, false);
            if (extKey is null) return false;
            string current = extKey.GetValue("")?.ToString();
            return current == progId;
        }
        catch (Exception ex)
        {
            // A registry read error is logged with context and reported as not associated.
            LogHelper.AddLog("检查指定格式是否已关联到本程序", ex);
            return false;
        }
    }
    /// <summary>
    /// 获取指定扩展名的图标文件路径（ico格式）
    /// </summary>
    /// <param name="extension">文件扩展名（带或不带点）</param>
    /// <returns>指向对应ico文件的路径字符串</returns>
    private static string GetIconSpec(string extension)
    {
        // 统一格式：加点 + 转小写（避免 *.PNG 和 *.png 分开处理）
        if (!extension.StartsWith(".")) extension = "." + extension;
        // After lowercasing, ".JPG" matches ".jpg" and maps to JPEG.ico; extensions without a case
        // below, such as ".png", get DEFAULT.ico.
        extension = extension.ToLowerInvariant();

        // The icon files are expected in Resources\Icons beside the executable.
        string iconDir = Path.Combine(
            Path.GetDirectoryName(AppPath) ?? AppContext.BaseDirectory,
            "Resources",
            "Icons"
        );

        // Some formats share one file: ".jpg" and ".jpeg" both use JPEG.ico, and ".heic" and
        // ".heif" both use HEIF.ico.
        string iconFile = extension switch
        {

            ".ai" => Path.Combine(iconDir, "AI.ico"),
            ".arw" => Path.Combine(iconDir, "ARW.ico"),
            ".avif" => Path.Combine(iconDir, "AVIF.ico"),
            ".bmp" => Path.Combine(iconDir, "BMP.ico"),
            ".brw" => Path.Combine(iconDir, "BRW.ico"),
            ".cdr" => Path.Combine(iconDir, "CDR.ico"),
            ".cr2" => Path.Combine(iconDir, "CR2.ico"),
            ".cr3" => Path.Combine(iconDir, "CR3.ico"),
            ".crw" => Path.Combine(iconDir, "CRW.ico"),
            ".cur" => Path.Combine(iconDir, "CUR.ico"),
            ".gif" => Path.Combine(iconDir, "GIF.ico"),
            ".hdp" => Path.Combine(iconDir, "HDP.ico"),
            ".heif" => Path.Combine(iconDir, "HEIF.ico"),
            ".heic" => Path.Combine(iconDir, "HEIF.ico"),
            ".ico" => Path.Combine(iconDir, "ICO.ico"),
            ".jpeg" => Path.Combine(iconDir, "JPEG.ico"),
            ".jpg" => Path.Combine(iconDir, "JPEG.ico"),
            ".jxr" => Path.Combine(iconDir, "JXR.ico"),
            ".nef" => Path.Combine(iconDir, "NEF.ico"),
            ".psd" => Path.Combine(iconDir, "PSD.ico"),
            ".sr2" => Path.Combine(iconDir, "SR2.ico"),
            ".srf" => Path.Combine(iconDir, "SRF.ico"),
            ".svg" => Path.Combine(iconDir, "SVG.ico"),
            ".tif" => Path.Combine(iconDir, "TIF.ico"),
            ".tiff" => Path.Combine(iconDir, "TIFF.ico"),
            ".wdp" => Path.Combine(iconDir, "WDP.ico"),
            ".webp" => Path.Combine(iconDir, "WEBP.ico"),
            _ => Path.Combine(iconDir, "DEFAULT.ico")

        };

        // 防止资源文件被误删：不存在则回退到 AppPath
        if (File.Exists(iconFile))
        {
            // An existing .ico path is used on its own as the DefaultIcon value, with no icon
            // index.
            return iconFile;
        }

        // The suffix selects the icon at IconIndex inside the executable.
        return $"{AppPath},{IconIndex}";
    }
}
