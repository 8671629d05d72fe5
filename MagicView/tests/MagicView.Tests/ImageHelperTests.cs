using ImageMagick;
using MagicView.Helpers;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;

namespace MagicView.Tests;

public class ImageHelperTests
{
    [Fact]
    public void StripJpegAppSegments_DropsExifAndKeepsTheImage()
    {
        var exif = new ExifProfile();
        exif.SetValue(ExifTag.Make, "TestMaker");
        var jpeg = TempFolder.Jpeg(exif: exif);
        Assert.Contains(ImageMetadataReader.ReadMetadata(new MemoryStream(jpeg)), d => d is ExifIfd0Directory);

        var stripped = ImageHelper.StripJpegAppSegments(jpeg)!;

        Assert.DoesNotContain(ImageMetadataReader.ReadMetadata(new MemoryStream(stripped)), d => d is ExifIfd0Directory);
        using var image = new MagickImage(stripped);
        Assert.Equal((16u, 8u), (image.Width, image.Height));
    }

    [Fact]
    public void StripJpegAppSegments_KeepsOtherSegmentsAndMarkersWithoutLength()
    {
        byte[] app0 = [0xFF, 0xE0, 0x00, 0x03, 0x4A];
        byte[] rst0 = [0xFF, 0xD0];
        byte[] scan = [0xFF, 0xDA, 0x00, 0x02, 0x12, 0x34, 0xFF, 0xD9];
        byte[] jpeg = [0xFF, 0xD8, .. app0, 0xFF, 0xE1, 0x00, 0x03, 0x01, 0xFF, 0xE2, 0x00, 0x02,
            .. rst0, 0xFF, 0xED, 0x00, 0x02, .. scan];

        Assert.Equal([0xFF, 0xD8, .. app0, .. rst0, .. scan], ImageHelper.StripJpegAppSegments(jpeg));
    }

    [Theory]
    [InlineData(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A })]
    [InlineData(new byte[] { 0xFF, 0xD8, 0xFF, 0xE1, 0x00, 0x09, 0x00 })]
    [InlineData(new byte[] { 0xFF, 0xD8, 0xFF, 0xE1, 0x00, 0x01, 0x00 })]
    public void StripJpegAppSegments_GivesNullForWhatIsNoJpegSegmentList(byte[] data)
        => Assert.Null(ImageHelper.StripJpegAppSegments(data));
}
