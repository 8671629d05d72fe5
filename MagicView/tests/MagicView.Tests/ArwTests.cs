/*
 * Writes small TIFF-structured files with a known size, orientation and optional embedded JPEG.
 * The tests then check that Arw returns exactly that JPEG or null, that ExifMetadataExtractor
 * turns the orientation tag into clockwise degrees, and that a missing file gives null and 0.
 * WriteRaw is shared by both test classes.
 */
using Img.Services;

namespace MagicView.Tests;

/// <summary>
/// The RAW-like file is a little-endian TIFF: IFD0 with size and orientation, and, when a preview
/// is given, IFD1 holding it as a JPEG thumbnail (tags 0x0201 offset, 0x0202 length).
/// </summary>
public class ArwTests
{
    public static string WriteRaw(TempFolder dir, string name, byte[]? preview, ushort orientation = 1)
    {
        var path = dir.File(name);
        using var w = new BinaryWriter(File.Create(path));
        // Writes one 12-byte IFD entry with a count of 1: a SHORT (type 3) fills the first two
        // bytes of the 4-byte value field and two zero bytes pad it, while any other type writes
        // the full 32-bit value.
        void Entry(ushort tag, ushort type, uint value)
        {
            w.Write(tag); w.Write(type); w.Write(1u);
            if (type == 3) { w.Write((ushort)value); w.Write((ushort)0); } else w.Write(value);
        }
        // Offsets follow from the layout: the 8-byte header plus IFD0's 2 + 3 × 12 + 4 = 42 bytes
        // put IFD1 at 50, and IFD1's same 42 bytes put the preview data at 92.
        const uint ifd1 = 8 + 2 + 3 * 12 + 4, data = ifd1 + 2 + 3 * 12 + 4;
        // "II" marks little-endian byte order, 42 is the TIFF magic number and 8 is the offset of
        // IFD0, right after this header.
        w.Write("II"u8); w.Write((ushort)42); w.Write(8u);
        w.Write((ushort)3);
        Entry(0x0100, 3, 6000);
        Entry(0x0101, 3, 4000);
        Entry(0x0112, 3, orientation);
        // This is the next-IFD link; 0 ends the chain, so without a preview the file stops after
        // IFD0.
        w.Write(preview == null ? 0u : ifd1);
        if (preview == null) return path;
        w.Write((ushort)3);
        // Compression 6 is the TIFF value for old-style JPEG, which marks IFD1 as a JPEG
        // thumbnail.
        Entry(0x0103, 3, 6);
        Entry(0x0201, 4, data);
        Entry(0x0202, 4, (uint)preview.Length);
        w.Write(0u);
        w.Write(preview);
        return path;
    }

    [Fact]
    public void GetPreviewImage_ReturnsTheEmbeddedJpeg()
    {
        using var dir = new TempFolder();
        var jpeg = TempFolder.Jpeg();

        Assert.Equal(jpeg, new Arw(WriteRaw(dir, "a.arw", jpeg)).GetPreviewImage());
    }

    [Fact]
    public void GetPreviewImage_IsNullWithoutAPreview()
    {
        using var dir = new TempFolder();

        Assert.Null(new Arw(WriteRaw(dir, "a.arw", null)).GetPreviewImage());
    }
}

public class ExifMetadataExtractorTests
{
    [Fact]
    public void ReadsThePreviewAndTheTurnOfARawFile()
    {
        using var dir = new TempFolder();
        var jpeg = TempFolder.Jpeg();
        var path = ArwTests.WriteRaw(dir, "a.arw", jpeg, orientation: 6);

        var exif = new MagicView.ServiceImage.ExifMetadataExtractor();

        Assert.Equal(jpeg, exif.GetExifThumbnail(path));
        Assert.Equal(90, exif.GetOrientationDegrees(path));
    }

    [Theory]
    [InlineData(3, 180)]
    [InlineData(8, 270)]
    [InlineData(5, 0)]
    public void TurnsOrientationIntoClockwiseDegrees(ushort orientation, int degrees)
    {
        using var dir = new TempFolder();
        var path = ArwTests.WriteRaw(dir, "a.arw", null, orientation);

        Assert.Equal(degrees, new MagicView.ServiceImage.ExifMetadataExtractor().GetOrientationDegrees(path));
    }

    [Fact]
    public void GivesNothingForAMissingFile()
    {
        using var dir = new TempFolder();
        var exif = new MagicView.ServiceImage.ExifMetadataExtractor();

        Assert.Null(exif.GetExifThumbnail(dir.File("gone.arw")));
        Assert.Equal(0, exif.GetOrientationDegrees(dir.File("gone.arw")));
    }
}
