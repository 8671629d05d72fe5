/*
 * Pans and zooms a content element inside a clipping canvas by driving a transform group that
 * scales and then translates, so a host point equals a content point times the scale plus the
 * translation. Wheel, left-button drag and host resizing reach this transform through handlers on
 * the host, while public methods fit, reset, zoom to 1:1, pan to a point or swap the image source
 * while holding a host point still. The content size in DIPs must be given with
 * SetCanonicalSizeDip first; until then FitToViewport, ZoomToActualSize, anchored source swaps and
 * clamping leave the transform unchanged. Most changes end in ClampToBounds, which keeps a larger
 * image covering the padded viewport and can center a smaller one, and then raise ViewChanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MagicView.Helpers
{
    public sealed class ImageViewerTransformHelper : IDisposable
    {
        // Host surface (your viewport container / ScrollViewer content canvas)
        private readonly Canvas _host;

        // Content element being transformed (your Image.Parent)
        private readonly FrameworkElement _content;

        // Image whose Source we can replace
        private readonly Image _image;

        // Internal transforms
        private readonly TransformGroup _group = new TransformGroup();
        /// <summary>
        /// Every writer sets ScaleX and ScaleY together to the same value, so the zoom stays
        /// uniform and ScaleX alone can stand for the current scale.
        /// </summary>
        private readonly ScaleTransform _scale = new ScaleTransform(1.0, 1.0);
        private readonly TranslateTransform _translate = new TranslateTransform(0, 0);

        // Explicit canonical geometry (DIP).
        private Size _contentSizeDip = new Size(0, 0);

        // Pan state
        private bool _isPanning;
        /// <summary>
        /// Host position where the drag began; every move measures its offset from here rather than
        /// from the previous move, so small errors do not accumulate.
        /// </summary>
        private Point _panStartPoint;
        /// <summary>
        /// Translation at the start of the drag; the new translation is this plus the total pointer
        /// offset.
        /// </summary>
        private Point _panStartTranslate;

        // Policy
        public double MinScale { get; set; } = 0.05;
        /// <summary>
        /// MinScale and MaxScale are applied by the wheel, FitToViewport and ZoomToActualSize;
        /// Reset writes 1.0 directly without checking them.
        /// </summary>
        public double MaxScale { get; set; } = 50.0;
        /// <summary>
        /// One wheel notch zooms in by this factor when Delta is positive and by its reciprocal
        /// otherwise, whatever the size of Delta; with 1.15, the scale goes 1.0 to 1.15 and back by
        /// dividing by 1.15.
        /// </summary>
        public double WheelZoomFactor { get; set; } = 1.15;

        // Optional: small padding so the image never gets flush against edges
        public double BoundaryPadding { get; set; } = 0.0;

        /// <summary>
        /// Composite of scale then translate, mapping image-local DIPs to host coordinates.
        /// </summary>
        public Matrix ViewMatrix => _group.Value;
        public double CurrentScale => _scale.ScaleX;

        // Expose canonical DIP size (if you need it for debugging/HUD)
        public Size CanonicalSizeDip => _contentSizeDip;

        /// <summary>
        /// The content must be a child whose layout origin matches the host origin, because all
        /// math treats the content's local (0,0) as the image origin.
        /// </summary>
        public ImageViewerTransformHelper(Canvas host, FrameworkElement content, Image imageForSource)
        {
            _host = host ?? throw new ArgumentNullException(nameof(host));
            _content = content ?? throw new ArgumentNullException(nameof(content));
            _image = imageForSource ?? throw new ArgumentNullException(nameof(imageForSource));

            // Child order matters: the group applies the scale first and the translate second,
            // which is what every formula in this class assumes.
            _group.Children.Add(_scale);
            _group.Children.Add(_translate);

            _content.RenderTransform = _group;

            // Content pushed outside the host by panning or zooming is not drawn over neighbouring
            // UI.
            _host.ClipToBounds = true;

            // Input is taken on the host rather than the content, so drags and wheel zooms also
            // work over blank space around a small image.
            _host.MouseWheel += OnMouseWheel;
            _host.MouseLeftButtonDown += OnMouseLeftButtonDown;
            _host.MouseLeftButtonUp += OnMouseLeftButtonUp;
            _host.MouseMove += OnMouseMove;
            _host.LostMouseCapture += OnLostMouseCapture;

            _host.SizeChanged += OnHostSizeChanged;
        }

        /// <summary>
        /// Only detaches the handlers; the content keeps the transform group and its last values.
        /// </summary>
        public void Dispose()
        {
            _host.MouseWheel -= OnMouseWheel;
            _host.MouseLeftButtonDown -= OnMouseLeftButtonDown;
            _host.MouseLeftButtonUp -= OnMouseLeftButtonUp;
            _host.MouseMove -= OnMouseMove;
            _host.LostMouseCapture -= OnLostMouseCapture;

            _host.SizeChanged -= OnHostSizeChanged;
        }

        // ---------------------------------------------------------------------------------
        // Canonical geometry setter (ImageViewer decides this)
        // ---------------------------------------------------------------------------------
        public void SetCanonicalSizeDip(double widthDip, double heightDip)
        {
            // Zero or negative sizes are ignored, so a previous valid size stays in force.
            if (widthDip <= 0 || heightDip <= 0) return;

            // Setting Width and Height gives the content the same layout size as the canonical
            // geometry, so the transformed rectangle in ClampToBounds matches what is drawn.
            _content.Width = widthDip;
            _content.Height = heightDip;
            _contentSizeDip = new Size(widthDip, heightDip);
            // IMPORTANT: do NOT clamp here (promotion needs viewport preserved first)
        }

        /// <summary>
        /// Returns the on-screen size at the current scale, for example 1600x900 DIP at scale 0.5
        /// gives 800x450; before a size is set it returns 0x0.
        /// </summary>
        public Size GetDisplayedSizeDip()
        {
            double wDip = _contentSizeDip.Width;
            double hDip = _contentSizeDip.Height;

            if (wDip <= 0 || hDip <= 0)
                return new Size(0, 0);

            double scale = _scale.ScaleX;
            return new Size(wDip * scale, hDip * scale);
        }

        // Replace Source while keeping current view (Anchor DPI promotion, etc.)
        public void SetSourceKeepView(ImageSource newSource)
        {
            // A null source is ignored and the current source stays in place.
            if (newSource == null) return;

            // The transform is not touched, so the view stays where it was and only clamping can
            // move it if the new source changes nothing about the geometry.
            _image.Source = newSource;

            ClampToBounds(centerIfSmall: false);
            RaiseViewChanged();
        }

        // Keep VIEWPORT CENTER fixed (recommended for DPI promotion)
        public void SetSourceKeepViewport(ImageSource newSource)
        {
            if (newSource == null) return;

            double w = _host.ActualWidth;
            double h = _host.ActualHeight;
            // Before the host has been laid out there is no meaningful center, so nothing is
            // swapped.
            if (w <= 1 || h <= 1)
                return;

            SetSourceKeepViewport(newSource, new Point(w / 2.0, h / 2.0));
            RaiseViewChanged();
        }

        // Keep an arbitrary anchorInHost fixed (pivot anchoring)
        public void SetSourceKeepViewport(ImageSource newSource, Point anchorInHost)
        {
            if (newSource == null) return;

            double viewW = _host.ActualWidth;
            double viewH = _host.ActualHeight;
            if (viewW <= 1 || viewH <= 1)
                return;

            // If canonical geometry is not known yet, do NOT attempt to infer anything.
            if (_contentSizeDip.Width <= 0 || _contentSizeDip.Height <= 0)
                return;

            // 1) Compute focus in IMAGE space under current transform
            Matrix m = _group.Value;
            // A zero scale would make the matrix singular; the swap is then skipped entirely.
            if (!m.HasInverse)
                return;

            m.Invert();
            // Image-local coordinate currently under the anchor, found by inverting the host
            // mapping: (anchor - translate) / scale.
            var focusInImage = m.Transform(anchorInHost);

            // 2) Swap source first (texture only; geometry remains canonical)
            _image.Source = newSource;

            // 3) After swap, do NOT recompute canonical size from the new decode context
            // Recompute translate so focusInImage stays at anchorInHost
            double s = _scale.ScaleX;
            double sy = _scale.ScaleY;
            // Solves host = image * scale + translate for translate, so the same image point lands
            // back on the anchor.
            _translate.X = anchorInHost.X - (focusInImage.X * s);
            _translate.Y = anchorInHost.Y - (focusInImage.Y * sy);

            // Don't force-center; clamp only if out of bounds (kind to continuity)
            ClampToBounds(centerIfSmall: false);
            RaiseViewChanged();
        }

        /// <summary>
        /// Identity transform followed by a centering clamp; an image smaller than the padded
        /// viewport ends up centered, a larger one keeps its top-left near the origin.
        /// </summary>
        public void Reset()
        {
            _scale.ScaleX = 1.0;
            _scale.ScaleY = 1.0;
            _translate.X = 0.0;
            _translate.Y = 0.0;

            ClampToBounds(centerIfSmall: true);
            RaiseViewChanged();
        }

        public void ZoomToActualSize(bool centerViewport = true)
        {
            double viewW = _host.ActualWidth;
            double viewH = _host.ActualHeight;
            if (viewW <= 1 || viewH <= 1) return;

            double wDip = _contentSizeDip.Width;
            double hDip = _contentSizeDip.Height;
            if (wDip <= 0 || hDip <= 0) return;

            // The translation is cleared first so that, with centering off, the image's top-left
            // sits at the host origin before clamping.
            _translate.X = 0.0;
            _translate.Y = 0.0;

            // Normally 1.0, giving one image DIP per host DIP; if MinScale were above 1 it would
            // be MinScale instead.
            double s = Clamp(1.0, MinScale, MaxScale);

            _scale.ScaleX = s;
            _scale.ScaleY = s;

            if (centerViewport)
            {
                double pad = BoundaryPadding;
                double availableW = Math.Max(0.0, viewW - pad * 2);
                double availableH = Math.Max(0.0, viewH - pad * 2);

                // Center of the padded area, not of the raw host, so padding on both sides stays
                // symmetric.
                var viewportCenter = new Point(pad + availableW / 2.0, pad + availableH / 2.0);
                var imageCenter = new Point(wDip / 2.0, hDip / 2.0);

                // Places the image center on the viewport center: translate = viewportCenter -
                // imageCenter * scale.
                _translate.X = viewportCenter.X - (imageCenter.X * s);
                _translate.Y = viewportCenter.Y - (imageCenter.Y * s);
            }

            ClampToBounds(centerIfSmall: true);
            RaiseViewChanged();
        }

        public void FitToViewport(bool centerImage = true)
        {
            double viewW = _host.ActualWidth;
            double viewH = _host.ActualHeight;
            if (viewW <= 1 || viewH <= 1) return;

            double wDip = _contentSizeDip.Width;
            double hDip = _contentSizeDip.Height;
            if (wDip <= 0 || hDip <= 0) return;

            // Cleared so that with centering off the fitted image starts at the host origin.
            ResetTranslation();

            double pad = BoundaryPadding;
            double availableW = Math.Max(0.0, viewW - pad * 2);
            double availableH = Math.Max(0.0, viewH - pad * 2);

            double scaleX = availableW / wDip;
            double scaleY = availableH / hDip;

            // The smaller ratio makes the whole image fit; for an 800x600 view and a 1600x900
            // image, 0.5 and 0.667 give 0.5, a displayed size of 800x450.
            double s = Math.Min(scaleX, scaleY);
            s = Clamp(s, MinScale, MaxScale);

            _scale.ScaleX = s;
            _scale.ScaleY = s;

            if (centerImage)
            {
                var viewportCenter = new Point(pad + availableW / 2.0, pad + availableH / 2.0);
                var imageCenter = new Point(wDip / 2.0, hDip / 2.0);

                // Continuing the example, translate becomes (400 - 800*0.5, 300 - 450*0.5) = (0,
                // 75), leaving equal bands above and below.
                _translate.X = viewportCenter.X - (imageCenter.X * s);
                _translate.Y = viewportCenter.Y - (imageCenter.Y * s);
            }

            ClampToBounds(centerIfSmall: true);
            RaiseViewChanged();
        }

        // ---------------------------------------------------------------------------------
        // Event
        // ---------------------------------------------------------------------------------
        public event EventHandler ViewChanged;

        /// <summary>
        /// Raised after any change to scale or translation, including ones that ClampToBounds
        /// undoes.
        /// </summary>
        private void RaiseViewChanged()
        {
            ViewChanged?.Invoke(this, EventArgs.Empty);
        }

        // ---------------------------------------------------------------------------------
        // Events
        // ---------------------------------------------------------------------------------
        private void OnHostSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Viewport changed: clamp only (do NOT re-derive anything here)
            ClampToBounds(centerIfSmall: false);
            // No centering here, so a resize keeps the user's pan and only removes blank gaps the
            // new size reveals.
            RaiseViewChanged();
        }

        private void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Position in host coordinates is the pivot, so the point under the cursor stays under
            // it while zooming.
            var pos = e.GetPosition(_host);
            double factor = (e.Delta > 0) ? WheelZoomFactor : (1.0 / WheelZoomFactor);

            // The limit is applied before the pivot math, so at MaxScale a further notch gives a
            // ratio of 1 and leaves the view unchanged.
            double nextScale = Clamp(_scale.ScaleX * factor, MinScale, MaxScale);
            ZoomAroundPoint(nextScale, pos);
            ClampToBounds(centerIfSmall: false);

            // Marked handled so a surrounding ScrollViewer does not also scroll on the same wheel
            // input.
            e.Handled = true;
            RaiseViewChanged();
        }

        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _isPanning = true;
            _panStartPoint = e.GetPosition(_host);
            _panStartTranslate = new Point(_translate.X, _translate.Y);

            // Capture keeps MouseMove events coming to the host even when the pointer leaves it
            // mid-drag.
            _host.CaptureMouse();
            e.Handled = true;
        }

        private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Stops the drag and releases capture before the final clamp.
            EndPanning();
            ClampToBounds(centerIfSmall: false);
            e.Handled = true;
        }

        private void OnLostMouseCapture(object sender, MouseEventArgs e)
        {
            // Covers capture being taken away, for example by another window, so a drag never
            // stays active without the button held.
            EndPanning();
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (!_isPanning)
                return;

            var pos = e.GetPosition(_host);
            // Total offset from the drag start, not from the last move.
            var delta = pos - _panStartPoint;

            _translate.X = _panStartTranslate.X + delta.X;
            _translate.Y = _panStartTranslate.Y + delta.Y;

            // Clamping during the drag means the image cannot be pulled past its edges into blank
            // space.
            ClampToBounds(centerIfSmall: false);
            RaiseViewChanged();

            e.Handled = true;
        }

        private void EndPanning()
        {
            // Returns early when no drag is active, which also covers a second call from the
            // LostMouseCapture that ReleaseMouseCapture raises.
            if (!_isPanning) return;

            // Cleared before the release, so the re-entrant LostMouseCapture call finds nothing to
            // do.
            _isPanning = false;

            if (_host.IsMouseCaptured)
                _host.ReleaseMouseCapture();
        }

        // ---------------------------------------------------------------------------------
        // Zoom / Pan math (anchor invariance)
        // ---------------------------------------------------------------------------------
        private void ZoomAroundPoint(double nextScale, Point pivotInHost)
        {
            double currentScale = _scale.ScaleX;
            // A near-zero scale is treated as 1 to avoid dividing by zero in the ratio.
            if (Math.Abs(currentScale) < 0.000000000001) currentScale = 1.0;

            double ratio = nextScale / currentScale;

            // translate then scale => screen = content * scale + translate
            double currentTranslateX = _translate.X;
            double currentTranslateY = _translate.Y;

            // Keeps the pivot fixed: the image point under it is (pivot - t) / s, and the new
            // translation puts it back at the pivot after scaling by ratio; with pivot 100, t 20
            // and scale 1 to 2, t becomes 100 - 2*80 = -60.
            _translate.X = pivotInHost.X - ratio * (pivotInHost.X - currentTranslateX);
            _translate.Y = pivotInHost.Y - ratio * (pivotInHost.Y - currentTranslateY);

            _scale.ScaleX = nextScale;
            _scale.ScaleY = nextScale;
        }

        // ---------------------------------------------------------------------------------
        // Boundary clamping (no blank drift)
        // ---------------------------------------------------------------------------------
        private void ClampToBounds(bool centerIfSmall)
        {
            double viewW = _host.ActualWidth;
            double viewH = _host.ActualHeight;
            // Before layout, or without canonical geometry, there is nothing to clamp against.
            if (viewW <= 1 || viewH <= 1) return;

            // If canonical geometry is not known yet, do NOT attempt to infer anything.
            if (_contentSizeDip.Width <= 0 || _contentSizeDip.Height <= 0) return;

            double pad = BoundaryPadding;

            // The padded viewport: the image edges are kept relative to this box, not the raw host
            // edges.
            var container = new Rect(
                x: pad,
                y: pad,
                width: Math.Max(0.0, viewW - pad * 2),
                height: Math.Max(0.0, viewH - pad * 2)
            );

            var imageRect = new Rect(0, 0, _contentSizeDip.Width, _contentSizeDip.Height);
            // Maps the untransformed image bounds through the current scale and translate into
            // host space.
            imageRect.Transform(_group.Value);

            double dx = 0.0;
            double dy = 0.0;

            // X-axis
            if (imageRect.Width >= container.Width)
            {
                // For an image at least as wide as the box, only one of these two can apply: a gap
                // on the left shifts it left, a gap on the right shifts it right; an 800 box and a
                // 1000-wide image with its left at 50 gives dx = -50.
                if (imageRect.Left > container.Left) dx = container.Left - imageRect.Left;
                if (imageRect.Right < container.Right) dx = container.Right - imageRect.Right;
            }
            else
            {
                // A narrower image is left where it is unless centering is requested; then an 800
                // box and a 400-wide image with its left at 100 gives dx = 200 - 100 = 100.
                if (centerIfSmall)
                    dx = (container.Left + (container.Width - imageRect.Width) / 2.0) - imageRect.Left;
            }

            // Y-axis
            if (imageRect.Height >= container.Height)
            {
                // Same rule as the X axis, applied to top and bottom.
                if (imageRect.Top > container.Top) dy = container.Top - imageRect.Top;
                if (imageRect.Bottom < container.Bottom) dy = container.Bottom - imageRect.Bottom;
            }
            else
            {
                if (centerIfSmall)
                    dy = (container.Top + (container.Height - imageRect.Height) / 2.0) - imageRect.Top;
            }

            // Corrections below a millionth of a DIP are ignored, so rounding noise does not nudge
            // the translation.
            if (Math.Abs(dx) > 0.000001) _translate.X += dx;
            if (Math.Abs(dy) > 0.000001) _translate.Y += dy;
        }

        private void ResetTranslation()
        {
            _translate.X = 0.0;
            _translate.Y = 0.0;
        }

        /// <summary>
        /// Returns min for values below min and max for values above max, checked in that order.
        /// </summary>
        private static double Clamp(double value, double min, double max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Scrolls so the given image-local point sits at the padded top-left corner at the current
        /// scale.
        /// </summary>
        public void PanToVisibleTopLeft(Point targetTopLeftInImage)
        {
            double viewW = _host.ActualWidth;
            double viewH = _host.ActualHeight;
            if (viewW <= 1 || viewH <= 1) return;

            double padding = BoundaryPadding;

            // Place the target coordinate AT the padding mark (Top-Left)
            double viewportX = padding;
            double viewportY = padding;

            double s = _scale.ScaleX;

            // translate = padding - target * scale, so the target maps exactly onto the padding
            // mark.
            _translate.X = viewportX - (targetTopLeftInImage.X * s);
            _translate.Y = viewportY - (targetTopLeftInImage.Y * s);

            // Use centerIfSmall: true so if the image is smaller than the box, it floats nicely
            ClampToBounds(centerIfSmall: true);
            RaiseViewChanged();
        }

        // ---------------------------------------------------------------------------------
        // IMAGE-SPACE ANCHOR HELPERS
        // ---------------------------------------------------------------------------------

        /// <summary>
        /// Convert a point in viewport (host) space to image-local space
        /// (the canonical _contentSizeDip coordinate space).
        /// </summary>
        public Point HostToImage(Point pointInHost)
        {
            Matrix m = _group.Value;
            // NaN coordinates signal a non-invertible transform, such as a zero scale, instead of
            // throwing.
            if (!m.HasInverse) return new Point(double.NaN, double.NaN);

            m.Invert();
            return m.Transform(pointInHost);
        }

        /// <summary>
        /// Convert an image-local point into viewport space using the current transform.
        /// </summary>
        public Point ImageToHost(Point pointInImage)
        {
            // Uses the current composite matrix: host = image * scale + translate.
            return _group.Value.Transform(pointInImage);
        }

        /// <summary>
        /// Returns the visible viewport rectangle expressed in IMAGE-LOCAL DIP coordinates.
        /// </summary>
        public Rect GetVisibleImageRect()
        {
            double viewW = _host.ActualWidth;
            double viewH = _host.ActualHeight;
            // An empty rect is returned before layout, when no viewport exists yet.
            if (viewW <= 1 || viewH <= 1) return Rect.Empty;

            double pad = BoundaryPadding;

            // Viewport rect in host space (with padding)
            var viewHost = new Rect(
                x: pad,
                y: pad,
                width: Math.Max(0.0, viewW - pad * 2),
                height: Math.Max(0.0, viewH - pad * 2)
            );

            // Map viewport corners into IMAGE space
            Point a = HostToImage(new Point(viewHost.Left, viewHost.Top));
            Point b = HostToImage(new Point(viewHost.Right, viewHost.Top));
            Point c = HostToImage(new Point(viewHost.Right, viewHost.Bottom));
            Point d = HostToImage(new Point(viewHost.Left, viewHost.Bottom));

            double minX = Math.Min(Math.Min(a.X, b.X), Math.Min(c.X, d.X));
            double maxX = Math.Max(Math.Max(a.X, b.X), Math.Max(c.X, d.X));
            double minY = Math.Min(Math.Min(a.Y, b.Y), Math.Min(c.Y, d.Y));
            double maxY = Math.Max(Math.Max(a.Y, b.Y), Math.Max(c.Y, d.Y));

            var rectImage = new Rect(new Point(minX, minY), new Point(maxX, maxY));

            // Clamp to canonical content bounds (0..w, 0..h) in IMAGE space
            var canon = new Rect(0, 0, _contentSizeDip.Width, _contentSizeDip.Height);
            // Trims the region to the image itself; if the view shows none of the image, the
            // result becomes Rect.Empty.
            rectImage.Intersect(canon);

            return rectImage;
        }
    }
}
