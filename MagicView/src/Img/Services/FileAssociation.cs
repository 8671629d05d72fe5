/*
 * Reports which program Windows currently uses to open a file extension, combining shell and
 * registry lookups into one FileAssociationInfo. GetAssociation first asks AssocQueryString for
 * the executable and the friendly app name. When that executable exists on disk, it also builds
 * the icon and open command from it. It then reads the extension's default ProgID and the Explorer
 * UserChoice ProgID, and the UserChoice value wins when set. The winning ProgID's key supplies the
 * type name and any icon or command still missing, and ResolveIndirectString turns
 * resource-reference type names into text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace Img.Services
{
    /// <summary>
    /// Plain data holder filled by GetAssociation. Every property except Extension can stay null
    /// when its source is absent.
    /// </summary>
    public class FileAssociationInfo
    {
        public string Extension { get; set; }        // e.g. ".png"
        public string ExtProgId { get; set; }        // HKCR\.png\ (Default) (e.g. "PhotoShop.png")
        public string UserChoiceProgId { get; set; } // HKCU\...\FileExts\.png\UserChoice\ProgId (if any)
        public string EffectiveProgId { get; set; }  // The actually-used ProgID (User choice preferred, else .ext default)
        public string FriendlyTypeName { get; set; } // FriendlyTypeName of the chosen ProgID or AssocQueryString
        public string DefaultIcon { get; set; }      // DefaultIcon of the chosen ProgID
        public string OpenCommand { get; set; }      // HKCR\<chosenProgId>\shell\open\command
        public string DefaultAppName { get; set; }   // 应用默认显示名称
    }

    public static class FileAssociation
    {
        #region 
        // 引入 Shlwapi.dll -> AssocQueryString
        [DllImport("Shlwapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint AssocQueryString(
            AssocF flags,
            AssocStr str,
            string pszAssoc,
            string pszExtra,
            StringBuilder pszOut,
            ref uint pcchOut);

        [Flags]
        private enum AssocF : uint
        {
            None = 0x00000000,
        }

        private enum AssocStr : uint
        {
            Executable = 2,         // 取可执行文件路径
            FriendlyAppName = 4,    // 取友好名称 (类似“某插件”)
        }

        // 通用方法：调用 AssocQueryString，用于获取可执行文件路径或友好名称
        private static string QueryAssocString(AssocStr str, string ext)
        {
            // 第一次传 0 让系统告诉我们需要多大缓冲区
            uint requiredSize = 0;
            // With a null buffer, this call only reports the needed size in characters through
            // requiredSize.
            uint result = AssocQueryString(
                AssocF.None,
                str,
                ext,
                null,
                null,
                ref requiredSize);

            // 只接受以下返回值，其余视为失败：
            // 0 = S_OK, 1 = S_FALSE,
            // 0x8007007A = ERROR_INSUFFICIENT_BUFFER
            if (result != 1
                && result != 0x8007007A
                && result != 0)
            {
                // 其它错误
                return null;
            }

            // 分配缓冲区
            if (requiredSize == 0)
            {
                // Fallback used when the first call reported no size. A longer value makes the
                // second call return non-zero, and the method then returns null.
                requiredSize = 260; // 默认值
            }
            // The StringBuilder's capacity is the buffer size handed to the native call.
            var sb = new StringBuilder((int)requiredSize);

            // 第二次真正查询
            result = AssocQueryString(AssocF.None, str, ext, null, sb, ref requiredSize);
            // Unlike the first call, only S_OK counts here.
            if (result != 0)
            {
                return null;
            }

            var out_str = sb.ToString().Trim();
            // Whitespace-only text becomes null, so callers need only null checks.
            return string.IsNullOrEmpty(out_str) ? null : out_str;
        }
        #endregion

        /// <summary>
        /// 主方法：根据扩展名获取“当前默认关联”（考虑 UserChoice、可执行文件、应用名称、图标、打开命令等）
        /// </summary>
        public static FileAssociationInfo GetAssociation(string extension)
        {
            // Blank and whitespace-only input throw. "png" and ".png" are handled the same once
            // the dot is added.
            if (string.IsNullOrWhiteSpace(extension))
                throw new ArgumentNullException("extension");
            if (!extension.StartsWith("."))
                extension = "." + extension;

            var info = new FileAssociationInfo
            {
                Extension = extension
            };

            // 1) 优先使用 AssocQueryString 获取 Executable 和 FriendlyAppName
            //    如果返回 ".png" → Executable=mspaint.exe, FriendlyAppName="画图"
            string executablePath = QueryAssocString(AssocStr.Executable, extension);
            // Both queries return null on any failure, so an extension with no association leaves
            // these null instead of throwing.
            string friendlyName = QueryAssocString(AssocStr.FriendlyAppName, extension);

            //    先用 AssocQueryString 返回的“友好名称”
            //    此时有些场景它给出“某插件主程序”之类的自定义文案
            string systemAppName = null;
            if (!string.IsNullOrWhiteSpace(friendlyName))
            {
                systemAppName = friendlyName.Trim();
            }

            // 4) “应用图标 + 默认操作命令”优先用 Executable（更贴近“谁在负责打开”）
            if (!string.IsNullOrWhiteSpace(executablePath) && File.Exists(executablePath))
            {
                // 如果没从 AssocQueryString 得到 FriendlyAppName，就用 ProductName 或 FileDescription 补一下
                if (string.IsNullOrWhiteSpace(systemAppName))
                {
                    try
                    {
                        // Version info supplies the name only when the friendly-name query gave
                        // nothing. ProductName is preferred over FileDescription, and a read
                        // failure leaves the name null.
                        var fvi = FileVersionInfo.GetVersionInfo(executablePath);
                        if (!string.IsNullOrWhiteSpace(fvi.ProductName))
                            systemAppName = fvi.ProductName.Trim();
                        else if (!string.IsNullOrWhiteSpace(fvi.FileDescription))
                            systemAppName = fvi.FileDescription.Trim();
                    }
                    catch
                    {
                        // 忽略
                    }
                }

                // 备选图标
                info.DefaultIcon = $"\"{executablePath}\",0";
                // 备选命令
                info.OpenCommand = $"\"{executablePath}\" \"%1\"";
            }
            else if (!string.IsNullOrWhiteSpace(friendlyName))
            {
                // 如果 ExecutablePath 为空，但有友好名称，则至少把应用名称设成它
                systemAppName = friendlyName.Trim();
            }

            // 保存“应用默认名称”
            info.DefaultAppName = systemAppName;

            // 2) 继续读 HKCR\.ext 下的 (Default) 获取自定义 ProgID
            using (var fileExtKey = Registry.ClassesRoot.OpenSubKey(extension))
            {
                // GetValue(null) reads the key's default value; a missing extension key leaves
                // ExtProgId null.
                info.ExtProgId = fileExtKey?.GetValue(null)?.ToString(); // 如 "PhotoShop.png" 或 "XnView.png"
            }

            // 3) 尝试读注册表 UserChoice（Win10/11 默认关联），覆盖前三项里的判定
            try
            {
                using (var userChoiceKey = Registry.CurrentUser
                    .OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\" + extension + @"\UserChoice"))
                {
                    // A missing key gives null through the ?. operator, and an access failure is
                    // swallowed. Either way, the extension's own ProgID takes over below.
                    info.UserChoiceProgId = userChoiceKey?.GetValue("ProgId")?.ToString();
                }
            }
            catch (System.Exception)
            {
                // 忽略
            }

            // 确定最终使用哪个 ProgID
            info.EffectiveProgId = !string.IsNullOrWhiteSpace(info.UserChoiceProgId)
                ? info.UserChoiceProgId
                : info.ExtProgId;

            // 继续补足（或覆盖）自定义 ProgID 的注册表信息
            if (!string.IsNullOrWhiteSpace(info.EffectiveProgId))
            {
                // Example: a UserChoice of "App.png" and an extension default of "Other.png" give
                // EffectiveProgId "App.png", so that key is read; with no UserChoice, "Other.png"
                // is read. A ProgID with no key here leaves the type name null, and also the icon
                // and command when the executable did not supply them.
                using (var progKey = Registry.ClassesRoot.OpenSubKey(info.EffectiveProgId))
                {
                    if (progKey != null)
                    {
                        // 如果还没拿到 FriendlyTypeName（某些插件可能在 progKey 上有这个键）
                        if (info.FriendlyTypeName == null)
                        {
                            // The ProgID key's default value is the first candidate for the type
                            // name; a non-blank FriendlyTypeName value below replaces it.
                            info.FriendlyTypeName = progKey.GetValue(null)?.ToString();
                        }
                        // 额外检查一下 progKey 下是否有“FriendlyTypeName”
                        var friendlyFromReg = progKey.GetValue("FriendlyTypeName")?.ToString();
                        if (!string.IsNullOrWhiteSpace(friendlyFromReg))
                        {
                            // Values starting with '@' are resource references and are resolved;
                            // any other value is stored as it is.
                            info.FriendlyTypeName = ResolveIndirectString(friendlyFromReg);
                        }

                        // 如果没拿到 DefaultIcon
                        if (info.DefaultIcon == null)
                        {
                            // Reached only when no executable was found on disk; otherwise
                            // DefaultIcon was already built from the executable path. The same
                            // holds for OpenCommand below.
                            using (var diKey = progKey.OpenSubKey("DefaultIcon"))
                            {
                                info.DefaultIcon = diKey?.GetValue(null)?.ToString();
                            }
                        }

                        // 如果没拿到 OpenCommand
                        if (info.OpenCommand == null)
                        {
                            using (var cmdKey = progKey.OpenSubKey(@"shell\open\command"))
                            {
                                info.OpenCommand = cmdKey?.GetValue(null)?.ToString();
                            }
                        }
                    }
                }
            }

            return info;
        }

        private static string ResolveIndirectString(string s)
        {
            // Plain text is returned unchanged. For a reference, the part after the last comma is
            // the resource id: "@C:\x\foo.dll,-100" gives dllPath "C:\x\foo.dll" and resId -100.
            if (!s.StartsWith("@")) return s;
            s = s.TrimStart('@');
            // LastIndexOf lets the path itself contain commas. With no comma (idx -1), or a comma
            // at position 0, the whole text is the path and resId stays 0.
            int idx = s.LastIndexOf(',');
            string dllPath = s;
            int resId = 0;
            if (idx > 0)
            {
                dllPath = s.Substring(0, idx);
                // A non-numeric id makes TryParse set resId to 0, which matches no case below.
                int.TryParse(s.Substring(idx + 1), out resId);
            }

            // 常见 shell32.dll 资源
            if (dllPath.EndsWith("shell32.dll", StringComparison.OrdinalIgnoreCase))
            {
                // Only these shell32 ids have built-in text. Any other id, and any other DLL, ends
                // in the DLL file name without its extension, so the foo.dll example returns
                // "foo".
                switch (resId)
                {
                    case -21800: return "MPEG 视频"; // shell32.dll,-21800
                    case -21790: return "MP3 音频";    // shell32.dll,-21790
                    case -21779: return "PNG 图像";    // shell32.dll,-21779
                    case -21770: return "JPEG 图像";   // shell32.dll,-21770
                    case -21769: return "文本文档";    // shell32.dll,-21769
                }
            }

            // 兜底：取资源 DLL 名称
            return Path.GetFileNameWithoutExtension(dllPath);
        }
    }
}
