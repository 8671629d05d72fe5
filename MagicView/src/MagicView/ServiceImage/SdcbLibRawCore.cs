using System.Windows.Media.Imaging;

namespace MagicView.ServiceImage
{
    /// <summary>
    /// Full decode of camera RAW files. Magick.NET (its LibRaw delegate) does the decoding, since
    /// Sdcb.LibRaw is not available here.
    /// </summary>
    public static class SdcbLibRawCore
    {
        public static BitmapSource? GetBitmapSource(string path)
        {
            return MagickCore.GetBitmapSource(path, true, false);
        }
    }
}
