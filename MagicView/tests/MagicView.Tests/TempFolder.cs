using ImageMagick;

namespace MagicView.Tests;

/// <summary>
/// A folder of its own under the temp path for one test, deleted with it; makes the test images.
/// </summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("magicview-").FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    /// <summary>Writes a width × height image in the format named by the file's extension.</summary>
    public string Image(string name, int width = 60, int height = 40, IExifProfile? exif = null, MagickFormat format = MagickFormat.Unknown)
    {
        using var image = new MagickImage(MagickColors.SteelBlue, (uint)width, (uint)height);
        if (exif != null) image.SetProfile(exif);
        // ImageMagick writes its own orientation into the EXIF profile.
        if (exif?.GetValue(ExifTag.Orientation) is { } orientation) image.Orientation = (Orientation)orientation.Value;
        var path = File(name);
        if (format == MagickFormat.Unknown) image.Write(path); else image.Write(path, format);
        return path;
    }

    public static byte[] Jpeg(int width = 16, int height = 8, IExifProfile? exif = null)
    {
        using var image = new MagickImage(MagickColors.Orange, (uint)width, (uint)height);
        if (exif != null) image.SetProfile(exif);
        return image.ToByteArray(MagickFormat.Jpeg);
    }

    public void Dispose()
    {
        foreach (var f in Directory.EnumerateFiles(Path, "*", SearchOption.AllDirectories))
            System.IO.File.SetAttributes(f, FileAttributes.Normal);
        Directory.Delete(Path, true);
    }
}
