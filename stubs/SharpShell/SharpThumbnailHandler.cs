// Stand-in for SharpShell's thumbnail handler base class (the library is not served by NuGet),
// written from its callers: MyThumbnailHandler overrides GetThumbnailImage and reads
// SelectedItemStream. Initialize and GetThumbnail are the two calls the host (Explorer) makes,
// IInitializeWithStream.Initialize and IThumbnailProvider.GetThumbnail in plain managed form.
using System.Drawing;
using System.IO;
using SharpShell.Helpers;

namespace SharpShell.SharpThumbnailHandler
{
    public abstract class SharpThumbnailHandler
    {
        /// <summary>
        /// The item's stream, as the host handed it over, with the item's name.
        /// </summary>
        protected NamedStream SelectedItemStream { get; private set; }

        /// <summary>
        /// Host call: hands over the item's stream and its name (IInitializeWithStream.Initialize).
        /// </summary>
        public void Initialize(Stream stream, string name)
        {
            SelectedItemStream = new NamedStream(stream, name);
        }

        /// <summary>
        /// Host call: asks for a thumbnail of at most cx pixels a side (IThumbnailProvider.GetThumbnail);
        /// null means no thumbnail, the host keeps its default one.
        /// </summary>
        public Bitmap GetThumbnail(uint cx)
        {
            return GetThumbnailImage(cx);
        }

        /// <summary>
        /// Makes the thumbnail for SelectedItemStream; width is the requested edge in pixels.
        /// </summary>
        protected abstract Bitmap GetThumbnailImage(uint width);
    }
}
