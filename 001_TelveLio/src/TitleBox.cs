/*
 * A ContentControl that shows a title beside or above its content, with the title's text, size,
 * alignment, brushes, border, padding, corner radius and text style plus focus border settings
 * held as dependency properties. Only Layout is read in this class; the others are there to be set
 * in markup or used by the control template. The static constructor ties the control to its own
 * default style. OnApplyTemplate fetches the template part named "TitleBorder", and both that step
 * and every Layout change pass through LayoutChangedInternal, which gives the title border a
 * 3-unit gap on its right for Horizontal or its bottom for Vertical.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TelveLio
{
    public class TitleBox : ContentControl
    {
        #region dependency properties

        public static readonly DependencyProperty BorderPaddingProperty = DependencyProperty.Register(
            "BorderPadding", typeof(System.Windows.Thickness), typeof(TitleBox), new UIPropertyMetadata(new Thickness()));

        /// <summary>
        /// Layout defaults to Horizontal. LayoutChanged runs only when the value actually changes,
        /// not for the default, which is why OnApplyTemplate applies the current value itself.
        /// </summary>
        public static readonly DependencyProperty LayoutProperty = DependencyProperty.Register(
            "Layout", typeof(Orientation), typeof(TitleBox), new UIPropertyMetadata(Orientation.Horizontal, new PropertyChangedCallback(LayoutChanged)));

        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            "Title", typeof(string), typeof(TitleBox), new UIPropertyMetadata(string.Empty));

        /// <summary>
        /// The default must be a double literal, because Register throws when the default's type
        /// differs from the property type, so a plain 0 would fail when the type is initialised.
        /// </summary>
        public static readonly DependencyProperty TitleHeightProperty = DependencyProperty.Register(
            "TitleHeight", typeof(double), typeof(TitleBox), new UIPropertyMetadata(0.0d));

        public static readonly DependencyProperty TitleWidthProperty = DependencyProperty.Register(
            "TitleWidth", typeof(double), typeof(TitleBox), new UIPropertyMetadata(0.0d));

        public static readonly DependencyProperty TitleTextAlignmentProperty = DependencyProperty.Register(
            "TitleTextAlignment", typeof(TextAlignment), typeof(TitleBox), new UIPropertyMetadata(TextAlignment.Left));

        public static readonly DependencyProperty TitleVerticalAlignmentProperty = DependencyProperty.Register(
            "TitleVerticalAlignment", typeof(VerticalAlignment), typeof(TitleBox), new UIPropertyMetadata(VerticalAlignment.Top));

        /// <summary>
        /// A metadata default is one object shared by every TitleBox that leaves the property
        /// unset, not a fresh brush per instance; the same holds for the other brush defaults
        /// below.
        /// </summary>
        public static readonly DependencyProperty TitleBackgroundBrushProperty = DependencyProperty.Register(
            "TitleBackgroundBrush", typeof(Brush), typeof(TitleBox), new UIPropertyMetadata(new SolidColorBrush()));

        public static readonly DependencyProperty TitleForegroundBrushProperty = DependencyProperty.Register(
            "TitleForegroundBrush", typeof(Brush), typeof(TitleBox), new UIPropertyMetadata(new SolidColorBrush()));

        public static readonly DependencyProperty TitleBorderBrushProperty = DependencyProperty.Register(
            "TitleBorderBrush", typeof(Brush), typeof(TitleBox), new UIPropertyMetadata(new SolidColorBrush()));

        public static readonly DependencyProperty TitleBorderThicknessProperty = DependencyProperty.Register(
            "TitleBorderThickness", typeof(System.Windows.Thickness), typeof(TitleBox), new UIPropertyMetadata(new Thickness()));

        public static readonly DependencyProperty TitlePaddingProperty = DependencyProperty.Register(
            "TitlePadding", typeof(System.Windows.Thickness), typeof(TitleBox), new UIPropertyMetadata(new Thickness()));

        public static readonly DependencyProperty TitleCornerRadiusProperty = DependencyProperty.Register(
            "TitleCornerRadius", typeof(System.Windows.CornerRadius), typeof(TitleBox), new UIPropertyMetadata(new CornerRadius()));

        public static readonly DependencyProperty FocusBorderBrushProperty = DependencyProperty.Register(
            "FocusBorderBrush", typeof(Brush), typeof(TitleBox), new UIPropertyMetadata(new SolidColorBrush()));

        public static readonly DependencyProperty FocusBorderThicknessProperty = DependencyProperty.Register(
            "FocusBorderThickness", typeof(System.Windows.Thickness), typeof(TitleBox), new UIPropertyMetadata(new Thickness()));

        /// <summary>
        /// The default is a single empty Style shared across all instances.
        /// </summary>
        public static readonly DependencyProperty TitleTextBlockStyleProperty = DependencyProperty.Register(
            "TitleTextBlockStyle", typeof(System.Windows.Style), typeof(TitleBox), new UIPropertyMetadata(new Style()));

        protected System.Windows.Controls.Border ControlBorder;
        protected System.Windows.Controls.StackPanel ElementStackPanel;
        /// <summary>
        /// Stays null until OnApplyTemplate runs, and stays null if the template has no element
        /// with that name.
        /// </summary>
        protected System.Windows.Controls.Border TitleBorder;
        protected System.Windows.Controls.TextBlock TitleTextBlock;
        protected System.Windows.Controls.Border FormElementBorder;

        #region properties

        public Thickness BorderPadding
        {
            get { return (Thickness)GetValue(BorderPaddingProperty); }
            set { SetValue(BorderPaddingProperty, value); }
        }

        /// <summary>
        /// XAML and bindings call SetValue directly and skip this wrapper, so reactions to a change
        /// belong in LayoutChanged, not in the setter.
        /// </summary>
        public Orientation Layout
        {
            get { return (Orientation)GetValue(LayoutProperty); }
            set { SetValue(LayoutProperty, value); }
        }

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public double TitleHeight
        {
            get { return (double)GetValue(TitleHeightProperty); }
            set { SetValue(TitleHeightProperty, value); }
        }

        public double TitleWidth
        {
            get { return (double)GetValue(TitleWidthProperty); }
            set { SetValue(TitleWidthProperty, value); }
        }

        public TextAlignment TitleTextAlignment
        {
            get { return (TextAlignment)GetValue(TitleTextAlignmentProperty); }
            set { SetValue(TitleTextAlignmentProperty, value); }
        }

        public VerticalAlignment TitleVerticalAlignment
        {
            get { return (VerticalAlignment)GetValue(TitleVerticalAlignmentProperty); }
            set { SetValue(TitleVerticalAlignmentProperty, value); }
        }

        public Brush TitleBackgroundBrush
        {
            get { return (Brush)GetValue(TitleBackgroundBrushProperty); }
            set { SetValue(TitleBackgroundBrushProperty, value); }
        }

        public Brush TitleForegroundBrush
        {
            get { return (Brush)GetValue(TitleForegroundBrushProperty); }
            set { SetValue(TitleForegroundBrushProperty, value); }
        }

        public Brush TitleBorderBrush
        {
            get { return (Brush)GetValue(TitleBorderBrushProperty); }
            set { SetValue(TitleBorderBrushProperty, value); }
        }

        public Thickness TitleBorderThickness
        {
            get { return (Thickness)GetValue(TitleBorderThicknessProperty); }
            set { SetValue(TitleBorderThicknessProperty, value); }
        }

        public Thickness TitlePadding
        {
            get { return (Thickness)GetValue(TitlePaddingProperty); }
            set { SetValue(TitlePaddingProperty, value); }
        }

        public CornerRadius TitleCornerRadius
        {
            get { return (CornerRadius)GetValue(TitleCornerRadiusProperty); }
            set { SetValue(TitleCornerRadiusProperty, value); }
        }

        public Brush FocusBorderBrush
        {
            get { return (Brush)GetValue(FocusBorderBrushProperty); }
            set { SetValue(FocusBorderBrushProperty, value); }
        }

        public Thickness FocusBorderThickness
        {
            get { return (Thickness)GetValue(FocusBorderThicknessProperty); }
            set { SetValue(FocusBorderThicknessProperty, value); }
        }

        public Style TitleTextBlockStyle
        {
            get { return (Style)GetValue(TitleTextBlockStyleProperty); }
            set { SetValue(TitleTextBlockStyleProperty, value); }
        }

        #endregion properties

        #endregion dependency properties
        
        static TitleBox()
        {
            // Makes WPF look up a style keyed by the TitleBox type instead of reusing
            // ContentControl's style; without it the template with TitleBorder would not be
            // applied.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TitleBox), new FrameworkPropertyMetadata(typeof(TitleBox)));
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // FindName returns null when no such element exists, but the explicit cast throws if
            // the element is something other than a Border.
            TitleBorder = (System.Windows.Controls.Border)Template.FindName("TitleBorder", this);
            // Layout may have been set before the template existed, when the callback had no
            // border to change, and the default value never triggers the callback, so the current
            // value is applied here.
            LayoutChangedInternal(Layout);
        }

        /// <summary>
        /// Static because PropertyChangedCallback receives the changed object, not an instance; it
        /// forwards the new value to the instance method.
        /// </summary>
        public static void LayoutChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((TitleBox)sender).LayoutChangedInternal((Orientation)e.NewValue);
        }

        /// <summary>
        /// Example: Vertical gives Margin (0,0,0,3), a gap below the title; Horizontal gives
        /// (0,0,3,0), a gap to its right.
        /// </summary>
        private void LayoutChangedInternal(Orientation newLayout)
        {
            double right, bottom;
            right = bottom = 0;
            if (newLayout == Orientation.Horizontal) right = 3;
            else bottom = 3;

            // Before the template is applied only the property value is kept, and OnApplyTemplate
            // applies it later. The assignment replaces any Margin the template set on
            // TitleBorder.
            if (TitleBorder != null) TitleBorder.Margin = new Thickness(0, 0, right, bottom);
        }
    }
}
