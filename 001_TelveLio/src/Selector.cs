/*
 * A WPF lookup control with an ID text box and a description text box, both searching one list of
 * items reduced to string key/value pairs. Items given through ItemsSource are read by reflection,
 * using SelectedValuePath and DisplayMemberPath, into an internal list when the control loads and
 * again whenever the source changes after that. A keystroke starts a search on a worker task,
 * using the Selecting event if it has a handler and GetSelections otherwise, and the result is
 * applied on the UI thread to SearchResults and the popup. A pick, made by Enter, by double-click
 * or by a single exact ID match, copies CurrentItem into SelectedItem, SelectedID and
 * SelectedDesc, and raises SelectionChanged when the pair differs from the previous pick. The
 * comparison and case delegates that searches use are first set in Selector_Loaded and are
 * replaced later by the SearchMode and IsCaseSensitive callbacks.
 */
namespace TelveLio {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Media;
    using TelveLio.Common;

    /// <summary>
    /// The static constructor points the default style key at this type, so the visual tree comes
    /// from a theme style keyed on Selector. That style must supply the PART_ elements that
    /// OnApplyTemplate reads.
    /// </summary>
    public class Selector : Control, INotifyPropertyChanged {
        /// <summary>
        /// Changing Layout puts TitleBoxSpacing on the spacing border as a right or bottom margin.
        /// TitleBoxSpacing has no change callback of its own, so a new spacing takes effect only on
        /// the next Layout change or on load.
        /// </summary>
        public static readonly DependencyProperty LayoutProperty = DependencyProperty.Register("Layout", typeof(Orientation), typeof(Selector), new UIPropertyMetadata(Orientation.Horizontal, new PropertyChangedCallback(LayoutChanged)));
        public static readonly DependencyProperty TitleLayoutProperty = DependencyProperty.Register("TitleLayout", typeof(Orientation), typeof(Selector), new UIPropertyMetadata(Orientation.Horizontal));

        /// <summary>
        /// Typed as IList, but Selector_Loaded also needs the list to implement
        /// IEnumerable&lt;T&gt; so it can find the element type. Changes after loading re-project
        /// the list at once.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(IList), typeof(Selector), new UIPropertyMetadata(null, new PropertyChangedCallback(ItemsSourceChanged)));
        public static readonly DependencyProperty IDTitleProperty = DependencyProperty.Register("IDTitle", typeof(string), typeof(Selector), new UIPropertyMetadata(string.Empty));
        public static readonly DependencyProperty DescTitleProperty = DependencyProperty.Register("DescTitle", typeof(string), typeof(Selector), new UIPropertyMetadata(string.Empty));

        /// <summary>
        /// Default brush, style and font objects given in property metadata are single instances
        /// shared by every Selector that does not set its own value.
        /// </summary>
        public static readonly DependencyProperty FocusBorderBrushProperty = DependencyProperty.Register("FocusBorderBrush", typeof(Brush), typeof(Selector), new UIPropertyMetadata(new SolidColorBrush()));
        public static readonly DependencyProperty FocusBorderThicknessProperty = DependencyProperty.Register("FocusBorderThickness", typeof(Thickness), typeof(Selector), new UIPropertyMetadata(default(Thickness)));

        public static readonly DependencyProperty SelectedIDProperty = DependencyProperty.Register("SelectedID", typeof(string), typeof(Selector), new UIPropertyMetadata(string.Empty));
        public static readonly DependencyProperty SelectedDescProperty = DependencyProperty.Register("SelectedDesc", typeof(string), typeof(Selector), new UIPropertyMetadata(string.Empty));

        /// <summary>
        /// This default collection would be shared by all instances, so the constructor gives each
        /// control a fresh one. Each completed search then replaces the whole collection rather
        /// than editing it.
        /// </summary>
        public static readonly DependencyProperty SearchResultsProperty = DependencyProperty.Register("SearchResults", typeof(ObservableCollection<KeyValuePair<string, string>>), typeof(Selector), new UIPropertyMetadata(new ObservableCollection<KeyValuePair<string, string>>()));
        /// <summary>
        /// StartsWith is the default. Any other SearchMode value falls through to a Contains match
        /// in SearchModeChangedInternal.
        /// </summary>
        public static readonly DependencyProperty SearchModeProperty = DependencyProperty.Register("SearchMode", typeof(SearchMode), typeof(Selector), new UIPropertyMetadata(SearchMode.StartsWith, new PropertyChangedCallback(SearchModeChanged)));
        /// <summary>
        /// When false, both the search term and the item text are upper-cased before they are
        /// compared.
        /// </summary>
        public static readonly DependencyProperty IsCaseSensitiveProperty = DependencyProperty.Register("IsCaseSensitive", typeof(bool), typeof(Selector), new UIPropertyMetadata(false, new PropertyChangedCallback(CaseSensitivityChanged)));
        public static readonly DependencyProperty IsPopupOpenProperty = DependencyProperty.Register("IsPopupOpen", typeof(bool), typeof(Selector), new UIPropertyMetadata(false));
        /// <summary>
        /// The default 0 means no limit. GetSelections tests the count only after adding a match,
        /// so the count is at least 1 and never equals 0 or a negative value.
        /// </summary>
        public static readonly DependencyProperty MaxResultsCountProperty = DependencyProperty.Register("MaxResultsCount", typeof(int), typeof(Selector), new UIPropertyMetadata(0));

