using System;
using System.IO;
using ImageMagick;

namespace CustomThumbnailHandler.Tests
{
    /// <summary>
    /// Input files the tests make: images written by Magick.NET, and an .arw-like TIFF.
    /// </summary>
    internal static class TestFiles
    {
        public static byte[] Image(uint width, uint height, MagickFormat format, string color = "red")
        {
            using (var image = new MagickImage(new MagickColor(color), width, height))
            {
                image.Format = format;
                return image.ToByteArray();
            }
        }

        /// <summary>
        /// A TIFF of width x height whose IFD1 points at a JPEG preview (tags 0x0201/0x0202), as
        /// RAW files carry their embedded preview.
        /// </summary>
        public static byte[] RawWithPreview(uint width, uint height, uint previewWidth, uint previewHeight)
        {
            var tiff = Image(width, height, MagickFormat.Tiff);
            var jpeg = Image(previewWidth, previewHeight, MagickFormat.Jpeg, "blue");
            if (tiff[0] != 'I')
                throw new NotSupportedException("expected a little-endian TIFF");

            // IFD0's link to the next IFD follows its entries; point it at an IFD1 appended at the end.
            int ifd0 = BitConverter.ToInt32(tiff, 4);
            int link = ifd0 + 2 + 12 * BitConverter.ToUInt16(tiff, ifd0);
            int ifd1 = (tiff.Length + 1) & ~1;
            int jpegOffset = ifd1 + 2 + 2 * 12 + 4;
            Array.Copy(BitConverter.GetBytes(ifd1), 0, tiff, link, 4);

            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                w.Write(tiff);
                w.Write(new byte[ifd1 - tiff.Length]);
                w.Write((ushort)2);
                WriteLongEntry(w, 0x0201, jpegOffset);
                WriteLongEntry(w, 0x0202, jpeg.Length);
                w.Write(0);
                w.Write(jpeg);
                w.Flush();
                return ms.ToArray();
            }
        }

        private static void WriteLongEntry(BinaryWriter w, ushort tag, int value)
        {
            w.Write(tag);
            w.Write((ushort)4); // LONG
            w.Write(1);
            w.Write(value);
        }
    }
}
