/*
 * Button that shows one of three vector drawings and a border brush, chosen by its enabled, hover
 * and pressed state. Both are pushed in code into the template parts named "ButtonImage" (an
 * Image) and "RootBorder" (a Border); if those parts are not found, nothing changes.
 * UpdateVisualState picks the drawing and UpdateBorderBrush picks the brush. They are called from
 * the mouse overrides, the IsEnabled/IsPressed hook in OnPropertyChanged, the image property
 * callback and OnApplyTemplate. The private IsHoverState flag is the shared state that the mouse
 * handlers write and both update methods read.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Img
{
    public class SvgButton : Button
    {
        /// <summary>
        /// The three image properties share one change callback, so replacing a drawing at runtime
        /// redraws the current state at once.
        /// </summary>
        public static readonly DependencyProperty NormalImageProperty = DependencyProperty.Register(
            nameof(NormalImage), typeof(Drawing), typeof(SvgButton),
            new PropertyMetadata(null, OnImagePropertyChanged));

        public static readonly DependencyProperty HoverImageProperty = DependencyProperty.Register(
            nameof(HoverImage), typeof(Drawing), typeof(SvgButton),
            new PropertyMetadata(null, OnImagePropertyChanged));

        public static readonly DependencyProperty PressedImageProperty = DependencyProperty.Register(
            nameof(PressedImage), typeof(Drawing), typeof(SvgButton),
            new PropertyMetadata(null, OnImagePropertyChanged));

        /// <summary>
        /// Nothing in this class reads CornerRadius, ImageWidth or ImageHeight, so these values
        /// take effect only where the template binds to them.
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register(
            nameof(CornerRadius), typeof(CornerRadius), typeof(SvgButton),
            new PropertyMetadata(new CornerRadius(4)));

        public static readonly DependencyProperty BorderThicknessProperty = DependencyProperty.Register(
            nameof(BorderThickness), typeof(Thickness), typeof(SvgButton),
            new PropertyMetadata(new Thickness(1)));

        public static readonly DependencyProperty NormalBorderBrushProperty = DependencyProperty.Register(
            nameof(NormalBorderBrush), typeof(Brush), typeof(SvgButton),
            new PropertyMetadata(Brushes.Transparent));

        /// <summary>
        /// This brush is used only while the button is enabled and IsHoverState is set;
        /// DisabledBorderBrush takes precedence over it.
        /// </summary>
        public static readonly DependencyProperty HoverBorderBrushProperty = DependencyProperty.Register(
            nameof(HoverBorderBrush), typeof(Brush), typeof(SvgButton),
            new PropertyMetadata(Brushes.DodgerBlue));

        public static readonly DependencyProperty DisabledBorderBrushProperty = DependencyProperty.Register(
            nameof(DisabledBorderBrush), typeof(Brush), typeof(SvgButton),
            new PropertyMetadata(Brushes.Transparent));

        public static readonly DependencyProperty ImageWidthProperty = DependencyProperty.Register(
            nameof(ImageWidth), typeof(double), typeof(SvgButton),
            new PropertyMetadata(24.0));

        public static readonly DependencyProperty ImageHeightProperty = DependencyProperty.Register(
            nameof(ImageHeight), typeof(double), typeof(SvgButton),
            new PropertyMetadata(24.0));

        /// <summary>
        /// This flag is set only when the mouse enters an enabled button. A button that becomes
        /// enabled while the pointer is already over it stays out of hover until the mouse leaves
        /// and enters again.
        /// </summary>
        public static readonly DependencyProperty IsHoverStateProperty = DependencyProperty.Register(
            nameof(IsHoverState), typeof(bool), typeof(SvgButton),
            new PropertyMetadata(false));

        private static void OnImagePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is SvgButton button)
            {
                button.UpdateVisualState();
            }
        }

        public Drawing? NormalImage
        {
            get => (Drawing?)GetValue(NormalImageProperty);
            set => SetValue(NormalImageProperty, value);
        }

        public Drawing? HoverImage
        {
            get => (Drawing?)GetValue(HoverImageProperty);
            set => SetValue(HoverImageProperty, value);
        }

        public Drawing? PressedImage
        {
            get => (Drawing?)GetValue(PressedImageProperty);
            set => SetValue(PressedImageProperty, value);
        }

        public CornerRadius CornerRadius
        {
            get => (CornerRadius)GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, value);
        }

        public Thickness BorderThickness
        {
            get => (Thickness)GetValue(BorderThicknessProperty);
            set => SetValue(BorderThicknessProperty, value);
        }

        public Brush NormalBorderBrush
        {
            get => (Brush)GetValue(NormalBorderBrushProperty);
            set => SetValue(NormalBorderBrushProperty, value);
        }

        public Brush HoverBorderBrush
        {
            get => (Brush)GetValue(HoverBorderBrushProperty);
            set => SetValue(HoverBorderBrushProperty, value);
        }

        public Brush DisabledBorderBrush
        {
            get => (Brush)GetValue(DisabledBorderBrushProperty);
            set => SetValue(DisabledBorderBrushProperty, value);
        }

        public double ImageWidth
        {
            get => (double)GetValue(ImageWidthProperty);
            set => SetValue(ImageWidthProperty, value);
        }

        public double ImageHeight
        {
            get => (double)GetValue(ImageHeightProperty);
            set => SetValue(ImageHeightProperty, value);
        }

        private bool IsHoverState
        {
            get => (bool)GetValue(IsHoverStateProperty);
            set => SetValue(IsHoverStateProperty, value);
        }

        /// <summary>
        /// WPF looks up the default style keyed by SvgButton instead of Button's, so the template
        /// holding the named parts must come from a style for this type.
        /// </summary>
        static SvgButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SvgButton),
                new FrameworkPropertyMetadata(typeof(SvgButton)));
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            // A disabled button ignores entry, so hover never turns on for it; OnMouseLeave clears
            // the flag whether or not the button is enabled.
            if (IsEnabled)
            {
                IsHoverState = true;
                UpdateVisualState();
                UpdateBorderBrush();
            }
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            IsHoverState = false;
            UpdateVisualState();
            UpdateBorderBrush();
        }

        /// <summary>
        /// These calls draw whatever state holds when the event arrives; the pressed look itself is
        /// handled by the IsPressed branch in OnPropertyChanged.
        /// </summary>
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            UpdateVisualState();
            UpdateBorderBrush();
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            UpdateVisualState();
            UpdateBorderBrush();
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // Enabling or disabling the button does not go through the mouse handlers, and IsPressed
            // changes after them (and by keyboard without them), so both the picture and the
            // border are refreshed here.
            if (e.Property == IsEnabledProperty || e.Property == IsPressedProperty)
            {
                UpdateVisualState();
                UpdateBorderBrush();
            }
        }

        private void UpdateVisualState()
        {
            // Before the template is applied the parts cannot be found, so calls from early
            // property changes do nothing and OnApplyTemplate does the first real draw.
            if (Template?.FindName("ButtonImage", this) is not Image imageControl)
                return;

            Drawing? drawing;
            // A disabled button shows NormalImage even when it is null, so there is no separate
            // disabled picture. Example: enabled and pressed, PressedImage null and HoverImage
            // set, gives HoverImage.
            if (!IsEnabled)
            {
                drawing = NormalImage;
            }
            else if (IsPressed)
            {
                drawing = PressedImage ?? HoverImage ?? NormalImage;
            }
            else if (IsHoverState)
            {
                drawing = HoverImage ?? NormalImage;
            }
            else
            {
                drawing = NormalImage;
            }

            // Each call wraps the drawing in a new DrawingImage; a null drawing clears the Image.
            imageControl.Source = drawing is not null ? new DrawingImage(drawing) : null;
        }

        private void UpdateBorderBrush()
        {
            if (Template?.FindName("RootBorder", this) is not Border rootBorder)
                return;

            // Unlike the image, the border has no pressed case, so a pressed button under the
            // pointer keeps HoverBorderBrush.
            if (!IsEnabled)
            {
                rootBorder.BorderBrush = DisabledBorderBrush;
            }
            else if (IsHoverState)
            {
                rootBorder.BorderBrush = HoverBorderBrush;
            }
            else
            {
                rootBorder.BorderBrush = NormalBorderBrush;
            }
        }

        /// <summary>
        /// The named parts exist only from this point, so both updates run here to bring a freshly
        /// templated button in line with its current state.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            UpdateVisualState();
            UpdateBorderBrush();
        }
    }
}