        /// <summary>
        /// ItemSelectedInternal copies this pair as the pick, and the auto-select check in
        /// TextBox_KeyUp compares against it. This class never assigns it, so it must follow the
        /// highlighted result from outside this code.
        /// </summary>
        public static readonly DependencyProperty CurrentItemProperty = DependencyProperty.Register("CurrentItem", typeof(KeyValuePair<string, string>), typeof(Selector), new UIPropertyMetadata(default(KeyValuePair<string, string>)));
        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register("SelectedItem", typeof(KeyValuePair<string, string>), typeof(Selector), new UIPropertyMetadata(default(KeyValuePair<string, string>)));
        /// <summary>
        /// Set true by each pick and set false by any text change in either box. It is tested when
        /// focus leaves the control to decide whether ValidationFailed is raised.
        /// </summary>
        public static readonly DependencyProperty IsItemSelectedProperty = DependencyProperty.Register("IsItemSelected", typeof(bool), typeof(Selector), new UIPropertyMetadata(false));

        public static readonly DependencyProperty IDTitleHeightProperty = DependencyProperty.Register("IDTitleHeight", typeof(double), typeof(Selector), new UIPropertyMetadata(0d));
        public static readonly DependencyProperty IDTitleWidthProperty = DependencyProperty.Register("IDTitleWidth", typeof(double), typeof(Selector), new UIPropertyMetadata(0d));
        public static readonly DependencyProperty DescTitleHeightProperty = DependencyProperty.Register("DescTitleHeight", typeof(double), typeof(Selector), new UIPropertyMetadata(0d));
        public static readonly DependencyProperty DescTitleWidthProperty = DependencyProperty.Register("DescTitleWidth", typeof(double), typeof(Selector), new UIPropertyMetadata(0d));

        public static readonly DependencyProperty TitleTextAlignmentProperty = DependencyProperty.Register("TitleTextAlignment", typeof(TextAlignment), typeof(Selector), new UIPropertyMetadata(TextAlignment.Left));
        public static readonly DependencyProperty TitleVerticalAlignmentProperty = DependencyProperty.Register("TitleVerticalAlignment", typeof(VerticalAlignment), typeof(Selector), new UIPropertyMetadata(VerticalAlignment.Top));
        public static readonly DependencyProperty TitleBackgroundBrushProperty = DependencyProperty.Register("TitleBackgroundBrush", typeof(Brush), typeof(Selector), new UIPropertyMetadata(new SolidColorBrush()));
        public static readonly DependencyProperty TitleForegroundBrushProperty = DependencyProperty.Register("TitleForegroundBrush", typeof(Brush), typeof(Selector), new UIPropertyMetadata(new SolidColorBrush()));
        public static readonly DependencyProperty TitleBorderBrushProperty = DependencyProperty.Register("TitleBorderBrush", typeof(Brush), typeof(Selector), new UIPropertyMetadata(new SolidColorBrush()));
        public static readonly DependencyProperty TitleBorderThicknessProperty = DependencyProperty.Register("TitleBorderThickness", typeof(Thickness), typeof(Selector), new UIPropertyMetadata(default(Thickness)));
        public static readonly DependencyProperty TitlePaddingProperty = DependencyProperty.Register("TitlePadding", typeof(Thickness), typeof(Selector), new UIPropertyMetadata(default(Thickness)));
        public static readonly DependencyProperty TitleCornerRadiusProperty = DependencyProperty.Register("TitleCornerRadius", typeof(CornerRadius), typeof(Selector), new UIPropertyMetadata(default(CornerRadius)));

        public static readonly DependencyProperty IDTitleBoxStyleProperty = DependencyProperty.Register("IDTitleBoxStyle", typeof(Style), typeof(Selector), new UIPropertyMetadata(new Style()));
        public static readonly DependencyProperty DescTitleBoxStyleProperty = DependencyProperty.Register("DescTitleBoxStyle", typeof(Style), typeof(Selector), new UIPropertyMetadata(new Style()));
        public static readonly DependencyProperty IDSearchTextBoxStyleProperty = DependencyProperty.Register("IDSearchTextBoxStyle", typeof(Style), typeof(Selector), new UIPropertyMetadata(new Style()));
        public static readonly DependencyProperty DescSearchTextBoxStyleProperty = DependencyProperty.Register("DescSearchTextBoxStyle", typeof(Style), typeof(Selector), new UIPropertyMetadata(new Style()));

