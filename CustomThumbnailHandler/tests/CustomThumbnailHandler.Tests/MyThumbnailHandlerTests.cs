using System.Drawing;
using System.IO;
using System.Text;
using ImageMagick;
using Xunit;

namespace CustomThumbnailHandler.Tests
{
    /// <summary>
    /// Each job through MyThumbnailHandler, fed as Explorer feeds it: a new handler, the file's
    /// stream with its name, then a thumbnail of N pixels.
    /// </summary>
    public class MyThumbnailHandlerTests
    {
        private static Bitmap Thumbnail(byte[] file, string name, uint size)
        {
            // A new handler is made for each call, so no state carries over between thumbnails.
            var handler = new MyThumbnailHandler();
            handler.Initialize(new MemoryStream(file), name);
            return handler.GetThumbnail(size);
        }

        private static void AssertSize(int width, int height, Bitmap bitmap)
        {
            Assert.NotNull(bitmap);
            Assert.Equal(new Size(width, height), bitmap.Size);
        }

        [Fact]
        public void RawGivesItsEmbeddedPreview()
        {
            // The preview is returned at its own 40x30 rather than scaled to 256. Its blue centre
            // shows it is not the red TIFF body.
            var bitmap = Thumbnail(TestFiles.RawWithPreview(200, 100, 40, 30), "photo.ARW", 256);

            AssertSize(40, 30, bitmap);
            Assert.True(bitmap.GetPixel(20, 15).B > 200);
        }

        [Fact]
        public void RawWithoutPreviewIsDecodedThroughImageMagick()
        {
            // With no preview, the 200x100 TIFF is fitted into 64 and keeps its 2:1 ratio, giving
            // 64x32.
            AssertSize(64, 32, Thumbnail(TestFiles.Image(200, 100, MagickFormat.Tiff), "photo.nef", 64));
        }

        [Fact]
        public void AvifIsDecodedThroughImageMagick()
        {
            AssertSize(64, 32, Thumbnail(TestFiles.Image(200, 100, MagickFormat.Avif), "photo.avif", 64));
        }

        [Theory]
        [InlineData(1000u, 512, 256)]
        [InlineData(4u, 16, 8)]
        public void SvgIsFittedIntoSizeClampedTo16To512(uint size, int width, int height)
        {
            var svg = Encoding.UTF8.GetBytes(
                "<svg xmlns='http://www.w3.org/2000/svg' width='100' height='50'><rect width='100' height='50' fill='red'/></svg>");

            // The 100x50 drawing fills the clamped width. A request of 1000 becomes 512 and gives
            // 512x256, and a request of 4 becomes 16 and gives 16x8.
            AssertSize(width, height, Thumbnail(svg, "drawing.svg", size));
        }

        [Fact]
        public void OtherExtensionsAreFittedThroughImageMagick()
        {
            AssertSize(64, 32, Thumbnail(TestFiles.Image(200, 100, MagickFormat.WebP), "photo.webp", 64));
        }

        [Fact]
        public void FileThatIsNoImageGivesOnePixel()
        {
            // Unreadable content under an image name yields the 1x1 fallback, not null.
            AssertSize(1, 1, Thumbnail(Encoding.UTF8.GetBytes("not an image"), "notes.png", 64));
        }

        [Fact]
        public void NameWithoutExtensionGivesNoThumbnail()
        {
            // A name with no extension gets null, unlike unreadable content.
            Assert.Null(Thumbnail(TestFiles.Image(20, 10, MagickFormat.Png), "README", 64));
        }
    }
}
