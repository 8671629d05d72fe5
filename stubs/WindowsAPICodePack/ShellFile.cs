// Stand-in for Microsoft.WindowsAPICodePack.Shell.ShellFile (the Windows API Code Pack is not on
// NuGet for this target). It holds only the image properties MagicView reads, and reads them from
// the file's header with Magick.NET instead of the Windows property system.
using System;
using ImageMagick;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public sealed class ShellFile : IDisposable
    {
        public ShellProperties Properties { get; }

        private ShellFile(ShellProperties properties)
        {
            Properties = properties;
        }

        /// <summary>
        /// Reads the header only (Magick's ping). A file Magick cannot read throws.
        /// </summary>
        public static ShellFile FromFilePath(string path)
        {
            var image = new MagickImage();
            image.Ping(path);
            return new ShellFile(new ShellProperties(new PropertySystemImage(image)));
        }

        public void Dispose()
        {
        }
    }

    public sealed class ShellProperties
    {
        public PropertySystem System { get; }

        public ShellProperties(PropertySystemImage image)
        {
            System = new PropertySystem(image);
        }
    }

    public sealed class PropertySystem
    {
        public PropertySystemImage Image { get; }

        public PropertySystem(PropertySystemImage image)
        {
            Image = image;
        }
    }

    /// <summary>
    /// Resolutions in dots per inch and the bit depth as bits per pixel (all channels, alpha
    /// included), as Windows reports them. A file with no resolution unit has no resolution (null).
    /// </summary>
    public sealed class PropertySystemImage
    {
        public ShellProperty<double?> HorizontalResolution { get; }
        public ShellProperty<double?> VerticalResolution { get; }
        public ShellProperty<uint?> BitDepth { get; }

        public PropertySystemImage(MagickImage image)
        {
            var density = image.Density.Units == DensityUnit.Undefined ? null : image.Density.ChangeUnits(DensityUnit.PixelsPerInch);
            HorizontalResolution = new ShellProperty<double?>(density?.X > 0 ? density.X : null);
            VerticalResolution = new ShellProperty<double?>(density?.Y > 0 ? density.Y : null);
            // A ping reads no pixels, so the channel count comes from the colour type.
            uint channels = image.ColorType switch
            {
                ColorType.Undefined => 0,
                ColorType.Bilevel or ColorType.Grayscale => 1,
                ColorType.GrayscaleAlpha => 2,
                ColorType.TrueColorAlpha or ColorType.PaletteAlpha or ColorType.ColorSeparation => 4,
                ColorType.ColorSeparationAlpha => 5,
                _ => 3,
            };
            BitDepth = new ShellProperty<uint?>(image.Depth * channels > 0 ? image.Depth * channels : null);
        }
    }

    public sealed class ShellProperty<T>
    {
        public T Value { get; }

        public ShellProperty(T value)
        {
            Value = value;
        }
    }
}