        public static readonly DependencyProperty SearchTextBoxForegroundProperty = DependencyProperty.Register("SearchTextBoxForeground", typeof(Brush), typeof(Selector), new UIPropertyMetadata(new SolidColorBrush()));
        public static readonly DependencyProperty SearchTextBoxBackgroundProperty = DependencyProperty.Register("SearchTextBoxBackground", typeof(Brush), typeof(Selector), new UIPropertyMetadata(new SolidColorBrush()));
        public static readonly DependencyProperty IDSearchTextBoxWidthProperty = DependencyProperty.Register("IDSearchTextBoxWidth", typeof(double), typeof(Selector), new UIPropertyMetadata(0d));
        public static readonly DependencyProperty DescSearchTextBoxWidthProperty = DependencyProperty.Register("DescSearchTextBoxWidth", typeof(double), typeof(Selector), new UIPropertyMetadata(0d));
        public static readonly DependencyProperty DescTitleBoxVisibilityProperty = DependencyProperty.Register("DescTitleBoxVisibility", typeof(Visibility), typeof(Selector), new UIPropertyMetadata(Visibility.Visible));

        public static readonly DependencyProperty TitleBoxSpacingProperty = DependencyProperty.Register("TitleBoxSpacing", typeof(double), typeof(Selector), new UIPropertyMetadata(0d));

        public static readonly DependencyProperty ResultsListBoxStyleProperty = DependencyProperty.Register("ResultsListBoxStyle", typeof(Style), typeof(Selector), new UIPropertyMetadata(new Style()));
        public static readonly DependencyProperty ResultsListBoxBackgroundBrushProperty = DependencyProperty.Register("ResultsListBoxBackgroundBrush", typeof(Brush), typeof(Selector), new UIPropertyMetadata(new SolidColorBrush()));
        public static readonly DependencyProperty ResultsListBoxForegroundBrushProperty = DependencyProperty.Register("ResultsListBoxForegroundBrush", typeof(Brush), typeof(Selector), new UIPropertyMetadata(new SolidColorBrush()));
        public static readonly DependencyProperty ResultsListBoxFontFamilyProperty = DependencyProperty.Register("ResultsListBoxFontFamily", typeof(FontFamily), typeof(Selector), new UIPropertyMetadata(new FontFamily()));
        public static readonly DependencyProperty ResultsListBoxFontSizeProperty = DependencyProperty.Register("ResultsListBoxFontSize", typeof(double), typeof(Selector), new UIPropertyMetadata(0d));
        public static readonly DependencyProperty ResultsListBoxFontStyleProperty = DependencyProperty.Register("ResultsListBoxFontStyle", typeof(FontStyle), typeof(Selector), new UIPropertyMetadata(default(FontStyle)));
        public static readonly DependencyProperty ResultsListBoxFontWeightProperty = DependencyProperty.Register("ResultsListBoxFontWeight", typeof(FontWeight), typeof(Selector), new UIPropertyMetadata(default(FontWeight)));

        /// <summary>
        /// A Selecting handler replaces GetSelections entirely and is called on a worker thread, so
        /// it must not touch UI objects. An exception it throws leaves the earlier results and
        /// popup state unchanged.
        /// </summary>
        public event SelectingHandler Selecting;
        /// <summary>
        /// Raised only when a pick differs from the previous pick, never when the same pair is
        /// picked again.
        /// </summary>
        public event ItemSelectedHandler SelectionChanged;
        public event EventHandler ValidationFailed;

        /// <summary>
        /// Resolved once in Selector_Loaded from SelectedValuePath and DisplayMemberPath. While
        /// they are null, ItemsSourceChanged does not project the source.
        /// </summary>
        private PropertyInfo IDProperty;
        private PropertyInfo DescProperty;
        /// <summary>
        /// Takes the normalized item text and the normalized term, in that order, and returns
        /// whether the item matches.
        /// </summary>
        private Func<string, string, bool> ComparisonFunc;
        /// <summary>
        /// Applied to both sides of every comparison, so upper-casing covers the term and the item
        /// alike.
        /// </summary>
        private Func<string, string> CaseSensitivityFunc;
        /// <summary>
        /// Only ever replaced as a whole, never edited in place, so a worker-thread scan always
        /// reads one complete list.
        /// </summary>
        private List<KeyValuePair<string, string>> InternalItemsSource;

        private Popup Popup;
        private Border SpacingBorder;
        private ListBox SearchResultsList;
        private TextBox DescTextBox;
        private TextBox IDTextBox;
        /// <summary>
        /// Remembers which text box sent focus into the results list, so Shift+Tab or Escape in the
        /// list can return there.
        /// </summary>
        private TextBox ReturnToTextBox;

        /// <summary>
        /// Set by DescTextBox_KeyDown and cleared by the next KeyUp in the results list, whatever
        /// key that is.
        /// </summary>
        private bool ignoreTabKey;

        /// <summary>
        /// Starts as a pair with null key and value. Projected items never hold null, so the first
        /// pick always raises SelectionChanged.
        /// </summary>
        private KeyValuePair<string, string> OldSelectedItem;

        /// <summary>
        /// Plain CLR properties read only once, in Selector_Loaded. Both must name public
        /// properties of the element type: a null name makes Type.GetProperty throw, and an unknown
        /// name leaves the lookup null.
        /// </summary>
        public string DisplayMemberPath { get; set; }
        public string SelectedValuePath { get; set; }

