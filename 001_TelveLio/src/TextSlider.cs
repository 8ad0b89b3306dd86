using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.ComponentModel;
using System.Globalization;

namespace TelveLio
{
    #region Class Documentation
    /// <summary>
    /// A text slider that allows for accurate numeric input
    /// </summary>
    #endregion
    [global::System.Windows.TemplatePartAttribute(Name = "PART_Track", Type = typeof(Canvas))]
    [global::System.Windows.TemplatePartAttribute(Name = "PART_MinTextBox", Type = typeof(TextBox))]
    [global::System.Windows.TemplatePartAttribute(Name = "PART_RangeThumb", Type = typeof(Thumb))]
    [global::System.Windows.TemplatePartAttribute(Name = "PART_MinThumb", Type = typeof(Thumb))]
    [global::System.Windows.TemplatePartAttribute(Name = "PART_MaxThumb", Type = typeof(Thumb))]
    [global::System.Windows.TemplatePartAttribute(Name = "PART_MaxTextBox", Type = typeof(TextBox))]
    [global::System.Windows.TemplatePartAttribute(Name = "PART_TrackBorder", Type = typeof(Border))]
    [global::System.Windows.TemplatePartAttribute(Name = "PART_ClearButton", Type = typeof(Button))]
    public class TextSlider : System.Windows.Controls.Control, INotifyPropertyChanged
    {
        public event SliderSelectedValueChangedHander SelectedMinChanged;  ///< SelectedMin changed event delegate.
        public event SliderSelectedValueChangedHander SelectedMaxChanged;  ///< SelectedMax changed event delegate.
        public static readonly DependencyProperty MinimumProperty =  ///< Minimum property.
            DependencyProperty.Register(
            "Minimum",
            typeof(double),
            typeof(TextSlider),
            new UIPropertyMetadata(0.0, BindingChanged));

        public static readonly DependencyProperty MaximumProperty =  ///< Maximum property.
            DependencyProperty.Register(
            "Maximum",
            typeof(double),
            typeof(TextSlider),
            new UIPropertyMetadata(0.0, BindingChanged));

        public static readonly DependencyProperty SelectedMinProperty =  ///< SelectedMin property.
            DependencyProperty.Register(
            "SelectedMin",
            typeof(double?),
            typeof(TextSlider),
            new UIPropertyMetadata(null, BindingChanged));

        public static readonly DependencyProperty SelectedMaxProperty =  ///< SelectedMax property.
            DependencyProperty.Register(
            "SelectedMax",
            typeof(double?),
            typeof(TextSlider),
            new UIPropertyMetadata(null, BindingChanged));

        public static readonly DependencyProperty PrecisionProperty =  ///< Precision property.
            DependencyProperty.Register(
            "Precision",
            typeof(int),
            typeof(TextSlider),
            new UIPropertyMetadata(0));

        public static readonly DependencyProperty TrackBrushProperty =  ///< TrackBrush property.
            DependencyProperty.Register(
            "TrackBrush",
            typeof(Brush),
            typeof(TextSlider),
            new UIPropertyMetadata(new SolidColorBrush()));

        public static readonly DependencyProperty RangeOverlayStyleProperty =  ///< RangeOverlayStyle property.
            DependencyProperty.Register(
            "RangeOverlayStyle",
            typeof(Style),
            typeof(TextSlider),
            new UIPropertyMetadata(new Style()));

        public static readonly DependencyProperty ThumbBrushProperty =  ///< ThumbBrush property.
            DependencyProperty.Register(
            "ThumbBrush",
            typeof(Brush),
            typeof(TextSlider),
            new UIPropertyMetadata(new SolidColorBrush()));

        public static readonly DependencyProperty ThumbStyleProperty =  ///< ThumbStyle property.
            DependencyProperty.Register(
            "ThumbStyle",
            typeof(Style),
            typeof(TextSlider),
            new UIPropertyMetadata(new Style()));

        public static readonly DependencyProperty TrackHeightProperty =  ///< TrackHeight property.
            DependencyProperty.Register(
            "TrackHeight",
            typeof(double),
            typeof(TextSlider),
            new UIPropertyMetadata(0.0));

        public static readonly DependencyProperty TrackBorderBrushProperty =  ///< TrackBorderBrush property.
            DependencyProperty.Register(
            "TrackBorderBrush",
            typeof(Brush),
            typeof(TextSlider),
            new UIPropertyMetadata(new SolidColorBrush()));

        public static readonly DependencyProperty TrackBorderThicknessProperty =  ///< TrackBorderThickness property.
            DependencyProperty.Register(
            "TrackBorderThickness",
            typeof(Thickness),
            typeof(TextSlider),
            new UIPropertyMetadata(new Thickness()));

        public static readonly DependencyProperty TextBoxWidthProperty =  ///< TextBoxWidth property.
            DependencyProperty.Register(
            "TextBoxWidth",
            typeof(double),
            typeof(TextSlider),
            new UIPropertyMetadata(0.0));

