using System.Runtime.InteropServices;

namespace Img.Helpers;

/// <summary>
/// Resolution tier of the primary screen.
/// </summary>
public static class ScreenHelper
{
    private const int SM_CXSCREEN = 0;

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);

    /// <summary>
    /// 2560 when the primary screen is at least 2560 pixels wide, else 1920.
    /// </summary>
    public static int GetScreenResolutionLevel()
    {
        return GetSystemMetrics(SM_CXSCREEN) >= 2560 ? 2560 : 1920;
    }
}
