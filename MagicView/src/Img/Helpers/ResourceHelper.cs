using System.Windows;

namespace Img.Helpers;

/// <summary>
/// Looks up the application's resources (App.xaml and the merged theme).
/// </summary>
public static class ResourceHelper
{
    /// <summary>
    /// The resource under key, or default when it is missing or of another type.
    /// </summary>
    public static T? FindResource<T>(string key)
    {
        return Application.Current?.TryFindResource(key) is T value ? value : default;
    }
}
