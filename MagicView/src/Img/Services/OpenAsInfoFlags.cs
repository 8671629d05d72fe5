namespace Img.Services;

/// <summary>
/// Flags is needed because the values are separate bits; 0x10 is not defined here.
/// </summary>
[Flags]
/// <summary>
/// 指示文件打开方式的标志枚举
/// </summary>
public enum OpenAsInfoFlags : uint
{
    /// <summary>
    /// 允许注册文件扩展名与程序的关联
    /// </summary>
    OAIF_ALLOW_REGISTRATION = 0x00000001,
    /// <summary>
    /// 注册文件扩展名与程序的关联
    /// </summary>
    OAIF_REGISTER_EXT = 0x00000002,
    /// <summary>
    /// 执行OAIF_REGISTER_EXT标志所指定的选项
    /// </summary>
    OAIF_EXEC = 0x00000004,
    /// <summary>
    /// 强制注册文件扩展名与程序的关联
    /// </summary>
    OAIF_FORCE_REGISTRATION = 0x00000008,
    /// <summary>
    /// 隐藏注册选项
    /// </summary>
    OAIF_HIDE_REGISTRATION = 0x00000020
}