        public Orientation Layout {
            get {
                return (Orientation)GetValue(LayoutProperty);
            }
            set {
                SetValue(LayoutProperty, value);
            }
        }

        public Orientation TitleLayout {
            get {
                return (Orientation)GetValue(TitleLayoutProperty);
            }
            set {
                SetValue(TitleLayoutProperty, value);
            }
        }

        public IList ItemsSource {
            get {
                return (IList)GetValue(ItemsSourceProperty);
            }
            set {
                SetValue(ItemsSourceProperty, value);
            }
        }

        public string IDTitle {
            get {
                return (string)GetValue(IDTitleProperty);
            }
            set {
                SetValue(IDTitleProperty, value);
            }
        }

        public string DescTitle {
            get {
                return (string)GetValue(DescTitleProperty);
            }
            set {
                SetValue(DescTitleProperty, value);
            }
        }

        public Brush FocusBorderBrush {
            get {
                return (Brush)GetValue(FocusBorderBrushProperty);
            }
            set {
                SetValue(FocusBorderBrushProperty, value);
            }
        }

        public Thickness FocusBorderThickness {
            get {
                return (Thickness)GetValue(FocusBorderThicknessProperty);
            }
            set {
                SetValue(FocusBorderThicknessProperty, value);
            }
        }

        public string SelectedID {
            get {
                return (string)GetValue(SelectedIDProperty);
            }
            set {
                SetValue(SelectedIDProperty, value);
            }
        }

        public string SelectedDesc {
            get {
                return (string)GetValue(SelectedDescProperty);
            }
            set {
                SetValue(SelectedDescProperty, value);
            }
        }

        public ObservableCollection<KeyValuePair<string, string>> SearchResults {
            get {
                return (ObservableCollection<KeyValuePair<string, string>>)GetValue(SearchResultsProperty);
            }
            set {
                SetValue(SearchResultsProperty, value);
            }
        }

        public SearchMode SearchMode {
            get {
                return (SearchMode)GetValue(SearchModeProperty);
            }
            set {
                SetValue(SearchModeProperty, value);
            }
        }

        public bool IsCaseSensitive {
            get {
                return (bool)GetValue(IsCaseSensitiveProperty);
            }
            set {
                SetValue(IsCaseSensitiveProperty, value);
            }
        }

        public bool IsPopupOpen {
            get {
                return (bool)GetValue(IsPopupOpenProperty);
            }
            set {
                SetValue(IsPopupOpenProperty, value);
            }
        }

        public int MaxResultsCount {
            get {
                return (int)GetValue(MaxResultsCountProperty);
            }
            set {
                SetValue(MaxResultsCountProperty, value);
            }
        }

        public KeyValuePair<string, string> CurrentItem {
            get {
                return (KeyValuePair<string, string>)GetValue(CurrentItemProperty);
            }
            set {
                SetValue(CurrentItemProperty, value);
            }
        }

        public KeyValuePair<string, string> SelectedItem {
            get {
                return (KeyValuePair<string, string>)GetValue(SelectedItemProperty);
            }
            set {
                SetValue(SelectedItemProperty, value);
            }
        }

        public bool IsItemSelected {
            get {
                return (bool)GetValue(IsItemSelectedProperty);
            }
            set {
                SetValue(IsItemSelectedProperty, value);
            }
        }

        public double IDTitleHeight {
            get {
                return (double)GetValue(IDTitleHeightProperty);
            }
            set {
                SetValue(IDTitleHeightProperty, value);
            }
        }

        public double IDTitleWidth {
            get {
                return (double)GetValue(IDTitleWidthProperty);
            }
            set {
                SetValue(IDTitleWidthProperty, value);
            }
        }

        public double DescTitleHeight {
            get {
                return (double)GetValue(DescTitleHeightProperty);
            }
            set {
                SetValue(DescTitleHeightProperty, value);
            }
        }

        public double DescTitleWidth {
            get {
                return (double)GetValue(DescTitleWidthProperty);
            }
            set {
                SetValue(DescTitleWidthProperty, value);
            }
        }

        public TextAlignment TitleTextAlignment {
            get {
                return (TextAlignment)GetValue(TitleTextAlignmentProperty);
            }
            set {
                SetValue(TitleTextAlignmentProperty, value);
            }
        }

        public VerticalAlignment TitleVerticalAlignment {
            get {
                return (VerticalAlignment)GetValue(TitleVerticalAlignmentProperty);
            }
            set {
                SetValue(TitleVerticalAlignmentProperty, value);
            }
        }

        public Brush TitleBackgroundBrush {
            get {
                return (Brush)GetValue(TitleBackgroundBrushProperty);
            }
            set {
                SetValue(TitleBackgroundBrushProperty, value);
            }
        }

        public Brush TitleForegroundBrush {
            get {
                return (Brush)GetValue(TitleForegroundBrushProperty);
            }
            set {
                SetValue(TitleForegroundBrushProperty, value);
            }
        }

        public Brush TitleBorderBrush {
            get {
                return (Brush)GetValue(TitleBorderBrushProperty);
            }
            set {
                SetValue(TitleBorderBrushProperty, value);
            }
        }