        public static readonly DependencyProperty TextBoxBackgroundProperty =  ///< TextBoxBackground property.
            DependencyProperty.Register(
            "TextBoxBackground",
            typeof(Brush),
            typeof(TextSlider),
            new UIPropertyMetadata(new SolidColorBrush()));

        public static readonly DependencyProperty TextBoxCornerRadiousProperty =  ///< TextBoxCornerRadious property.
            DependencyProperty.Register(
            "TextBoxCornerRadious",
            typeof(CornerRadius),
            typeof(TextSlider),
            new UIPropertyMetadata(new CornerRadius()));

        public static readonly DependencyProperty StringFormatProperty =  ///< StringFormat property.
            DependencyProperty.Register(
            "StringFormat",
            typeof(string),
            typeof(TextSlider),
            new UIPropertyMetadata(string.Empty));

        public static readonly DependencyProperty ClearButtonVisibilityProperty =  ///< ClearButtonVisibility property.
            DependencyProperty.Register(
            "ClearButtonVisibility",
            typeof(Visibility),
            typeof(TextSlider),
            new UIPropertyMetadata(Visibility.Visible));

        public static readonly DependencyProperty CompactModeProperty =  ///< CompactMode property.
            DependencyProperty.Register(
            "CompactMode",
            typeof(bool),
            typeof(TextSlider),
            new UIPropertyMetadata(false, CompactModeChanged));

        public static readonly DependencyProperty EnforceMinMaxProperty =  ///< EnforceMinMax property.
            DependencyProperty.Register(
            "EnforceMinMax",
            typeof(bool),
            typeof(TextSlider),
            new UIPropertyMetadata(false));

        public bool IsControlLoaded;  ///< Tracks wether the control fully loaded or not.
        protected double TrackRight;  ///< Track ending position
        protected double TrackLeft;  ///< Track start position
        protected Thumb MinThumb;  ///< MinThumb template part.
        protected Thumb MaxThumb;  ///< MaxThumb template part.
        protected Thumb RangeThumb;  ///< RangeThumb template part.
        protected Canvas SliderTrack;  ///< SliderTrack template part.
        protected TextBox MinTextBox;  ///< MinTextBox template part.
        protected TextBox MaxTextBox;  ///< MaxTextBox template part.
        protected double? LastSelectedMin;  ///< The prior SelectedMin value
        protected double? LastSelectedMax;  ///< The prior SelectedMax value
        protected ColumnDefinition TrackColumn;  ///< Assists in the control of content layout.

    #region Public Methods
        #region Dependency Properties
        #region Minimum
        /// <summary>
        /// Minimum value of the slider range
        /// </summary>
        [Description("Represents the minimum value for the slider.")]
        [Category("TextSlider Common Properties")]
        public double Minimum
        {
            get { return (double)this.GetValue(MinimumProperty); }
            set { this.SetValue(MinimumProperty, value); }
        }
        #endregion Minimum

        #region Maximum
        /// <summary>
        /// Maximum value of the slider range
        /// </summary>
        [Description("Represents the maximum value for the slider.")]
        [Category("TextSlider Common Properties")]
        public double Maximum
        {
            get { return (double)this.GetValue(MaximumProperty); }
            set { this.SetValue(MaximumProperty, value); }
        }
        #endregion Maximum

        #region SelectedMin
        /// <summary>
        /// The lower bound of the selected range
        /// </summary>
        [Description("The lower bound of the selected range.")]
        [Category("TextSlider Common Properties")]
        public double? SelectedMin
        {
            get { return (double?)this.GetValue(SelectedMinProperty); }
            set { this.SetValue(SelectedMinProperty, value); }
        }
        #endregion SelectedMin

        #region SelectedMax
        /// <summary>
        /// The upper bound of the selected range
        /// </summary>
        [Description("The upper bound of the selected range")]
        [Category("TextSlider Common Properties")]
        public double? SelectedMax
        {
            get { return (double?)this.GetValue(SelectedMaxProperty); }
            set { this.SetValue(SelectedMaxProperty, value); }
        }
        #endregion SelectedMax

        #region Precision
        /// <summary>
        /// The precision/scale ie, the number of digits to right of a decimal point.  15 is the maximum, 0 is the minimum.
        /// </summary>
        [Description("The precision/scale ie, the number of digits to right of a decimal point.  15 is the maximum, 0 is the minimum.")]
        [Category("TextSlider Common Properties")]
        public int Precision
        {
            get { return (int)this.GetValue(PrecisionProperty); }
            set { this.SetValue(PrecisionProperty, value); }
        }
        #endregion Precision

        #region TrackBrush
        /// <summary>
        /// The brush that will be painted on the track
        /// </summary>
        [Description("The brush that will be painted on the track.")]
        [Category("TextSlider Common Properties")]
        public Brush TrackBrush
        {
            get { return (Brush)this.GetValue(TrackBrushProperty); }
            set { this.SetValue(TrackBrushProperty, value); }
        }
        #endregion TrackBrush

