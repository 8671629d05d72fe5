using MagicView.Helpers;
using System.IO;
using System.Windows.Media.Imaging;

namespace MagicView.ServiceImage
{
    /// <summary>
    /// Shows the TIFF preview that a DOS EPS file (binary header C5 D0 D3 C6) carries. A plain
    /// PostScript EPS, or one with only a WMF preview, gives null, and the caller falls back to
    /// Magick.
    /// </summary>
    public static class EpsToBitmapSource
    {
        public static BitmapSource? GetBitmapSource(string path)
        {
            using var stream = File.OpenRead(path);
            using var reader = new BinaryReader(stream);
            if (reader.ReadUInt32() != 0xC6D3D0C5)
                return null;
            // Header: PostScript offset and length, WMF offset and length, TIFF offset and length.
            stream.Position = 20;
            uint tiffOffset = reader.ReadUInt32();
            uint tiffLength = reader.ReadUInt32();
            if (tiffLength == 0)
                return null;
            stream.Position = tiffOffset;
            return ImageHelper.ConvertBytesToBitmapSource(reader.ReadBytes((int)tiffLength));
        }
    }
}