        public Thickness TitleBorderThickness {
            get {
                return (Thickness)GetValue(TitleBorderThicknessProperty);
            }
            set {
                SetValue(TitleBorderThicknessProperty, value);
            }
        }

        public Thickness TitlePadding {
            get {
                return (Thickness)GetValue(TitlePaddingProperty);
            }
            set {
                SetValue(TitlePaddingProperty, value);
            }
        }

        public CornerRadius TitleCornerRadius {
            get {
                return (CornerRadius)GetValue(TitleCornerRadiusProperty);
            }
            set {
                SetValue(TitleCornerRadiusProperty, value);
            }
        }

        public Style IDTitleBoxStyle {
            get {
                return (Style)GetValue(IDTitleBoxStyleProperty);
            }
            set {
                SetValue(IDTitleBoxStyleProperty, value);
            }
        }

        public Style DescTitleBoxStyle {
            get {
                return (Style)GetValue(DescTitleBoxStyleProperty);
            }
            set {
                SetValue(DescTitleBoxStyleProperty, value);
            }
        }

        public Style IDSearchTextBoxStyle {
            get {
                return (Style)GetValue(IDSearchTextBoxStyleProperty);
            }
            set {
                SetValue(IDSearchTextBoxStyleProperty, value);
            }
        }

        public Style DescSearchTextBoxStyle {
            get {
                return (Style)GetValue(DescSearchTextBoxStyleProperty);
            }
            set {
                SetValue(DescSearchTextBoxStyleProperty, value);
            }
        }

        public Brush SearchTextBoxForeground {
            get {
                return (Brush)GetValue(SearchTextBoxForegroundProperty);
            }
            set {
                SetValue(SearchTextBoxForegroundProperty, value);
            }
        }

        public Brush SearchTextBoxBackground {
            get {
                return (Brush)GetValue(SearchTextBoxBackgroundProperty);
            }
            set {
                SetValue(SearchTextBoxBackgroundProperty, value);
            }
        }

        public double IDSearchTextBoxWidth {
            get {
                return (double)GetValue(IDSearchTextBoxWidthProperty);
            }
            set {
                SetValue(IDSearchTextBoxWidthProperty, value);
            }
        }

        public double DescSearchTextBoxWidth {
            get {
                return (double)GetValue(DescSearchTextBoxWidthProperty);
            }
            set {
                SetValue(DescSearchTextBoxWidthProperty, value);
            }
        }

        public Visibility DescTitleBoxVisibility {
            get {
                return (Visibility)GetValue(DescTitleBoxVisibilityProperty);
            }
            set {
                SetValue(DescTitleBoxVisibilityProperty, value);
            }
        }

        public double TitleBoxSpacing {
            get {
                return (double)GetValue(TitleBoxSpacingProperty);
            }
            set {
                SetValue(TitleBoxSpacingProperty, value);
            }
        }

        public Style ResultsListBoxStyle {
            get {
                return (Style)GetValue(ResultsListBoxStyleProperty);
            }
            set {
                SetValue(ResultsListBoxStyleProperty, value);
            }
        }

        public Brush ResultsListBoxBackgroundBrush {
            get {
                return (Brush)GetValue(ResultsListBoxBackgroundBrushProperty);
            }
            set {
                SetValue(ResultsListBoxBackgroundBrushProperty, value);
            }
        }

        public Brush ResultsListBoxForegroundBrush {
            get {
                return (Brush)GetValue(ResultsListBoxForegroundBrushProperty);
            }
            set {
                SetValue(ResultsListBoxForegroundBrushProperty, value);
            }
        }

        public FontFamily ResultsListBoxFontFamily {
            get {
                return (FontFamily)GetValue(ResultsListBoxFontFamilyProperty);
            }
            set {
                SetValue(ResultsListBoxFontFamilyProperty, value);
            }
        }

        public double ResultsListBoxFontSize {
            get {
                return (double)GetValue(ResultsListBoxFontSizeProperty);
            }
            set {
                SetValue(ResultsListBoxFontSizeProperty, value);
            }
        }

        public FontStyle ResultsListBoxFontStyle {
            get {
                return (FontStyle)GetValue(ResultsListBoxFontStyleProperty);
            }
            set {
                SetValue(ResultsListBoxFontStyleProperty, value);
            }
        }

        public FontWeight ResultsListBoxFontWeight {
            get {
                return (FontWeight)GetValue(ResultsListBoxFontWeightProperty);
            }
            set {
                SetValue(ResultsListBoxFontWeightProperty, value);
            }
        }

