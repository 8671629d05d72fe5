using System.Globalization;
using ImageMagick;
using Img.Models;

namespace MagicView.Tests;

public class ImageItemTests
{
    public ImageItemTests() => CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

    private static ExifProfile CameraExif(ushort orientation)
    {
        var exif = new ExifProfile();
        exif.SetValue(ExifTag.Make, "TestMaker");
        exif.SetValue(ExifTag.Model, "TestCam 1");
        exif.SetValue(ExifTag.FNumber, new Rational(28, 10));
        exif.SetValue(ExifTag.ExposureTime, new Rational(1, 250));
        exif.SetValue(ExifTag.ISOSpeedRatings, [400]);
        exif.SetValue(ExifTag.FocalLength, new Rational(50, 1));
        exif.SetValue(ExifTag.MaxApertureValue, new Rational(3, 1));
        exif.SetValue(ExifTag.Orientation, orientation);
        return exif;
    }

    private static async Task<ImageItem> Load(string path)
    {
        var item = new ImageItem(path);
        await item.EnsureExpandLoadedAsync(CancellationToken.None);
        return item;
    }

    [Fact]
    public async Task ReadsSizeCameraFieldsAndFormatOfAJpeg()
    {
        using var dir = new TempFolder();
        var path = dir.Image("photo.jpg", 60, 40, CameraExif(6));

        var item = await Load(path);

        Assert.Equal((60, 40), (item.Width, item.Height));
        Assert.Equal("40 × 60", item.DimensionsString);
        Assert.Equal(new FileInfo(path).Length, item.FileSize);
        Assert.Equal(("TestMaker", "TestCam 1", "F2.8", "1/250 s", "ISO-400", "50.0 mm"),
            (item.CameraMaker, item.CameraModel, item.Aperture, item.ExposureTime, item.Iso, item.FocalLength));
        Assert.Equal("JPG (JPG)", item.Format);
        // The max aperture tag is an APEX value: 3 is F2.8.
        Assert.Equal("F2.8", item.MaxAperture);
    }

    [Fact]
    public async Task LoadsOnALaterCallAfterALoadWasCancelled()
    {
        using var dir = new TempFolder();
        var path = dir.Image("photo.jpg", 60, 40, CameraExif(1));
        // Made off the test's context, so its property changes are raised on the loading thread.
        var item = await Task.Run(() => new ImageItem(path));
        using var cts = new CancellationTokenSource();
        // The first property the load sets cancels it, after it has started.
        item.PropertyChanged += (_, _) => cts.Cancel();

        await item.EnsureExpandLoadedAsync(cts.Token);
        Assert.False(item.IsExpandLoaded);

        await item.EnsureExpandLoadedAsync(CancellationToken.None);
        Assert.Equal("JPG (JPG)", item.Format);
    }

    [Theory]
    [InlineData(5, 40, 60)]
    [InlineData(7, 40, 60)]
    [InlineData(8, 40, 60)]
    [InlineData(3, 60, 40)]
    public async Task SwapsDisplaySizeForQuarterTurnOrientations(ushort orientation, int displayWidth, int displayHeight)
    {
        using var dir = new TempFolder();

        var item = await Load(dir.Image("photo.jpg", 60, 40, CameraExif(orientation)));

        Assert.Equal(orientation, item.OrientationRaw);
        Assert.Equal((displayWidth, displayHeight), (item.DisplayWidth, item.DisplayHeight));
    }

    [Theory]
    [InlineData("png", "photo.jpg", "PNG")]
    [InlineData("tif", "photo.tif", "TIF")]
    public async Task DetectsFormatByMetadataBeforeExtension(string content, string name, string expected)
    {
        using var dir = new TempFolder();

        var item = await Load(dir.Image(name, format: Enum.Parse<MagickFormat>(content, true)));

        Assert.Equal(expected, item.DetectedFormat);
    }

    [Fact]
    public void AMissingFileThrows()
    {
        using var dir = new TempFolder();
        Assert.Throws<FileNotFoundException>(() => new ImageItem(dir.File("gone.jpg")));
    }
}