        #region RangeOverlayStyle
        /// <summary>
        /// The styling that will be applied to the range overlay
        /// </summary>
        [Description("The styling that will be applied to the range overlay.")]
        [Category("TextSlider Common Properties")]
        public Style RangeOverlayStyle
        {
            get { return (Style)this.GetValue(RangeOverlayStyleProperty); }
            set { this.SetValue(RangeOverlayStyleProperty, value); }
        }
        #endregion RangeOverlayStyle

        #region ThumbBrush
        /// <summary>
        /// The brush to apply to the thumbs
        /// </summary>
        [Description("The brush to apply to the thumbs.")]
        [Category("TextSlider Common Properties")]
        public Brush ThumbBrush
        {
            get { return (Brush)this.GetValue(ThumbBrushProperty); }
            set { this.SetValue(ThumbBrushProperty, value); }
        }
        #endregion ThumbBrush

        #region ThumbStyle
        /// <summary>
        /// The styling that will be applied to the thumbs.  Ignores the height, width, and template properties
        /// </summary>
        [Description("The styling that will be applied to the thumbs.  Ignores the height, width, and template properties.")]
        [Category("TextSlider Common Properties")]
        public Style ThumbStyle
        {
            get { return (Style)this.GetValue(ThumbStyleProperty); }
            set { this.SetValue(ThumbStyleProperty, value); }
        }
        #endregion ThumbStyle

        #region TrackHeight
        /// <summary>
        /// The height of the track
        /// </summary>
        [Description("The height of the track.")]
        [Category("TextSlider Common Properties")]
        public double TrackHeight
        {
            get { return (double)this.GetValue(TrackHeightProperty); }
            set { this.SetValue(TrackHeightProperty, value); }
        }
        #endregion TrackHeight

        #region TrackBorderBrush
        /// <summary>
        /// Border brush of the track
        /// </summary>
        [Description("Border brush of the track.")]
        [Category("TextSlider Common Properties")]
        public Brush TrackBorderBrush
        {
            get { return (Brush)this.GetValue(TrackBorderBrushProperty); }
            set { this.SetValue(TrackBorderBrushProperty, value); }
        }
        #endregion TrackBorderBrush

        #region TrackBorderThickness
        /// <summary>
        /// Border thickness of the track
        /// </summary>
        [Description("Border thickness of the track.")]
        [Category("TextSlider Common Properties")]
        public Thickness TrackBorderThickness
        {
            get { return (Thickness)this.GetValue(TrackBorderThicknessProperty); }
            set { this.SetValue(TrackBorderThicknessProperty, value); }
        }
        #endregion TrackBorderThickness

        #region TextBoxWidth
        /// <summary>
        /// Width of the text box containing the min value
        /// </summary>
        [Description("Width of the text box containing the min value.")]
        [Category("TextSlider Common Properties")]
        public double TextBoxWidth
        {
            get { return (double)this.GetValue(TextBoxWidthProperty); }
            set { this.SetValue(TextBoxWidthProperty, value); }
        }
        #endregion TextBoxWidth

        #region TextBoxBackground
        /// <summary>
        /// The background brush of the text boxes
        /// </summary>
        [Description("The background brush of the text boxes.")]
        [Category("TextSlider Common Properties")]
        public Brush TextBoxBackground
        {
            get { return (Brush)this.GetValue(TextBoxBackgroundProperty); }
            set { this.SetValue(TextBoxBackgroundProperty, value); }
        }
        #endregion TextBoxBackground

        #region TextBoxCornerRadious
        /// <summary>
        /// Corner radious of the of the text boxes
        /// </summary>
        [Description("Corner radious of the of the text boxes.")]
        [Category("TextSlider Common Properties")]
        public CornerRadius TextBoxCornerRadious
        {
            get { return (CornerRadius)this.GetValue(TextBoxCornerRadiousProperty); }
            set { this.SetValue(TextBoxCornerRadiousProperty, value); }
        }
        #endregion TextBoxCornerRadious

        #region StringFormat
        /// <summary>
        /// A string specifying the format to use when the slider value is bound to a string binding like Label.Content
        /// </summary>
        [Description("A string specifying the format to use when the slider value is bound to a string binding like Label.Content")]
        [Category("TextSlider Common Properties")]
        public string StringFormat
        {
            get { return (string)this.GetValue(StringFormatProperty); }
            set { this.SetValue(StringFormatProperty, value); }
        }
        #endregion StringFormat

        #region ClearButtonVisibility
        /// <summary>
        /// Toggles the clear button.
        /// </summary>
        [Description("Toggles the clear button.")]
        [Category("TextSlider Common Properties")]
        public Visibility ClearButtonVisibility
        {
            get { return (Visibility)this.GetValue(ClearButtonVisibilityProperty); }
            set { this.SetValue(ClearButtonVisibilityProperty, value); }
        }
        #endregion ClearButtonVisibility

        #region CompactMode
        /// <summary>
        /// Toggles compact mode.
        /// </summary>
        [Description("Toggles compact mode.")]
        [Category("TextSlider Common Properties")]
        public bool CompactMode
        {
            get { return (bool)this.GetValue(CompactModeProperty); }
            set { this.SetValue(CompactModeProperty, value); }
        }
        #endregion CompactMode