        static Selector() {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Selector), new FrameworkPropertyMetadata(typeof(Selector)));
        }

        /// <summary>
        /// Assigning SearchResults here gives each instance its own collection, not the one in the
        /// shared metadata default.
        /// </summary>
        public Selector() {
            SearchResults = new ObservableCollection<KeyValuePair<string, string>>();
            InternalItemsSource = new List<KeyValuePair<string, string>>();

            Loaded += new RoutedEventHandler(Selector_Loaded);
            IsKeyboardFocusWithinChanged += new DependencyPropertyChangedEventHandler(Selector_IsKeyboardFocusWithinChanged);
        }

        /// <summary>
        /// Deferring through the dispatcher lets a caller ask for focus before layout has finished.
        /// IDTextBox still has to exist when the queued call runs, and it is only set in
        /// OnApplyTemplate.
        /// </summary>
        public void SetFocus() {
            Dispatcher.BeginInvoke(new Action(() => IDTextBox.Focus()));
        }

        /// <summary>
        /// Loaded can fire again each time the control re-enters the tree, so the handler removes
        /// itself to run its setup only once.
        /// </summary>
        private void Selector_Loaded(object sender, RoutedEventArgs e) {
            Loaded -= new RoutedEventHandler(Selector_Loaded);

            if (ItemsSource != null) {
                // The element type is read from the IEnumerable<T> that the list implements, so a
                // List<T>, an array or an ObservableCollection<T> (or a subclass) all serve.
                var argType = ItemsSource.GetType().GetInterfaces().First(x => x.IsGenericType && x.GetGenericTypeDefinition() == typeof(IEnumerable<>)).GetGenericArguments()[0];
                IDProperty = argType.GetProperty(SelectedValuePath);
                DescProperty = argType.GetProperty(DisplayMemberPath);

                // A source assigned before loading was skipped by ItemsSourceChanged because the
                // reflected properties were still null. Here it is projected once they exist.
                if (!InternalItemsSource.Any())
                    ItemsSourceChangedInternal(ItemsSource);
            }

            // Property callbacks fire only on changes, not for default values, so the comparison
            // and case delegates are set here explicitly. Without this, a search on a control that
            // kept its defaults would call null delegates.
            SearchModeChangedInternal(SearchMode);
            CaseSensitivityChangedInternal(IsCaseSensitive);

            // SpacingBorder comes from OnApplyTemplate, which WPF runs during the first layout
            // pass before Loaded. The margin is applied here even though Layout changes made
            // before the template existed returned early.
            LayoutChangedInternal(Layout);
        }

        /// <summary>
        /// ValidationFailed is raised only at the moment keyboard focus leaves the whole control
        /// while no item is picked.
        /// </summary>
        private void Selector_IsKeyboardFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e) {
            // Old true and new false is the moment focus leaves the control's elements; moving
            // between elements inside it does not trigger this.
            if ((bool)e.OldValue && !(bool)e.NewValue)
                if (!IsItemSelected && ValidationFailed != null)
                    ValidationFailed(this, new EventArgs());
        }

        /// <summary>
        /// The results list and both text boxes are dereferenced as soon as they are found, so the
        /// template must contain them under these names and types. A part of the wrong type makes
        /// the cast throw.
        /// </summary>
        public override void OnApplyTemplate() {
            base.OnApplyTemplate();

            Popup = (Popup)Template.FindName("PART_Popup", this);

            SpacingBorder = (Border)Template.FindName("PART_TitleBoxSpacingBorder", this);

            SearchResultsList = (ListBox)Template.FindName("PART_SearchResultsList", this);
            SearchResultsList.KeyUp += new KeyEventHandler(SearchResultsList_KeyUp);
            SearchResultsList.MouseDoubleClick += new MouseButtonEventHandler(SearchResultsList_MouseDoubleClick);

            IDTextBox = (TextBox)Template.FindName("PART_IDTextBox", this);
            DescTextBox = (TextBox)Template.FindName("PART_DescTextBox", this);
            IDTextBox.KeyUp += new KeyEventHandler(TextBox_KeyUp);
            DescTextBox.KeyUp += new KeyEventHandler(TextBox_KeyUp);
            DescTextBox.KeyDown += new KeyEventHandler(DescTextBox_KeyDown);
            // Any edit, typing included, cancels the current pick until a new item is chosen. This
            // holds even when the text ends up matching the selected pair again.
            IDTextBox.TextChanged += (s, e) => IsItemSelected = false;
            DescTextBox.TextChanged += (s, e) => IsItemSelected = false;
            IDTextBox.GotFocus += (s, e) => ((TextBox)s).SelectAllText();
            DescTextBox.GotFocus += (s, e) => ((TextBox)s).SelectAllText();
        }

        /// <summary>
        /// Tab is handled on KeyDown because focus leaves the description box before KeyUp would
        /// fire. ignoreTabKey marks that Tab as consumed when it sends focus into the open results
        /// list, so the KeyUp that then arrives there does not move focus a second time.
        /// </summary>
        private void DescTextBox_KeyDown(object sender, KeyEventArgs e) {
            // Shift+Tab is left alone here, so it keeps normal backward focus movement out of the
            // description box.
            if (e.Key == Key.Tab && Keyboard.Modifiers == ModifierKeys.None) {
                TextBox_KeyUp(sender, e);
                // When the popup is closed or nothing is highlighted, the flag stays false and the
                // Tab moves focus normally.
                ignoreTabKey = IsPopupOpen && SearchResultsList.SelectedItem != null;
            }
        }

        private void SearchResultsList_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            ItemSelectedInternal();
        }

        /// <summary>
        /// The ignoreTabKey check comes first and returns for any key, so exactly one KeyUp is
        /// swallowed after a Tab from the description box opens the list.
        /// </summary>
        private void SearchResultsList_KeyUp(object sender, KeyEventArgs e) {
            if (ignoreTabKey) {
                ignoreTabKey = false;
                return;
            } else if (e.Key == Key.Return) {
                ItemSelectedInternal();
            } else if ((e.Key == Key.Tab && Keyboard.Modifiers == ModifierKeys.Shift) || e.Key == Key.Escape) {
                if (e.Key == Key.Escape) IsPopupOpen = false;
                // ReturnToTextBox stays null if the list was reached without Tab or Down from a
                // box, for example by mouse, and focus then goes to the ID box.
                if (ReturnToTextBox != null) ReturnToTextBox.DelayedFocus(); else IDTextBox.DelayedFocus();
            } else if (e.Key == Key.Tab) {
                // A plain Tab from the list always moves on to the description box, whichever box
                // opened the list.
                DescTextBox.DelayedFocus();
            }
        }

        /// <summary>
        /// SelectedItem is set before SelectedID and SelectedDesc, and IsItemSelected is set last.
        /// If the boxes' text follows the selected values, their TextChanged handlers clear the
        /// flag first and this line then sets it back to true.
        /// </summary>
        private void ItemSelectedInternal() {
            SelectedItem = CurrentItem;
            SelectedID = SelectedItem.Key;
            SelectedDesc = SelectedItem.Value;

            DescTextBox.DelayedFocus();
            IsPopupOpen = false;
            IsItemSelected = true;

            // KeyValuePair equality compares the key and value strings by value. Picking ("A1",
            // "Apple") twice in a row therefore raises SelectionChanged only once.
            if (!OldSelectedItem.Equals(SelectedItem)) {
                if (SelectionChanged != null) SelectionChanged(this, SelectedItem);
            }

            OldSelectedItem = SelectedItem;
        }

        /// <summary>
        /// Handles keys released in either text box. Escape or empty text closes the popup, Tab or
        /// Down moves into an open list, keys that cannot change the text are ignored, and every
        /// other key starts a search.
        /// </summary>
        private void TextBox_KeyUp(object sender, KeyEventArgs e) {
            var textBox = (TextBox)sender;
            // The template part name decides whether the ID or the description is searched; every
            // other box counts as description.
            var termType = textBox.Name == "PART_IDTextBox" ? SearchTermType.ID : SearchTermType.Description;
            var searchTerm = textBox.Text;

            // Deleting the last character with Back leaves empty text and lands here, so the popup
            // closes without running a search.
            if (e.Key == Key.Escape || string.IsNullOrEmpty(searchTerm)) {
                textBox.Text = string.Empty;
                IsPopupOpen = false;
            } else if (e.Key == Key.Tab || e.Key == Key.Down) {
                // With the popup closed, Tab and Down do nothing special and Tab's normal focus
                // movement takes over.
                if (IsPopupOpen) {
                    ReturnToTextBox = textBox;

                    if (SearchResultsList.SelectedItem != null) {
                        var item = (ListBoxItem)SearchResultsList.ItemContainerGenerator.ContainerFromItem(SearchResultsList.SelectedItem);
                        item.DelayedFocus();
                    }
                }
            } else if (!Utilities.IsTextKey(e.Key) && e.Key != Key.Delete && e.Key != Key.Back) {
                return;
            } else {
                // Dependency properties may only be read on the UI thread, so the limit is read
                // here and captured with termType and searchTerm before the worker task starts.
                var maxResults = MaxResultsCount;
                Task<ObservableCollection<KeyValuePair<string, string>>>.Factory.StartNew(() => {
                    ObservableCollection<KeyValuePair<string, string>> results;

                    // Whichever source is used, its result is copied into a new collection. A null
                    // result or a throwing handler faults the task, and the NotOnFaulted
                    // continuation below then never runs.
                    if (Selecting != null)
                        results = new ObservableCollection<KeyValuePair<string, string>>(Selecting(this, termType, searchTerm));
                    else
                        results = new ObservableCollection<KeyValuePair<string, string>>(GetSelections(termType, searchTerm, maxResults));

                    return results;
                }).ContinueWith(task => {
                    // A search that ends after a later one was started for newer text is dropped,
                    // so stale results never replace the current ones.
                    if (textBox.Text != searchTerm) return;

                    // The continuation runs on the synchronization context captured on the UI
                    // thread, so it can set dependency properties and touch the list directly.
                    SearchResults = task.Result;

                    if (SearchResults.Any()) {
                        // The first result is highlighted so that Enter, Tab or Down right away
                        // act on it.
                        SearchResultsList.SelectedIndex = 0;

                        // Auto-picks only for ID searches with exactly one result that equals the
                        // typed text under the current case rule. Case-insensitive, typing "a12"
                        // with the single result "A12" picks it without opening the popup, but
                        // typing "A1" with the single result "A12" opens the popup.
                        if (termType == SearchTermType.ID && (SearchResults.Count == 1 && CaseSensitivityFunc(searchTerm) == CaseSensitivityFunc(CurrentItem.Key)))
                            ItemSelectedInternal();
                        else
                            IsPopupOpen = true;
                    } else {
                        IsPopupOpen = false;
                    }
                }, Task.Factory.CancellationToken, TaskContinuationOptions.NotOnFaulted, TaskScheduler.FromCurrentSynchronizationContext());
            }
        }

        /// <summary>
        /// The built-in search, run on a worker thread when Selecting has no handler. Overrides run
        /// there too and must not touch UI objects.
        /// </summary>
        protected virtual IList<KeyValuePair<string, string>> GetSelections(SearchTermType termType, string searchTerm, int maxResults) {
            var matches = new List<KeyValuePair<string, string>>();
            // The term is normalized once here, while each item's text is normalized inside the
            // loop before it is compared.
            searchTerm = CaseSensitivityFunc(searchTerm);

            Func<KeyValuePair<string, string>, string> func;
            if (termType == SearchTermType.ID)
                func = (x => x.Key);
            else
                func = (x => x.Value);

            // The list is read once, so a source swapped in meanwhile does not change it mid-scan.
            var items = InternalItemsSource;
            for (int i = 0; i < items.Count; i++) {
                // String.StartsWith(string) compares by the current culture, while String.Contains
                // compares ordinally, so the two SearchMode values can differ beyond just where
                // the match is found.
                if (ComparisonFunc(CaseSensitivityFunc(func(items[i])), searchTerm)) {
                    matches.Add(items[i]);

                    // The limit cuts the scan in source order. Sorting happens only afterwards.
                    if (matches.Count == maxResults)
                        break;
                }
            }

            // Results come back sorted by the searched field. With source ["AZ", "AB", "AA"], term
            // "A" and limit 2, the scan keeps "AZ" and "AB" and returns ["AB", "AZ"]; "AA" is
            // never reached.
            var ordered = matches.OrderBy(x => termType == SearchTermType.ID ? x.Key : x.Value);

            return ordered.ToList();
        }

        public static void SearchModeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) {
            var _this = (Selector)sender;
            _this.SearchModeChangedInternal((SearchMode)e.NewValue);
        }

        private void SearchModeChangedInternal(SearchMode newMode) {
            if (newMode == SearchMode.StartsWith)
                ComparisonFunc = ((x, y) => x.StartsWith(y));
            else
                ComparisonFunc = ((x, y) => x.Contains(y));
        }

        public static void CaseSensitivityChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) {
            var _this = (Selector)sender;
            _this.CaseSensitivityChangedInternal((bool)e.NewValue);
        }

        /// <summary>
        /// Case-insensitive mode upper-cases with the current culture, and null passes through
        /// unchanged.
        /// </summary>
        private void CaseSensitivityChangedInternal(bool isCaseSensitive) {
            if (isCaseSensitive)
                CaseSensitivityFunc = (x => x);
            else
                CaseSensitivityFunc = (x => x != null ? x.ToUpper() : x);
        }

        public static void LayoutChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) {
            var obj = sender as Selector;
            obj.LayoutChangedInternal((Orientation)e.NewValue);
        }

        /// <summary>
        /// Returns early until the template is applied. With TitleBoxSpacing 8, Horizontal gives a
        /// margin of (0, 0, 8, 0) and Vertical gives (0, 0, 0, 8).
        /// </summary>
        private void LayoutChangedInternal(Orientation newLayout) {
            if (SpacingBorder == null) return;

            var horizontalSpace = 0d;
            var verticalSpace = 0d;

            if (newLayout == Orientation.Horizontal) horizontalSpace = TitleBoxSpacing; else verticalSpace = TitleBoxSpacing;

            SpacingBorder.Margin = new Thickness(0, 0, horizontalSpace, verticalSpace);
        }

        private static void ItemsSourceChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) {
            var obj = sender as Selector;
            // The reflected ID and description properties are only resolved in Selector_Loaded, so
            // a source assigned before loading is copied there instead of here. A null source
            // empties the list.
            if (obj.IDProperty == null || obj.DescProperty == null) return;

            obj.ItemsSourceChangedInternal((IList)e.NewValue ?? new object[0]);
        }

        private void ItemsSourceChangedInternal(IList list) {
            // The new list is filled first and then swapped in, so a search running on a worker
            // thread keeps the whole list it started with. A null ID or description becomes "".
            var items = new List<KeyValuePair<string, string>>();

            // The ID and description are read through reflection for each element. Every element
            // must be an instance of the type found in Selector_Loaded.
            for (int i = 0; i < list.Count; i++)
                items.Add(new KeyValuePair<string, string>(IDProperty.GetValue(list[i], null).NullToString(), DescProperty.GetValue(list[i], null).NullToString()));
            InternalItemsSource = items;
        }

        #region [ INotifyPropertyChanged Implementation ]

        /// <summary>
        /// Separate from the dependency property notifications above; only RaisePropertyChanged
        /// raises it.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        public void RaisePropertyChanged(string name) {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        #endregion
    }
}
