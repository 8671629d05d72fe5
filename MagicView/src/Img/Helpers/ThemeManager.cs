using System.Windows;

namespace Img.Helpers;

/// <summary>
/// Swaps the theme dictionary (Themes/Light.xaml or Themes/Dark.xaml) in the application's
/// merged resources; App.xaml starts with the light one.
/// </summary>
public static class ThemeManager
{
    public enum ThemeType
    {
        Light,
        Dark,
    }

    public static void SwitchTheme(ThemeType theme)
    {
        var dictionaries = Application.Current.Resources.MergedDictionaries;
        var source = new Uri($"/Themes/{theme}.xaml", UriKind.Relative);
        var old = dictionaries.FirstOrDefault(d => d.Source?.OriginalString.Contains("/Themes/") == true);
        if (old != null)
            dictionaries.Remove(old);
        dictionaries.Add(new ResourceDictionary { Source = source });
    }
}