        #region EnforceMinMax
        /// <summary>
        /// When true SelectedMin and SelectedMax are enforced to be within the Minimum and Maximum range.
        /// </summary>
        [Description("When true SelectedMin and SelectedMax are enforced to be within the Minimum and Maximum range.")]
        [Category("TextSlider Common Properties")]
        public bool EnforceMinMax
        {
            get { return (bool)this.GetValue(EnforceMinMaxProperty); }
            set { this.SetValue(EnforceMinMaxProperty, value); }
        }
        #endregion EnforceMinMax

        #region static constructor
        /// <summary>
        /// Default style implemented.
        /// </summary>
        static TextSlider()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(TextSlider), new FrameworkPropertyMetadata(typeof(TextSlider)));
        } // eom
        #endregion static constructor

        #region TextSlider Constructor
        /// <summary>
        /// Initializes a TextSlider Object
        /// </summary>
        public TextSlider()
        {
            this.Name = "self";
            this.Loaded += new RoutedEventHandler(TextSlider_Loaded);
        } // eom
        #endregion TextSlider Constructor

        #region OnApplyTemplate()
        /// <summary>
        /// This calls when customer slider want to override the default style which set in generic.xaml
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            MinThumb = Template.FindName("PART_MinThumb", this) as Thumb;
            MaxThumb = Template.FindName("PART_MaxThumb", this) as Thumb;
            RangeThumb = Template.FindName("PART_RangeThumb", this) as Thumb;
            SliderTrack = Template.FindName("PART_Track", this) as Canvas;
            MinTextBox = Template.FindName("PART_MinTextBox", this) as TextBox;
            MaxTextBox = Template.FindName("PART_MaxTextBox", this) as TextBox;
            Border b = (Border)Template.FindName("PART_TrackBorder", this);

            // The border's height has to include its top and bottom thickness so that the inner
            // track keeps exactly TrackHeight.
            b.Height = TrackHeight + TrackBorderThickness.Top + TrackBorderThickness.Bottom;
            // This centres each thumb vertically on the track. For example, a track height of 10
            // with a thumb height of 16 gives a top of -3. It relies on the thumbs having an
            // explicit Height.
            Canvas.SetTop(MinThumb, TrackHeight / 2 - MinThumb.Height / 2);
            Canvas.SetTop(MaxThumb, TrackHeight / 2 - MaxThumb.Height / 2);
            // A null format is replaced with an empty one, which double.ToString treats as the
            // general format.
            StringFormat = StringFormat ?? string.Empty;
            TrackColumn = Template.FindName("TrackColumn", this) as ColumnDefinition;
            // Applies the current CompactMode now, because any earlier change happened before
            // TrackColumn existed.
            CompactModeChanged(this, new DependencyPropertyChangedEventArgs());
        } // eom
        #endregion OnApplyTemplate()

        #region Event Handlers
        #region TextSlider_Loaded
        /// <summary>
        /// Configures UI and start event handling.
        /// </summary>
        /// <param name="sender">Object that fired this event.</param>
        /// <param name="e">Additional event parameters.</param>
        private void TextSlider_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again each time the control re-enters the visual tree. Unsubscribing
            // here keeps the handlers below from being attached twice.
            Loaded -= new RoutedEventHandler(TextSlider_Loaded);
            // This first pass runs before IsControlLoaded is set, so the property writes it makes
            // do not re-enter through BindingChanged.
            InvalidateControl("");

            Button ClearButton = (Button)Template.FindName("PART_ClearButton", this);

            ClearButton.Click += new RoutedEventHandler(ClearButton_Click);
            SliderTrack.SizeChanged += new SizeChangedEventHandler(Track_SizeChanged);
            MinThumb.DragDelta += new DragDeltaEventHandler(MinThumb_DragDelta);
            MaxThumb.DragDelta += new DragDeltaEventHandler(MaxThumb_DragDelta);
            RangeThumb.DragDelta += new DragDeltaEventHandler(RangeThumb_DragDelta);
            MinTextBox.GotFocus += new RoutedEventHandler(TextBox_GotFocus);
            MaxTextBox.GotFocus += new RoutedEventHandler(TextBox_GotFocus);
            MinTextBox.IsKeyboardFocusedChanged += new DependencyPropertyChangedEventHandler(MinTextBox_IsKeyboardFocusedChanged);
            MaxTextBox.IsKeyboardFocusedChanged += new DependencyPropertyChangedEventHandler(MaxTextBox_IsKeyboardFocusedChanged);
            MinTextBox.KeyUp += new KeyEventHandler(TextBox_KeyUp);
            MaxTextBox.KeyUp += new KeyEventHandler(TextBox_KeyUp);

            // From this point on, BindingChanged reacts to property changes.
            IsControlLoaded = true;
        } // eom
        #endregion TextSlider_Loaded

        #region MinTextBox_IsKeyboardFocusedChanged()
        /// <summary>
        /// Invalidates the control when the MinTextBox textbox loses focus.
        /// </summary>
        /// <param name="sender">Object that fired this event.</param>
        /// <param name="e">Additional event parameters.</param>
        private void MinTextBox_IsKeyboardFocusedChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Values typed into a box are committed only when it loses keyboard focus or when
            // Enter is pressed, not on every keystroke.
            if (!((bool)e.NewValue))
                InvalidateControl("MinTextBox");
        } // eom
        #endregion MinTextBox_IsKeyboardFocusedChanged()

        #region MaxTextBox_IsKeyboardFocusedChanged()
        /// <summary>
        /// Invalidates the control when the MaxTextBox textbox loses focus.
        /// </summary>
        /// <param name="sender">Object that fired this event.</param>
        /// <param name="e">Additional event parameters.</param>
        private void MaxTextBox_IsKeyboardFocusedChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!((bool)e.NewValue))
                InvalidateControl("MaxTextBox");
        } // eom
        #endregion MaxTextBox_IsKeyboardFocusedChanged()

        #region TextBox_GotFocus()
        /// <summary>
        /// Sets the text box to be fully highlighted for easier value input.
        /// </summary>
        /// <param name="sender">Object that fired this event.</param>
        /// <param name="e">Additional event parameters.</param>
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            TextBox tb = sender as TextBox;
            // SelectAll is deferred through the dispatcher so it runs after the mouse click that
            // gave focus has placed the caret. Otherwise the click would undo the selection.
            tb.Dispatcher.BeginInvoke(new Action(delegate() { tb.SelectAll(); }), System.Windows.Threading.DispatcherPriority.Normal);
        } // eom
        #endregion TextBox_GotFocus()

        #region TextBox_KeyUp()
        /// <summary>
        /// Allows the Enter key to invalidate the control.
        /// </summary>
        /// <param name="sender">Object that fired this event.</param>
        /// <param name="e">Additional event parameters.</param>
        private void TextBox_KeyUp(object sender, KeyEventArgs e)
        {
            TextBox tb = sender as TextBox;
            if (e.Key == Key.Return)
            {
                // Which box is meant is decided from the box's own Name. The template's min box
                // therefore needs "Min" in its name, and any other box is treated as the max.
                if (tb.Name.Contains("Min"))
                    InvalidateControl("MinTextBox");
                else
                    InvalidateControl("MaxTextBox");
            }
        } // eom
        #endregion TextBox_KeyUp()
        #endregion Event Handlers
        #endregion Public Methods
        #endregion Dependency Properties

    #region Protected Methods
        #region InvalidateControl()
        /// <summary>
        /// Adjusts SelectedMin and SelectedMax in according to caller and current state of the control.  Updates UI.
        /// </summary>
        /// <param name="caller">The thing that requested invalidation.</param>
        protected void InvalidateControl(string caller)
        {
            // The track ends are offset by half a thumb width so that a thumb's centre, not its
            // left edge, sits on the first and last value. For example, a 10-wide thumb on a
            // 200-wide track gives TrackLeft -5 and TrackRight 195.
            TrackLeft = -MinThumb.Width / 2;
            TrackRight = SliderTrack.ActualWidth - MaxThumb.Width / 2;

            // Math.Round only accepts 0 to 15 fractional digits and throws outside that range, so
            // Precision is clamped before any rounding. Writing it back here re-clamps the public
            // property too.
            if (Precision < 0)
                Precision = 0;
            else if (Precision > 15)
                Precision = 15;           

            // These are overwritten on every path below. The text boxes feed them when a box is
            // the caller, and the current properties feed them otherwise.
            double? newMin = 0.0;
            double? newMax = 0.0;

            if (caller == "MinTextBox" || caller == "MaxTextBox")
            {
                // An empty box means "no bound" and yields null, not zero.
                if (string.IsNullOrEmpty(MinTextBox.Text))
                    newMin = null;
                else
                {
                    double tmp = 0;
                    // Currency signs and the culture's thousands separators are stripped before
                    // parsing, so under en-US "$1,234.567" parses as 1234.567. At Precision 2 that
                    // becomes 1234.57. If either box fails to parse, the whole update is abandoned
                    // and the properties, thumbs and events are left untouched.
                    if (!double.TryParse(MinTextBox.Text.Replace("$", "").Replace(NumberFormatInfo.CurrentInfo.NumberGroupSeparator, ""), out tmp))
                        return;
                    else
                        newMin = Math.Round(tmp, Precision);
                }

                if (string.IsNullOrEmpty(MaxTextBox.Text))
                    newMax = null;
                else
                {
                    double tmp = 0;
                    if (!double.TryParse(MaxTextBox.Text.Replace("$", "").Replace(NumberFormatInfo.CurrentInfo.NumberGroupSeparator, ""), out tmp))
                        return;
                    else
                        newMax = Math.Round(tmp, Precision);
                }

                // The bound the user did not edit gives way. Typing a min above the max raises the
                // max to match, and typing a max below the min lowers the min. Lifted comparisons
                // on double? are false when either side is null, so a null bound is never
                // adjusted.
                if (EnforceMinMax)
                {
                    if (caller == "MinTextBox")
                    {
                        if (newMin > newMax && newMin != null && newMax != null) // adjust max.
                            newMax = newMin;
                    }
                    else
                    {
                        if (newMax < newMin && newMax != null && newMin != null) // adjust min.
                            newMin = newMax;
                    }
                }
            }
            else // The thumbs moved.
            {
                newMin = SelectedMin;
                newMax = SelectedMax;
            }

            if (EnforceMinMax)
            {
                // Clamping into Minimum..Maximum only applies to values that came from the text
                // boxes.
                if (caller == "MinTextBox" || caller == "MaxTextBox")
                {
                    if (newMin < Minimum && newMin != null)
                        newMin = Minimum;
                    else if (newMin > Maximum && newMin != null)
                    {
                        // A min above Maximum collapses the range onto Maximum, so the max cannot
                        // stay below the min.
                        newMin = Maximum; // newMax may have already been adjusted accordingly during the null check.
                        newMax = Maximum;
                    }

                    if (newMax < Minimum && newMax != null)
                    {
                        // A max below Minimum collapses the range onto Minimum for the same
                        // reason.
                        newMax = Minimum;
                        newMin = Minimum;
                    }
                    else if (newMax > Maximum && newMax != null)
                        newMax = Maximum;
                }
            }


            // Once the control is loaded, setting these re-enters InvalidateControl through
            // BindingChanged. The inequality checks stop an unchanged value from starting that
            // nested pass.
            if (newMin != SelectedMin) SelectedMin = newMin;
            if (newMax != SelectedMax) SelectedMax = newMax;

            // The boxes are rewritten in StringFormat, so typed input such as "$1,234.567" is
            // shown back in normalised form.
            if (newMin == null)
                MinTextBox.Text = "";
            else
            {
                MinTextBox.Text = Convert.ToDouble(newMin).ToString(StringFormat);
            }

            if (newMax == null)
                MaxTextBox.Text = "";
            else
            {
                MaxTextBox.Text = Convert.ToDouble(newMax).ToString(StringFormat);
            }


            // Thumbs and the range overlay are only positioned when EnforceMinMax is true. Every
            // drag handler also returns early otherwise.
            if (EnforceMinMax)
            {
                // Update UI
                SetMinThumbPosition(Value_To_DIP(SelectedMin));
                SetMaxThumbPosition(Value_To_DIP(SelectedMax));

                SetRangeThumbPosition();
            }

            // Events compare against the values recorded at the end of the previous pass, not
            // against the property's own old value. A change is therefore reported once per pass,
            // with that pass's before and after values.
            if (SelectedMin != LastSelectedMin && SelectedMinChanged != null)
                this.SelectedMinChanged(new SliderSelectedValueChangedEventArgs() { OldValue = LastSelectedMin, NewValue = SelectedMin });

            if (SelectedMax != LastSelectedMax && SelectedMaxChanged != null)
                this.SelectedMaxChanged(new SliderSelectedValueChangedEventArgs() { OldValue = LastSelectedMax, NewValue = SelectedMax });

            // These must be updated after the events are raised, or the next pass would see no
            // change.
            LastSelectedMin = SelectedMin;
            LastSelectedMax = SelectedMax;
        } // eom
        #endregion InvalidateControl()

        #region BindingChanged()
        /// <summary>
        /// Recalculates the Range overlay position.
        /// </summary>
        /// <param name="sender">Object that fired this event.</param>
        /// <param name="e">Additional event parameters.</param>
        public static void BindingChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            TextSlider s = sender as TextSlider;

            // Before Loaded the template parts and handlers are not wired, and InvalidateControl
            // dereferences them. Property changes made during initialisation are therefore ignored
            // here and picked up by the first pass in TextSlider_Loaded.
            if (!s.IsControlLoaded) // App hasn't finished loading, don't invalidate.
                return;

            s.InvalidateControl("");
        } // eom
        #endregion BindingChanged()

        #region Thumb Event Handling
        #region MinThumb_DragDelta()
        /// <summary>
        /// Sets the new position of the thumb and potentially recalculates the range overlay position.
        /// </summary>
        /// <param name="sender">Object that fired this event.</param>
        /// <param name="e">Additional event parameters.</param>
        private void MinThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (!EnforceMinMax)
                return;

            // The new left is the thumb's current canvas position plus this step's pixel delta.
            // SetMinThumbPosition may clamp it or push the max thumb along.
            double? adjustment = Canvas.GetLeft(MinThumb) + e.HorizontalChange;
            adjustment = SetMinThumbPosition(adjustment);

            // The text boxes are filled from the thumb positions and then re-parsed as if typed.
            // The boxes are the single route by which a drag reaches SelectedMin and SelectedMax,
            // including rounding and clamping.
            MinTextBox.Text = DIP_To_Value(adjustment).ToString(StringFormat);
            // The other box is refreshed too, because the move may have pushed the max thumb.
            MaxTextBox.Text = DIP_To_Value(Canvas.GetLeft(MaxThumb)).ToString(StringFormat);

            SetRangeThumbPosition();

            // The thumb being dragged is raised above the other so that, when both overlap at the
            // same spot, the last one moved stays on top and can be grabbed again.
            Panel.SetZIndex(MaxThumb, 1);
            Panel.SetZIndex(MinThumb, 2);
            InvalidateControl("MinTextBox");
        } // eom
        #endregion MinThumb_DragDelta()

        #region MaxThumb_DragDelta()
        /// <summary>
        /// Sets the new position of the thumb and potentially recalculates the range overlay position.
        /// </summary>
        /// <param name="sender">Object that fired this event.</param>
        /// <param name="e">Additional event parameters.</param>
        private void MaxThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (!EnforceMinMax)
                return;

            double? adjustment = Canvas.GetLeft(MaxThumb) + e.HorizontalChange;
            adjustment = SetMaxThumbPosition(adjustment);

            MaxTextBox.Text = DIP_To_Value(adjustment).ToString(StringFormat);
            // The min box is refreshed too, because the move may have pushed the min thumb.
            MinTextBox.Text = DIP_To_Value(Canvas.GetLeft(MinThumb)).ToString(StringFormat);

            SetRangeThumbPosition();

            // The max thumb goes on top because it is the one being dragged.
            Panel.SetZIndex(MaxThumb, 2);
            Panel.SetZIndex(MinThumb, 1);
            InvalidateControl("MaxTextBox");
        } // eom
        #endregion MaxThumb_DragDelta()

        #region RangeThumb_DragDelta()
        /// <summary>
        /// Sets the new position of the range thumb and the thumbs and potentially recalculates the range overlay position.
        /// </summary>
        /// <param name="sender">Object that fired this event.</param>
        /// <param name="e">Additional event parameters.</param>
        private void RangeThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (!EnforceMinMax)
                return;

            double? adjustmentMin;
            double? adjustmentMax;

            // The leading edge is moved first so that it is the one clamped against the track end.
            // The trailing thumb then follows at the overlay's current width, which keeps the span
            // constant while dragging. For example, with the max at 150, a width of 50 and a delta
            // of 80 against a TrackRight of 195, the max stops at 195 and the min lands at 145.
            if (e.HorizontalChange > 0) // drag to the right. Move Max, then Min.
            {
                double adjustment = Canvas.GetLeft(MaxThumb) + e.HorizontalChange;
                adjustmentMax = SetMaxThumbPosition(adjustment);
                adjustmentMin = adjustmentMax - RangeThumb.Width;
                SetMinThumbPosition(adjustmentMin);
                Panel.SetZIndex(MaxThumb, 2);
                Panel.SetZIndex(MinThumb, 1);
            }
            else // drag to the left. Move Min, then Max.
            {
                // When dragging left, or with a zero delta, the min thumb leads and is clamped at
                // TrackLeft, and the max follows at the same span.
                double adjustment = Canvas.GetLeft(MinThumb) + e.HorizontalChange;
                adjustmentMin = SetMinThumbPosition(adjustment);
                adjustmentMax = adjustmentMin + RangeThumb.Width;
                SetMaxThumbPosition(adjustmentMax);
                Panel.SetZIndex(MaxThumb, 1);
                Panel.SetZIndex(MinThumb, 2);
            }

            SetRangeThumbPosition();

            // The texts come from the clamped positions, not the raw delta.
            MinTextBox.Text = DIP_To_Value(adjustmentMin).ToString(StringFormat);
            MaxTextBox.Text = DIP_To_Value(adjustmentMax).ToString(StringFormat);
            InvalidateControl("MinTextBox");
        } // eom
        #endregion RangeThumb_DragDelta()
        #endregion Thumb Event Handling

        #region SetMinThumbPosition()
        /// <summary>
        /// Enforces bounds on the Min Thumb and sets its position.  Changes Max position if it is beyond the range.
        /// </summary>
        /// <param name="newPosition">The proposed thumb position</param>
        /// <returns>The resulting thumb position</returns>
        protected double? SetMinThumbPosition(double? newPosition)
        {
            if (newPosition < TrackLeft && newPosition != null)
                newPosition = TrackLeft;
            else if (newPosition > Canvas.GetLeft(MaxThumb) && newPosition != null)
            {
                SetMaxThumbPosition(newPosition);
                newPosition = Canvas.GetLeft(MaxThumb);
            }

            Canvas.SetLeft(MinThumb, Convert.ToDouble(newPosition));

            return newPosition;
        } // eom
        #endregion SetMinThumbPosition

        #region SetMaxThumbPosition()
        /// <summary>
        /// Enforces bounds on the Max Thumb and sets its position.  Changes Min position if it is beyond the range.
        /// </summary>
        /// <param name="newPosition">The proposed thumb position</param>
        /// <returns>The resulting thumb position</returns>
        protected double? SetMaxThumbPosition(double? newPosition)
        {
            // This mirrors SetMinThumbPosition. Pulling the max below the min pushes the min
            // along, which clamps at TrackLeft, and the max then matches the min's final position.
            if (newPosition < Canvas.GetLeft(MinThumb) && newPosition != null)
            {
                SetMinThumbPosition(newPosition);
                newPosition = Canvas.GetLeft(MinThumb);
            }
            else if (newPosition > TrackRight && newPosition != null)
                newPosition = TrackRight;

            Canvas.SetLeft(MaxThumb, Convert.ToDouble(newPosition));

            return newPosition;
        } // eom
        #endregion SetMaxThumbPosition

        #region SetRangeThumbPosition()
        /// <summary>
        /// Stretches the range overlay to fit the gap.
        /// </summary>
        protected void SetRangeThumbPosition()
        {
            if (!EnforceMinMax)
                return;

            // The overlay spans from centre to centre of the two thumbs. For example, 10-wide
            // thumbs at 20 and 120 give a left edge of 25 and a width of 100.
            double leftEdge = Canvas.GetLeft(MinThumb) + MinThumb.Width / 2;
            double width = Canvas.GetLeft(MaxThumb) + MaxThumb.Width / 2 - leftEdge;

            RangeThumb.Width = width;
            Canvas.SetLeft(RangeThumb, leftEdge);
        } // eom
        #endregion SetRangeThumbPosition()

        #region DIP_To_Value()
        /// <summary>
        /// Converts the screen position of the thumb to the equivalant value in the slider range.
        /// </summary>
        /// <param name="position">The screen position of the thumb.</param>
        /// <returns>The equivalant value in the slider range.</returns>
        private double DIP_To_Value(double? position)
        {
            // Exact track ends return Minimum and Maximum without rounding.
            if (position == TrackLeft)
                return Minimum;
            else if (position == TrackRight)
                return Maximum;
            else
                return Math.Round(((Convert.ToDouble(position) - TrackLeft) / (TrackRight - TrackLeft)) * (Maximum - Minimum) + Minimum, Precision);
        } // eom
        #endregion DIP_To_Value()

        #region Value_To_DIP()
        /// <summary>
        /// Converts the specified value to the equivalant screen position in the track.
        /// </summary>
        /// <param name="value">The value to be converted.</param>
        /// <returns>The equivalant screen position in the track.</returns>
        private double? Value_To_DIP(double? value)
        {
            // This is the inverse of DIP_To_Value. A null value stays null through the lifted
            // arithmetic, and exact range ends map straight to the track ends. For example, with a
            // range of 0 to 100 and a track from -5 to 195, a value of 25 gives 0.25 * 200 - 5 =
            // 45.
            if (value == Minimum)
                return TrackLeft;
            else if (value == Maximum)
                return TrackRight;
            else
                return ((value - Minimum) / (Maximum - Minimum)) * (TrackRight - TrackLeft) + TrackLeft;
        } // eom
        #endregion Value_To_DIP()
        #endregion Protected Methods

    #region Control Event Handlers
        #region ClearButton_Click()
        /// <summary>
        /// Set text in the text boxes to Minimum and Maximum respectively.
        /// </summary>
        /// <param name="sender">Object that fired this event.</param>
        /// <param name="e">Additional event parameters.</param>
        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            // The clear button resets the boxes to the full range and pushes them through the
            // typed-input path, so the normal clamping rules and events apply.
            MinTextBox.Text = Minimum.ToString(StringFormat);
            MaxTextBox.Text = Maximum.ToString(StringFormat);
            InvalidateControl("MinTextBox");
        } // eom
        #endregion ClearButton_Click()

        #region Track_SizeChanged()
        /// <summary>
        /// Invalidates and recalculates the control's layout when the track size changes.
        /// </summary>
        /// <param name="sender">Object that fired this event.</param>
        /// <param name="e">Additional event parameters.</param>
        private void Track_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // TrackRight depends on the track's ActualWidth, so every thumb position is recomputed
            // when the track resizes.
            InvalidateControl("");
        } // eom
        #endregion Track_SizeChanged()

        #region CompactModeChanged
        /// <summary>
        /// Switches the value to the textboxes from overlay to side by side place
        /// </summary>
        /// <param name="sender">Object that fired this event.</param>
        /// <param name="e">Additional event parameters.</param>
        public static void CompactModeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            TextSlider s = sender as TextSlider;
            // TrackColumn only exists after the template is applied. A change made before that is
            // picked up by OnApplyTemplate.
            if (s.TrackColumn == null) return;
            // Auto sizes the track column to its content, which places the boxes side by side.
            // Star lets the track fill the remaining width.
            if (s.CompactMode)
                s.TrackColumn.Width = new GridLength(1, GridUnitType.Auto);
            else
                s.TrackColumn.Width = new GridLength(1, GridUnitType.Star);
        } // eom
        #endregion CompactModeChanged
    #endregion Control Event Handlers

    #region INotifyPropertyChanged Members

        public virtual event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

    #region OnPropertyChanged()
        protected void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(name));
            }
        } // eom
    #endregion OnPropertyChanged()
    #endregion INotifyPropertyChanged Members
    } // eoc
} // eon
