/*
 * Installs and registers MyThumbnailHandler as a SharpShell shell extension, or reverses both
 * steps. The 64-bit or 32-bit registration is chosen from the operating system's bitness rather
 * than the process's. Failures are only logged, so callers learn of them solely through the
 * diagnostics file.
 */
using System;
using SharpShell.ServerRegistration;

namespace CustomThumbnailHandler
{
    public static class RegisterShellExt
    {
        /// <summary>
        /// 注册/安装 COM + SharpShell 服务器
        /// 推荐用 UAC 管理员权限运行本程序。
        /// </summary>
        public static void RegisterComOnly()
        {
            try
            {
                var regType = Environment.Is64BitOperatingSystem
                    ? RegistrationType.OS64Bit
                    : RegistrationType.OS32Bit;

                // 实例化处理器（必须加上 public 构造函数）
                var server = new MyThumbnailHandler();
                // 安装服务器：注册 COM 服务器
                SharpShell.ServerRegistration.ServerRegistrationManager.InstallServer(server, regType, true);

             
                // 注册 Shell 扩展
                SharpShell.ServerRegistration.ServerRegistrationManager.RegisterServer(server, regType);
                Log.LogToFile("✔ 缩略图 Shell 扩展已安装并注册完成。");
            }
            catch (Exception ex)
            {
                Log.LogToFile($"❌ 注册缩略图扩展失败：{ex}");
            }
        }

        /// <summary>
        /// 卸载服务器（先注销后卸载）
        /// </summary>
        public static void UnregisterComOnly()
        {
            try
            {
                var regType = Environment.Is64BitOperatingSystem
                    ? RegistrationType.OS64Bit
                    : RegistrationType.OS32Bit;

                var server = new MyThumbnailHandler();
                // Unregisters before uninstalling, the reverse of the install-then-register order
                // in RegisterComOnly.
                SharpShell.ServerRegistration.ServerRegistrationManager.UnregisterServer(server, regType);
                SharpShell.ServerRegistration.ServerRegistrationManager.UninstallServer(server, regType);
                Log.LogToFile("✔ 缩略图 Shell 扩展已卸载。");
            }
            catch (Exception ex)
            {
                Log.LogToFile($"❌ 卸载缩略图扩展失败：{ex}");
            }
        }

        // 可选：保留与旧API兼容的入口（等价于上面两个）
        /// <summary>Alias of RegisterComOnly.</summary>
        public static void Register() => RegisterComOnly();

        /// <summary>Alias of UnregisterComOnly.</summary>
        public static void Unregister() => UnregisterComOnly();
    }
}
