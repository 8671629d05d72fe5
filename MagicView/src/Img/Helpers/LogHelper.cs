/*
 * Writes debug messages to the console, tagging plain messages [DEBUG] and exception entries
 * [ERROR], each with the current local time, and passes the same text to WriteDesktopLog. Nothing
 * is output unless the Debug key of the BasisConfig section in the application's ini file is true.
 * That flag is read once, when the type is initialized.
 */
namespace Img.Helpers;
/// <summary>
/// 日志帮助类，用于在调试模式下记录调试信息和错误日志
/// </summary>
public static class LogHelper
{
    /// <summary>
    /// 调试模式下是否启用日志的静态标志
    /// </summary>
    private static readonly bool IsDebugMode = App.CurrentApp.IniFile.ReadBool("BasisConfig", "Debug", false);
    /// <summary>
    /// 当前用户桌面目录路径
    /// </summary>
    private static readonly string Desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

    /// <summary>
    /// 添加日志
    /// </summary>
    /// <param name="message">日志消息内容</param>
    public static void AddLog(string message)
    {
        // Because the flag is a static readonly value, changing the ini setting while the program
        // runs has no effect.
        if (IsDebugMode)
        {
            Console.WriteLine($"[DEBUG] {DateTime.Now}: {message}");
            WriteDesktopLog($"[DEBUG] {DateTime.Now}: {message}");
        }
    }
    /// <summary>
    /// 添加日志
    /// </summary>
    /// <param name="ex">异常对象，包含异常信息和堆栈跟踪</param>
    public static void AddLog(Exception ex)
    {
        if (IsDebugMode)
        {
            // Only the exception's message and stack trace are written; inner exceptions are not
            // included.
            Console.WriteLine($"[ERROR] {DateTime.Now}: {ex.Message}\n{ex.StackTrace}");
            WriteDesktopLog($"[ERROR] {DateTime.Now}: {ex.Message}\n{ex.StackTrace}");
        }
    }


    /// <summary>
    /// 添加包含上下文信息的日志
    /// </summary>
    /// <param name="message">日志消息内容</param>
    /// <param name="ex">异常对象</param>
    public static void AddLog(string message, Exception ex)
    {
        if (IsDebugMode)
        {
            // The context message comes first, followed by the exception's message and stack trace
            // on separate lines.
            Console.WriteLine($"[ERROR] {DateTime.Now}: {message}\n{ex.Message}\n{ex.StackTrace}");
            WriteDesktopLog($"[ERROR] {DateTime.Now}: {message}\n{ex.Message}\n{ex.StackTrace}");
        }
    }


    /// <summary>
    /// 桌面日志输出（当前不写入任何内容）
    /// </summary>
    /// <param name="msg">日志消息</param>
    private static void WriteDesktopLog(string msg)
    {
    }
}
