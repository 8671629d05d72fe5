using Img.Services;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using System;
using System.Linq;

namespace MagicView.ServiceImage
{
    /// <summary>
    /// The EXIF parts the loader needs from camera files: the embedded JPEG preview and the
    /// orientation.
    /// </summary>
    public class ExifMetadataExtractor
    {
        /// <summary>
        /// The embedded preview as Arw finds it, or null when the file has none or cannot be read.
        /// </summary>
        public byte[]? GetExifThumbnail(string path)
        {
            try
            {
                return new Arw(path).GetPreviewImage();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Clockwise degrees that turn the image upright: EXIF orientation 3 gives 180, 6 gives 90,
        /// 8 gives 270. Anything else, mirrored values included, gives 0.
        /// </summary>
        public int GetOrientationDegrees(string path)
        {
            try
            {
                var ifd0 = ImageMetadataReader.ReadMetadata(path).OfType<ExifIfd0Directory>().FirstOrDefault();
                if (ifd0 != null && ifd0.TryGetInt32(ExifDirectoryBase.TagOrientation, out int orientation))
                {
                    return orientation switch
                    {
                        3 => 180,
                        6 => 90,
                        8 => 270,
                        _ => 0,
                    };
                }
            }
            catch (Exception)
            {
            }
            return 0;
        }
    }
}
