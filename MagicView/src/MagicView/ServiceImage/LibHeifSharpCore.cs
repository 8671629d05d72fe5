using System.Windows.Media.Imaging;

namespace MagicView.ServiceImage
{
    /// <summary>
    /// HEIF, HEIC and AVIF. Magick.NET (its libheif delegate, which applies the file's own
    /// rotation) does the decoding, since LibHeifSharp is not available here.
    /// </summary>
    public static class LibHeifSharpCore
    {
        public static BitmapSource? GetBitmapSource(string path, bool full)
        {
            return MagickCore.GetBitmapSource(path, full, false);
        }
    }
}
