using System.Collections.Generic;
using MetadataExtractor;
using WpfImgInfo.Models;

namespace WpfImgInfo.Services
{
    public static class ImageExifService
    {
        /// <summary>
        /// Every tag MetadataExtractor reads from the file, in directory order. A missing or
        /// unreadable file throws.
        /// </summary>
        public static List<ExifField> ExtractExifInfo(string path)
        {
            var fields = new List<ExifField>();
            foreach (var directory in ImageMetadataReader.ReadMetadata(path))
            {
                foreach (var tag in directory.Tags)
                {
                    fields.Add(new ExifField { Directory = directory.Name, Name = tag.Name, Value = tag.Description ?? string.Empty });
                }
            }
            return fields;
        }
    }
}
