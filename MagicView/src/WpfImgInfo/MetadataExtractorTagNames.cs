/*
 * Holds one set of MetadataExtractor tag names for each value shown, so a caller can match a tag
 * to its value by Name alone, whatever directory it came from. Where formats spell the same value
 * differently, every spelling goes in the same set. Each set uses the default string comparer,
 * which is ordinal and case-sensitive, so names differing only in case must each be listed.
 */
using System.Collections.Generic;

namespace WpfImgInfo
{
    /// <summary>
    /// MetadataExtractor tag names (Tag.Name) that carry each value shown for an image, taken from
    /// the tag name tables of the Exif, JPEG, JFIF, PNG, BMP, GIF, ICO, WebP, HEIF and PSD directories.
    /// </summary>
    public static class MetadataExtractorTagNames
    {
        /// <summary>
        /// A file can carry both the stored image's width and the Exif one, so either name counts
        /// as a width.
        /// </summary>
        public static readonly HashSet<string> WidthTagNames = new() { "Image Width", "Exif Image Width" };
        public static readonly HashSet<string> HeightTagNames = new() { "Image Height", "Exif Image Height" };
        /// <summary>
        /// Both "Bits Per Pixel" and "Bits per Pixel" are needed because the comparison is
        /// case-sensitive.
        /// </summary>
        public static readonly HashSet<string> BitDepthTagNames = new() { "Bits Per Sample", "Bits Per Pixel", "Bits per Pixel", "Data Precision", "Pixel Depth in Bits", "Bits Per Channel" };
        public static readonly HashSet<string> DpiXTagNames = new() { "X Resolution" };
        public static readonly HashSet<string> DpiYTagNames = new() { "Y Resolution" };
        /// <summary>
        /// Three Exif date tags share one set, so a file that has several of them gives more than
        /// one match.
        /// </summary>
        public static readonly HashSet<string> DateTimeTagNames = new() { "Date/Time", "Date/Time Digitized", "Date/Time Original" };
        public static readonly HashSet<string> CameraMakeTagNames = new() { "Make" };
        public static readonly HashSet<string> CameraModelTagNames = new() { "Model" };
        public static readonly HashSet<string> LensModelTagNames = new() { "Lens", "Lens Model" };
        /// <summary>
        /// The APEX aperture value and the F-number both describe the aperture and are matched
        /// alike.
        /// </summary>
        public static readonly HashSet<string> ApertureTagNames = new() { "Aperture Value", "F-Number" };
        public static readonly HashSet<string> MaxApertureTagNames = new() { "Max Aperture Value" };
        public static readonly HashSet<string> ExposureTimeTagNames = new() { "Exposure Time" };
        public static readonly HashSet<string> ExposureBiasTagNames = new() { "Exposure Bias Value" };
        public static readonly HashSet<string> IsoTagNames = new() { "ISO Speed Ratings", "ISO Speed" };
        public static readonly HashSet<string> FocalLengthTagNames = new() { "Focal Length" };
        public static readonly HashSet<string> MeteringModeTagNames = new() { "Metering Mode" };
        public static readonly HashSet<string> FlashTagNames = new() { "Flash" };
        /// <summary>
        /// The directories use two names for white balance, and both are accepted.
        /// </summary>
        public static readonly HashSet<string> WhiteBalanceTagNames = new() { "White Balance", "White Balance Mode" };
        public static readonly HashSet<string> ExposureProgramTagNames = new() { "Exposure Program" };
    }
}
