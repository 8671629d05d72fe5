using System.Runtime.CompilerServices;

namespace MagicView.Tests;

/// <summary>
/// IniFileHelper keeps the INI under the user's application-data folder; off Windows .NET takes
/// that folder from XDG_CONFIG_HOME, so the tests point it at a folder of their own before any
/// INI is read. Tests that use the INI share the "ini" collection and so never run at once.
/// </summary>
internal static class TestIni
{
    [ModuleInitializer]
    internal static void UseOwnConfigFolder()
        => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("magicview-config-").FullName);

    public static string Path => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MagicView", "MagicView.ini");

    public static void Clear()
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        File.Delete(Path);
    }
}
