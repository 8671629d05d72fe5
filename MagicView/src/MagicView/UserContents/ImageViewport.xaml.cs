/*
 * Hosts the main image canvas and owns the ImageViewerTransformHelper that does zooming and
 * panning, exposing it as Viewer for other panels. When ImageSource changes, the pixel dimensions
 * from OriginalWidth and OriginalHeight are converted to DIPs using the bitmap's DPI and passed to
 * the helper before the source itself. After layout, images that fit are shown 1:1 and larger ones
 * are fitted.
 */
using MagicView.Helpers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MagicView.UserContents {
    public partial class ImageViewport : UserControl {



        private ImageViewerTransformHelper _viewer;

        public static readonly DependencyProperty ImageSourceProperty =
               DependencyProperty.Register(
                   nameof(ImageSource),
                   typeof(ImageSource),
                   typeof(ImageViewport),
                   new PropertyMetadata(null, OnImageSourceChanged));

        public ImageSource ImageSource {
            get => (ImageSource)GetValue(ImageSourceProperty);
            set => SetValue(ImageSourceProperty, value);
        }

        /// <summary>
        /// 当ImageSource的时候，会触发相应的该值
        /// </summary>
        /// <param name="d"></param>
        /// <param name="e"></param>
        private static void OnImageSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {

            Img.Helpers.LogHelper.AddLog("====================  OnImageSourceChanged  =======================");
            var self = (ImageViewport)d;
            // The helper is created in the constructor, so this guard matters only if the property
            // changes before construction completes.
            if (self._viewer == null)
                return;
            if (e.NewValue is not ImageSource src)
                return;

            // DPI处理
            double dpi = 96.0;
            // Non-bitmap sources and bitmaps reporting no DPI are treated as 96 DPI, i.e. one
            // pixel per DIP.
            if (src is BitmapSource bs && bs.DpiX > 0)
                dpi = bs.DpiX;

            // 设置从"物理像素到设备独立像素"的转换
            double targetWidth = self.OriginalWidth * 96.0 / dpi;
            // Example: 1920 pixels at 144 DPI gives 1920 * 96 / 144 = 1280 DIP.
            double targetHeight = self.OriginalHeight * 96.0 / dpi;
            self._viewer.SetCanonicalSizeDip(targetWidth, targetHeight);

            // 设置图片源
            self._viewer.SetSourceKeepViewport(src);

            // 延迟自适应，确保布局完成
            self.Dispatcher.BeginInvoke(() => {
                // Runs at Loaded priority so the canvas has its size; an unmeasured canvas counts
                // as not smaller and leads to fitting.
                if (self.IsImageSmallerThanWindowClientArea())
                {
                    self.Viewer.ZoomToActualSize(true);
                }
                else
                {
                    self.Viewer.FitToViewport(true);
                }

            }, System.Windows.Threading.DispatcherPriority.Loaded);


        }

        /// <summary>
        /// Pixel dimensions of the image, read when ImageSource changes; they need to be set before
        /// the source for the new size to be used.
        /// </summary>
        public static readonly DependencyProperty OriginalWidthProperty =
            DependencyProperty.Register(nameof(OriginalWidth), typeof(int), typeof(ImageViewport), new PropertyMetadata(0));

        public int OriginalWidth {
            get => (int)GetValue(OriginalWidthProperty);
            set => SetValue(OriginalWidthProperty, value);
        }

        public static readonly DependencyProperty OriginalHeightProperty =
          DependencyProperty.Register(nameof(OriginalHeight), typeof(int), typeof(ImageViewport), new PropertyMetadata(0));


        public int OriginalHeight {
            get => (int)GetValue(OriginalHeightProperty);
            set => SetValue(OriginalHeightProperty, value);
        }

        /// <summary>
        /// 暴露内部 Helper 供 UI（Birdseye 等）访问
        /// </summary>
        public ImageViewerTransformHelper Viewer => _viewer;

        /// <summary>
        /// The helper drives the three named XAML elements; scale is limited to 0.05–50 and each
        /// wheel step zooms by a factor of 1.15.
        /// </summary>
        public ImageViewport() {
            InitializeComponent();

            // 直接使用 XAML 中的控件，构建 Helper
            _viewer = new ImageViewerTransformHelper(this.MainCanvas, this.ImageContainer, this.MainImage);
            _viewer.MinScale = 0.05;
            _viewer.MaxScale = 50.0;


            _viewer.WheelZoomFactor = 1.15;
        }

        /// <summary>
        /// 图片小则1:1，大则等比缩小到可见
        /// </summary>
        public void AutoFitOrActual() {
            // Same decision as the source-change handler, except that an unmeasured canvas or
            // empty image size leaves the zoom unchanged instead of fitting.
            var viewportW = MainCanvas.ActualWidth;
            var viewportH = MainCanvas.ActualHeight;
            if (viewportW <= 1 || viewportH <= 1)
                return;

            var imgW = Viewer.CanonicalSizeDip.Width;
            var imgH = Viewer.CanonicalSizeDip.Height;
            if (imgW <= 0 || imgH <= 0)
                return;

            // 原图较小 -> 显示 1:1
            if (imgW <= viewportW && imgH <= viewportH)
            {
                Viewer.ZoomToActualSize(true);
            }
            else
            {
                Viewer.FitToViewport(true);
            }
        }

        /// <summary>
        /// 判断图片大小是否小于或等于视窗将显示的大小
        /// </summary>
        /// <returns></returns>
        public bool IsImageSmallerThanWindowClientArea() {
            // Returns false while the canvas is 1 DIP or smaller, which callers treat as needing a
            // fit.
            double viewportW = MainCanvas.ActualWidth;
            double viewportH = MainCanvas.ActualHeight;
            if (viewportW <= 1 || viewportH <= 1)
                return false;

            // The image's own size (1:1), not its size at the zoom kept from the previous image.
            var imageSize = Viewer.CanonicalSizeDip;

            if (imageSize.Width <= viewportW && imageSize.Height <= viewportH)
                return true;

            return false;
        }


        /// <summary>
        /// Shortcuts to the helper's 1:1 and fit-to-viewport commands, passing true as the event
        /// handler and AutoFitOrActual do.
        /// </summary>
        public void Zoom1To1() => _viewer.ZoomToActualSize(true);
        public void Fit() => _viewer.FitToViewport(true);

    }
}
