/*
 * Shows a small overview of the current image with a rectangle marking the part the main viewer
 * shows, and makes the panel it sits in draggable. A shared ImageViewerTransformHelper supplies
 * the image's canonical size and visible region. EnsureImgRectOnBird letterboxes the thumbnail
 * into the canvas, and UpdateViewRectFromHelper maps the visible region onto it, so the second
 * depends on the rect the first computes. Dragging the view rectangle maps its position back and
 * pans the helper. Dragging the border moves HostMoveTarget through a TranslateTransform, kept
 * inside its parent or window content minus a bottom padding.
 */
using MagicView.Helpers;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MagicView.UserContents {

    public partial class BirdseyeView : UserControl {

        /// <summary>
        /// Raised by the close button; the control does not hide itself, so the subscriber decides
        /// what closing means.
        /// </summary>
        public event Action CloseRequested;

        public ImageViewerTransformHelper Helper {
            get; set;
        }

        /// <summary>
        /// Setting a new image defers the layout recalculation to the dispatcher, because the
        /// image's canvas may not have its final size yet.
        /// </summary>
        public ImageSource Source {
            get => PART_Image.Source;
            set {
                PART_Image.Source = value;
                InvalidateLayoutAndRect();
            }
        }

        /// <summary>
        /// The element that the title-bar drag, RestoreLastPosition and the positioning methods
        /// move; when it is null, all of them do nothing.
        /// </summary>
        public FrameworkElement HostMoveTarget {
            get; set;
        }

        public string TitleText {
            get;
            set;
        } = "鸟瞰图";

        /// <summary>
        /// View-rectangle drag state: the pointer and rectangle position in canvas coordinates at
        /// mouse-down, so each move is computed from the start rather than accumulated.
        /// </summary>
        private bool _draggingViewRect;
        private Point _dragStartMouse;
        private Point _dragStartRectTopLeft;

        /// <summary>
        /// Where the scaled image sits inside the canvas; Empty whenever there is no source, no
        /// helper or no usable size, which disables the view rectangle and its dragging.
        /// </summary>
        private Rect _imgRectOnBird = Rect.Empty;

        private bool _draggingWindow;
        private Point _dragStartHostMouse;
        private Point _dragStartHostOffset;

        /// <summary>
        /// Panel drag state, in the coordinates of the bounds element: the pointer at mouse-down
        /// and the panel's top-left at that moment.
        /// </summary>
        private Point _dragStartMouseInBounds;
        private Point _dragStartTopLeftInBounds;

        /// <summary>
        /// Height kept free at the bottom of the bounds when dragging or clamping, so the panel
        /// cannot be moved over that strip.
        /// </summary>
        public double MoveBoundsBottomPadding {
            get;
            set;
        } = 50;

        public BirdseyeView() {
            InitializeComponent();

            this.SizeChanged += (_, __) => InvalidateLayoutAndRect();

            PART_Close.Click += (_, __) => CloseRequested?.Invoke();

            PART_Border.MouseLeftButtonDown += TitleBar_MouseLeftButtonDown;
            PART_Border.MouseMove += TitleBar_MouseMove;
            PART_Border.MouseLeftButtonUp += TitleBar_MouseLeftButtonUp;

            PART_ViewRect.MouseLeftButtonDown += ViewRect_MouseLeftButtonDown;
            PART_ViewRect.MouseMove += ViewRect_MouseMove;
            PART_ViewRect.MouseLeftButtonUp += ViewRect_MouseLeftButtonUp;

            // A capture lost before the button is released (e.g. the window is deactivated) ends
            // the drag, so plain mouse moves afterwards do not pan or move the panel.
            PART_ViewRect.LostMouseCapture += (_, __) => _draggingViewRect = false;
            PART_Border.LostMouseCapture += (_, __) => _draggingWindow = false;
        }

        /// <summary>
        /// Call whenever the main viewer zooms or pans; it recomputes the thumbnail placement first
        /// because the view rectangle is mapped relative to it.
        /// </summary>
        public void SyncFromMain() {
            if (Helper == null)
                return;
            EnsureImgRectOnBird();
            UpdateViewRectFromHelper();
        }

        /// <summary>
        /// Queued on the dispatcher so ActualWidth and ActualHeight of the canvas reflect the
        /// latest layout before they are read.
        /// </summary>
        private void InvalidateLayoutAndRect() {
            Dispatcher.BeginInvoke(new Action(() => {
                EnsureImgRectOnBird();
                UpdateViewRectFromHelper();
            }));
        }

        /// <summary>
        /// Uniform fit of the canonical size into the canvas, centred. Example: canvas 200x150,
        /// canonical 1000x500 gives scale min(0.2, 0.3) = 0.2, a 200x100 image at (0, 25).
        /// </summary>
        private void EnsureImgRectOnBird() {
            if (PART_Image.Source == null)
            {
                _imgRectOnBird = Rect.Empty;
                return;
            }

            if (Helper == null)
            {
                _imgRectOnBird = Rect.Empty;
                return;
            }

            double cw = PART_Canvas.ActualWidth;
            double ch = PART_Canvas.ActualHeight;
            // Sizes of 1 DIP or less are treated as not laid out yet.
            if (cw <= 1 || ch <= 1)
            {
                _imgRectOnBird = Rect.Empty;
                return;
            }

            var canonical = Helper.CanonicalSizeDip;
            if (canonical.Width <= 1 || canonical.Height <= 1)
            {
                _imgRectOnBird = Rect.Empty;
                return;
            }

            double scaleX = cw / canonical.Width;
            double scaleY = ch / canonical.Height;
            double scale = Math.Min(scaleX, scaleY);

            double drawW = canonical.Width * scale;
            double drawH = canonical.Height * scale;

            double x = (cw - drawW) * 0.5;
            double y = (ch - drawH) * 0.5;

            _imgRectOnBird = new Rect(x, y, drawW, drawH);

            Canvas.SetLeft(PART_Image, _imgRectOnBird.X);
            Canvas.SetTop(PART_Image, _imgRectOnBird.Y);
            PART_Image.Width = _imgRectOnBird.Width;
            PART_Image.Height = _imgRectOnBird.Height;
        }

        /// <summary>
        /// Maps the helper's visible rectangle, treated as canonical DIP coordinates, onto the
        /// thumbnail. Continuing the 0.2 example, a visible rect at (250, 100) sized 500x250
        /// becomes (50, 45) sized 100x50.
        /// </summary>
        private void UpdateViewRectFromHelper() {
            if (Helper == null || _imgRectOnBird.IsEmpty)
            {
                PART_ViewRect.Visibility = Visibility.Collapsed;
                return;
            }

            Rect vis = Helper.GetVisibleImageRect();
            if (vis.IsEmpty)
            {
                PART_ViewRect.Visibility = Visibility.Collapsed;
                return;
            }

            PART_ViewRect.Visibility = Visibility.Visible;

            var canonical = Helper.CanonicalSizeDip;
            double ratioX = _imgRectOnBird.Width / canonical.Width;
            double ratioY = _imgRectOnBird.Height / canonical.Height;

            double leftOnBird = _imgRectOnBird.X + vis.X * ratioX;
            double topOnBird = _imgRectOnBird.Y + vis.Y * ratioY;
            double rectW = vis.Width * ratioX;
            double rectH = vis.Height * ratioY;

            // A floor of 6 DIP keeps the rectangle visible and grabbable when zoomed far in.
            rectW = Math.Max(6, rectW);
            rectH = Math.Max(6, rectH);

            Canvas.SetLeft(PART_ViewRect, leftOnBird);
            Canvas.SetTop(PART_ViewRect, topOnBird);
            PART_ViewRect.Width = rectW;
            PART_ViewRect.Height = rectH;
        }

        private void ViewRect_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            if (Helper == null)
                return;
            if (_imgRectOnBird.IsEmpty)
                return;

            _draggingViewRect = true;

            // Positions are taken relative to the canvas, not the rectangle, because the rectangle
            // itself moves during the drag.
            _dragStartMouse = e.GetPosition(PART_Canvas);
            _dragStartRectTopLeft = new Point(Canvas.GetLeft(PART_ViewRect), Canvas.GetTop(PART_ViewRect));

            // Capturing the mouse keeps move events coming when the pointer leaves the small
            // rectangle.
            PART_ViewRect.CaptureMouse();
            e.Handled = true;
        }

        private void ViewRect_MouseMove(object sender, MouseEventArgs e) {
            if (!_draggingViewRect)
                return;
            if (Helper == null)
                return;
            if (_imgRectOnBird.IsEmpty)
                return;

            Point cur = e.GetPosition(PART_Canvas);
            double dx = cur.X - _dragStartMouse.X;
            double dy = cur.Y - _dragStartMouse.Y;

            double newLeft = _dragStartRectTopLeft.X + dx;
            double newTop = _dragStartRectTopLeft.Y + dy;

            // Keeps the rectangle inside the thumbnail image, so the derived pan target never lies
            // outside the image.
            newLeft = Math.Max(_imgRectOnBird.Left, Math.Min(_imgRectOnBird.Right - PART_ViewRect.Width, newLeft));
            newTop = Math.Max(_imgRectOnBird.Top, Math.Min(_imgRectOnBird.Bottom - PART_ViewRect.Height, newTop));

            Canvas.SetLeft(PART_ViewRect, newLeft);
            Canvas.SetTop(PART_ViewRect, newTop);

            // Reverses the mapping used by UpdateViewRectFromHelper: with ratio 0.2, a rectangle
            // left edge at 70 DIP on a thumbnail starting at 0 becomes 350 canonical DIP.
            var canonical = Helper.CanonicalSizeDip;
            double ratioToCanonicalX = canonical.Width / _imgRectOnBird.Width;
            double ratioToCanonicalY = canonical.Height / _imgRectOnBird.Height;

            double targetVisibleX = (newLeft - _imgRectOnBird.X) * ratioToCanonicalX;
            double targetVisibleY = (newTop - _imgRectOnBird.Y) * ratioToCanonicalY;

            Helper.PanToVisibleTopLeft(new Point(targetVisibleX, targetVisibleY));

            e.Handled = true;
        }

        private void ViewRect_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            if (!_draggingViewRect)
                return;

            _draggingViewRect = false;
            PART_ViewRect.ReleaseMouseCapture();
            e.Handled = true;
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            if (HostMoveTarget == null)
                return;

            // A panel without a TranslateTransform gets a fresh one, replacing any other render
            // transform it had.
            if (HostMoveTarget.RenderTransform is not TranslateTransform tt)
            {
                tt = new TranslateTransform(0, 0);
                HostMoveTarget.RenderTransform = tt;
            }

            FrameworkElement bounds = GetMoveBoundsElement(HostMoveTarget);
            if (bounds == null)
                return;

            _draggingWindow = true;
            _dragStartHostOffset = new Point(tt.X, tt.Y);

            _dragStartMouseInBounds = e.GetPosition(bounds);

            // The panel's current top-left inside the bounds, including the existing translation;
            // clamping works on this layout position rather than on the raw offset.
            GeneralTransform gt = HostMoveTarget.TransformToAncestor(bounds);
            _dragStartTopLeftInBounds = gt.Transform(new Point(0, 0));

            PART_Border.CaptureMouse();
            e.Handled = true;
        }

        private void TitleBar_MouseMove(object sender, MouseEventArgs e) {
            if (!_draggingWindow)
                return;
            if (HostMoveTarget == null)
                return;

            FrameworkElement bounds = GetMoveBoundsElement(HostMoveTarget);
            if (bounds == null)
                return;

            // Checked again here because RenderTransform can be replaced between mouse-down and
            // move.
            if (HostMoveTarget.RenderTransform is not TranslateTransform tt)
            {
                tt = new TranslateTransform(0, 0);
                HostMoveTarget.RenderTransform = tt;
            }

            Point curMouseInBounds = e.GetPosition(bounds);
            double mouseDx = curMouseInBounds.X - _dragStartMouseInBounds.X;
            double mouseDy = curMouseInBounds.Y - _dragStartMouseInBounds.Y;

            double newLeft = _dragStartTopLeftInBounds.X + mouseDx;
            double newTop = _dragStartTopLeftInBounds.Y + mouseDy;

            double w = HostMoveTarget.ActualWidth;
            double h = HostMoveTarget.ActualHeight;
            double bw = bounds.ActualWidth;
            double bhUsable = Math.Max(0, bounds.ActualHeight - MoveBoundsBottomPadding);

            // With no measurable sizes the move follows the pointer unclamped.
            if (w <= 0 || h <= 0 || bw <= 0 || bhUsable <= 0)
            {
                tt.X = _dragStartHostOffset.X + mouseDx;
                tt.Y = _dragStartHostOffset.Y + mouseDy;
                e.Handled = true;
                return;
            }

            // Example: bounds 800x600 with padding 50 leave 550 usable height; a 200x150 panel may
            // go from (0, 0) to (600, 400).
            double minLeft = 0;
            double minTop = 0;
            double maxLeft = bw - w;
            double maxTop = bhUsable - h;

            double clampedLeft = Clamp(newLeft, minLeft, maxLeft);
            double clampedTop = Clamp(newTop, minTop, maxTop);

            // The clamped change in layout position is added to the starting translation, so the
            // offset moves exactly as far as the panel is allowed to.
            double finalMouseDx = clampedLeft - _dragStartTopLeftInBounds.X;
            double finalMouseDy = clampedTop - _dragStartTopLeftInBounds.Y;

            tt.X = _dragStartHostOffset.X + finalMouseDx;
            tt.Y = _dragStartHostOffset.Y + finalMouseDy;

            e.Handled = true;
        }

        private void TitleBar_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            if (!_draggingWindow)
                return;

            _draggingWindow = false;
            ((UIElement)sender).ReleaseMouseCapture();

            // Only a completed title-bar drag or ClampToBounds records LastPosition; the other
            // positioning methods do not.
            if (HostMoveTarget?.RenderTransform is TranslateTransform tt)
            {
                LastPosition = new Point(tt.X, tt.Y);
            }

            e.Handled = true;
        }

        /// <summary>
        /// Reapplies the offset saved by the last drag or clamp; before any of those it is (0, 0).
        /// </summary>
        public void RestoreLastPosition() {
            if (HostMoveTarget == null)
                return;

            if (HostMoveTarget.RenderTransform is not TranslateTransform tt)
            {
                tt = new TranslateTransform();
                HostMoveTarget.RenderTransform = tt;
            }

            tt.X = this.LastPosition.X;
            tt.Y = this.LastPosition.Y;
        }

        public Point LastPosition {
            get; private set;
        }

        /// <summary>
        /// 设置右下角位置
        /// </summary>
        public void SetDefaultPositionBottomRight(double marginRight = 10, double marginBottom = 10, double bottomReserved = 50) {
            if (HostMoveTarget == null)
                return;

            FrameworkElement bounds = GetMoveBoundsElement(HostMoveTarget);
            if (bounds == null)
                return;

            if (HostMoveTarget.RenderTransform is not TranslateTransform tt)
            {
                tt = new TranslateTransform();
                HostMoveTarget.RenderTransform = tt;
            }

            double bw = bounds.ActualWidth;
            double bh = bounds.ActualHeight;
            double w = HostMoveTarget.ActualWidth;
            double h = HostMoveTarget.ActualHeight;

            if (bw <= 1 || bh <= 1 || w <= 1 || h <= 1)
                return;

            double left = bw - w - marginRight;
            double top = bh - h - marginBottom - bottomReserved;

            tt.X = left;
            tt.Y = top;
        }

        /// <summary>
        /// Pulls the current translation back into the same area the drag allows, then records it
        /// as LastPosition; useful after the host resizes.
        /// </summary>
        public void ClampToBounds() {
            if (HostMoveTarget == null)
                return;

            FrameworkElement bounds = GetMoveBoundsElement(HostMoveTarget);
            if (bounds == null)
                return;

            if (HostMoveTarget.RenderTransform is not TranslateTransform tt)
                return;

            double w = HostMoveTarget.ActualWidth;
            double h = HostMoveTarget.ActualHeight;
            double bw = bounds.ActualWidth;
            double bhUsable = Math.Max(0, bounds.ActualHeight - MoveBoundsBottomPadding);

            if (w <= 0 || h <= 0 || bw <= 0 || bhUsable <= 0)
                return;

            tt.X = Clamp(tt.X, 0, bw - w);
            tt.Y = Clamp(tt.Y, 0, bhUsable - h);

            LastPosition = new Point(tt.X, tt.Y);
        }

        /// <summary>
        /// When the range is inverted, i.e. the panel is larger than the bounds, it pins to the
        /// minimum, so the panel's top or left edge stays visible.
        /// </summary>
        private static double Clamp(double v, double min, double max) {
            if (max < min)
                return min;
            if (v < min)
                return min;
            if (v > max)
                return max;
            return v;
        }

        /// <summary>
        /// Prefers the visual parent once it has a size; otherwise falls back to the window's
        /// content, and returns null when neither exists.
        /// </summary>
        private FrameworkElement GetMoveBoundsElement(FrameworkElement hostMoveTarget) {
            var parent = VisualTreeHelper.GetParent(hostMoveTarget) as FrameworkElement;
            if (parent != null && parent.ActualWidth > 0 && parent.ActualHeight > 0)
                return parent;

            var window = Window.GetWindow(hostMoveTarget);
            if (window?.Content is FrameworkElement ce)
                return ce;

            return null;
        }
    }
}
