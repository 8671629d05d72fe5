/*
 * Registers, checks and removes per-user file-type associations that point an extension at the
 * running executable. Each public method first gives the extension a leading dot and builds the
 * ProgID from the fixed prefix plus the extension without the dot, so "png" and ".png" both map to
 * "MagicView.png". Every registry access is under HKEY_CURRENT_USER. IsAssociated lets Explorer's
 * UserChoice entry decide before the Software\Classes mapping, and ForceAssociate deletes
 * UserChoice so that mapping is read instead. Associate, Unassociate and ForceAssociate each end
 * by calling SHChangeNotify so the shell reloads associations.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;

namespace Img.Services
{
    public static class FileAssocHelper
    {
        /// <summary>
        /// Read on each access. It is quoted in the registry values so a path with spaces stays one
        /// token.
        /// </summary>
        private static string AppPath =>
            Environment.ProcessPath;

        /// <summary>
        /// 在 HKCU 下注册文件类型关联，并notify Explorer 刷新
        /// </summary>
        public static void Associate(string extension, string description)
        {
            if (!extension.StartsWith("."))
                extension = "." + extension;
            // No case folding happens here: ".PNG" yields "MagicView.PNG". The reads elsewhere
            // compare case-insensitively.
            var progId = ProgIdPrefix + extension.TrimStart('.');

            // 后缀到 ProgID
            using (var rk = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + extension))
                rk.SetValue("", progId);

            // ProgID 下的图标和命令
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + progId))
            {
                key.SetValue("", description);
                using (var icon = key.CreateSubKey("DefaultIcon"))
                    icon.SetValue("", $"\"{AppPath}\",0");

                using (var shell = key.CreateSubKey(@"shell\open\command"))
                    shell.SetValue("", $"\"{AppPath}\" \"%1\"");
            }


            // SHCNE_ASSOCCHANGED with no items tells the shell that associations changed, so it
            // refreshes cached icons and handlers.
            SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
        }

        const string ProgIdPrefix = "MagicView.";
        const uint SHCNE_ASSOCCHANGED = 0x08000000;
        const uint SHCNF_IDLIST = 0x00000000;

        [System.Runtime.InteropServices.DllImport("shell32.dll")]
        static extern void SHChangeNotify(uint wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

        /// <summary>
        /// 检查指定扩展名是否已关联到本程序
        /// </summary>
        public static bool IsAssociated(string extension)
        {
            if (!extension.StartsWith(".")) extension = "." + extension;
            string progId = ProgIdPrefix + extension.TrimStart('.');

            // 1) 专门读的 UserChoice
            //    HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.png\UserChoice\ProgId
            string userChoiceKey =
              @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\"
              + extension + @"\UserChoice";
            using (var userChoice = Registry.CurrentUser.OpenSubKey(userChoiceKey))
            {
                // A missing key gives null through the ?. operator. Only a non-empty ProgId
                // decides, and then it must equal ours, so another program's choice returns false
                // without looking at the fallback.
                string selected = userChoice?.GetValue("ProgId") as string;
                if (!string.IsNullOrEmpty(selected))
                    return string.Equals(selected, progId, StringComparison.OrdinalIgnoreCase);
            }

            // 2) 降级去读回退的后缀→ProgID
            using (var fallback = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + extension))
            {
                // With neither entry present this compares null with the ProgID and returns false.
                return string.Equals(fallback?.GetValue("") as string, progId, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// 取消注册文件类型关联，尽量清干净，并notify Explorer 刷新
        /// </summary>
        public static void Unassociate(string extension)
        {
            if (!extension.StartsWith(".")) extension = "." + extension;
            string progId = ProgIdPrefix + extension.TrimStart('.');

            // 删除我们在 HKCU 下的 ProgID 及命令
            try
            {
                // The ProgID tree goes first, so no open command is left behind even if the
                // extension mapping below stays.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + progId, throwOnMissingSubKey: false);
            }
            catch { }

            // 删除后缀到 ProgID 的映射（仅当它仍指向本程序）
            try
            {
                // The mapping is removed only when it still names this ProgID, so a mapping
                // another program wrote is kept. A null base key gives a null extension key and a
                // false comparison. If the extension key has subkeys, DeleteSubKey throws and the
                // catch leaves the key in place.
                using (var basekey = Registry.CurrentUser.OpenSubKey(@"Software\Classes", writable: true))
                using (var extKey = basekey?.OpenSubKey(extension))
                    if (string.Equals(extKey?.GetValue("") as string, progId, StringComparison.OrdinalIgnoreCase))
                        basekey.DeleteSubKey(extension, throwOnMissingSubKey: false);
            }
            catch { }

            // 通知 Shell 刷新关联及图标缓存
            SHChangeNotify(SHCNE_ASSOCCHANGED,
                           SHCNF_IDLIST,
                           IntPtr.Zero,
                           IntPtr.Zero);
        }


        public static void ForceAssociate(string extension, string description)
        {
            // 先写下我们自己的关联
            Associate(extension, description);

            if (!extension.StartsWith("."))
                extension = "." + extension;

            // 删除“用户选择”记录，让 Explorer 回退到 HKCU\Software\Classes
            var userChoiceSubKey =
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\"
                + extension
                + @"\UserChoice";

            try
            {
                // DeleteSubKey refuses a key that has subkeys; that refusal, or an access failure,
                // ends in the catch.
                Registry.CurrentUser.DeleteSubKey(userChoiceSubKey, throwOnMissingSubKey: false);
            }
            catch
            {
                // 如果删除失败，后面的设置还是能生效的，这里吞掉异常
            }

            // 最后通知系统刷新关联＆图标
            SHChangeNotify(
                SHCNE_ASSOCCHANGED,       // wEventId
                SHCNF_IDLIST,             // uFlags
                IntPtr.Zero,              // dwItem1
                IntPtr.Zero               // dwItem2
            );
        }

    }
}
