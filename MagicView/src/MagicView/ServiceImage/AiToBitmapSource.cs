using ImageMagick;
using System.Windows.Media.Imaging;

namespace MagicView.ServiceImage
{
    /// <summary>
    /// Adobe Illustrator files are PDF inside: Magick.NET renders the first page (through
    /// Ghostscript, which must be installed; without it the result is null).
    /// </summary>
    public static class AiToBitmapSource
    {
        public static BitmapSource? GetBitmapSource(string path, bool full, bool autoRotate)
        {
            var settings = new MagickReadSettings { Format = MagickFormat.Pdf, FrameIndex = 0, FrameCount = 1 };
            return MagickCore.Decode(path, settings, full, autoRotate);
        }
    }
}
