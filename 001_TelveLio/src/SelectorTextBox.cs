/*
 * A WPF autocomplete control: the user types into a templated TextBox, and matching entries from a
 * list of arbitrary objects are offered in a popup ListBox for picking. On Loaded, the objects in
 * ItemsSource are read by reflection into an internal list of ID/description string pairs, using
 * SelectedValuePath and DisplayMemberPath. Each text key starts a background search, either
 * through the Selecting event or through GetSelections over that list. A UI-thread continuation
 * then publishes SearchResults and either opens the popup or picks a lone exact ID match. Picking
 * copies CurrentItem into SelectedItem and SelectedValue and raises SelectionChanged, while
 * leaving the control without a pick raises ValidationFailed.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Reflection;
using TelveLio.Common;


namespace TelveLio
{
    /// <summary>
    /// The template must supply all three parts, because OnApplyTemplate looks each one up by name
    /// and attaches handlers to the text box and the list straight away.
    /// </summary>
    [TemplatePart(Name = "PART_SearchTextBox", Type = typeof(TextBox))]
    [TemplatePart(Name = "PART_Popup", Type = typeof(Popup))]
    [TemplatePart(Name = "PART_SearchResultsList", Type = typeof(ListBox))]
    public class SelectorTextBox : Control, INotifyPropertyChanged
    {
        /// <summary>
        /// Holds the caller's own objects, not strings. The list must implement some
        /// IEnumerable&lt;T&gt;, because SelectorTextBox_Loaded takes the element type from it with
        /// First, which throws for a list such as ArrayList.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(System.Collections.IList), typeof(SelectorTextBox), new UIPropertyMetadata(null, ItemsSourceChanged));        
        public static readonly DependencyProperty FocusBorderBrushProperty = DependencyProperty.Register("FocusBorderBrush", typeof(Brush), typeof(SelectorTextBox), new UIPropertyMetadata(new SolidColorBrush()));
        public static readonly DependencyProperty FocusBorderThicknessProperty = DependencyProperty.Register("FocusBorderThickness", typeof(Thickness), typeof(SelectorTextBox), new UIPropertyMetadata(new Thickness()));
        public static readonly DependencyProperty SelectedValueProperty = DependencyProperty.Register("SelectedValue", typeof(string), typeof(SelectorTextBox), new UIPropertyMetadata(string.Empty));
        /// <summary>
        /// A reference-type default is one instance shared by every control of this class, so the
        /// constructor assigns each control its own collection.
        /// </summary>
        public static readonly DependencyProperty SearchResultsProperty = DependencyProperty.Register("SearchResults", typeof(ObservableCollection<KeyValuePair<string, string>>), typeof(SelectorTextBox), new UIPropertyMetadata(new ObservableCollection<KeyValuePair<string, string>>()));
        /// <summary>
        /// The callback runs only when the value changes, never for the default, so
        /// SelectorTextBox_Loaded builds the comparison delegate itself.
        /// </summary>
        public static readonly DependencyProperty SearchModeProperty = DependencyProperty.Register("SearchMode", typeof(SearchMode), typeof(SelectorTextBox), new UIPropertyMetadata(SearchMode.StartsWith, SearchModeChanged));
        public static readonly DependencyProperty IsCaseSensitiveProperty = DependencyProperty.Register("IsCaseSensitive", typeof(bool), typeof(SelectorTextBox), new UIPropertyMetadata(false, CaseSensitivityChanged));
        public static readonly DependencyProperty IsPopupOpenProperty = DependencyProperty.Register("IsPopupOpen", typeof(bool), typeof(SelectorTextBox), new UIPropertyMetadata(false));
        /// <summary>
        /// GetSelections stops once the match count equals this value, and the count is at least 1
        /// when it is checked. So 0, the default, or any negative value means no limit, while 3
        /// returns at most the first three matches in source order.
        /// </summary>
        public static readonly DependencyProperty MaxResultsCountProperty = DependencyProperty.Register("MaxResultsCount", typeof(int), typeof(SelectorTextBox), new UIPropertyMetadata(0));
        /// <summary>
        /// Read by ItemSelectedInternal and by the single-match check after a search; this class
        /// never assigns it.
        /// </summary>
        public static readonly DependencyProperty CurrentItemProperty = DependencyProperty.Register("CurrentItem", typeof(KeyValuePair<string, string>), typeof(SelectorTextBox), new UIPropertyMetadata(new KeyValuePair<string,string>()));
        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register("SelectedItem", typeof(KeyValuePair<string, string>), typeof(SelectorTextBox), new UIPropertyMetadata(new KeyValuePair<string, string>()));
        /// <summary>
        /// Set to true by a pick and reset to false by any change to the search text, including the
        /// clearing done on Escape.
        /// </summary>
        public static readonly DependencyProperty IsItemSelectedProperty = DependencyProperty.Register("IsItemSelected", typeof(bool), typeof(SelectorTextBox), new UIPropertyMetadata(false));
        public static readonly DependencyProperty SearchTextBoxStyleProperty = DependencyProperty.Register("SearchTextBoxStyle", typeof(Style), typeof(SelectorTextBox), new UIPropertyMetadata(new Style()));
        public static readonly DependencyProperty SearchTextBoxForegroundProperty = DependencyProperty.Register("SearchTextBoxForeground", typeof(Brush), typeof(SelectorTextBox), new UIPropertyMetadata(new SolidColorBrush()));
        public static readonly DependencyProperty SearchTextBoxBackgroundProperty = DependencyProperty.Register("SearchTextBoxBackground", typeof(Brush), typeof(SelectorTextBox), new UIPropertyMetadata(new SolidColorBrush()));
        public static readonly DependencyProperty SearchTextBoxWidthProperty = DependencyProperty.Register("SearchTextBoxWidth", typeof(double), typeof(SelectorTextBox), new UIPropertyMetadata(0.0));
        public static readonly DependencyProperty ResultsListBoxStyleProperty = DependencyProperty.Register("ResultsListBoxStyle", typeof(Style), typeof(SelectorTextBox), new UIPropertyMetadata(new Style()));
        public static readonly DependencyProperty ResultsListBoxBackgroundBrushProperty = DependencyProperty.Register("ResultsListBoxBackgroundBrush", typeof(Brush), typeof(SelectorTextBox), new UIPropertyMetadata(new SolidColorBrush()));
        public static readonly DependencyProperty ResultsListBoxForegroundBrushProperty = DependencyProperty.Register("ResultsListBoxForegroundBrush", typeof(Brush), typeof(SelectorTextBox), new UIPropertyMetadata(new SolidColorBrush()));
        public static readonly DependencyProperty ResultsListBoxFontFamilyProperty = DependencyProperty.Register("ResultsListBoxFontFamily", typeof(FontFamily), typeof(SelectorTextBox), new UIPropertyMetadata(new FontFamily()));
        public static readonly DependencyProperty ResultsListBoxFontSizeProperty = DependencyProperty.Register("ResultsListBoxFontSize", typeof(double), typeof(SelectorTextBox), new UIPropertyMetadata(0.0));
        public static readonly DependencyProperty ResultsListBoxFontStyleProperty = DependencyProperty.Register("ResultsListBoxFontStyle", typeof(FontStyle), typeof(SelectorTextBox), new UIPropertyMetadata(new FontStyle()));
        public static readonly DependencyProperty ResultsListBoxFontWeightProperty = DependencyProperty.Register("ResultsListBoxFontWeight", typeof(FontWeight), typeof(SelectorTextBox), new UIPropertyMetadata(new FontWeight()));
        public static readonly DependencyProperty ResultsListWidthProperty = DependencyProperty.Register("ResultsListWidth", typeof(double), typeof(SelectorTextBox), new UIPropertyMetadata(0.0));

        /// <summary>
        /// Like SelectedValuePath, this is read only once, in SelectorTextBox_Loaded, and is passed
        /// to Type.GetProperty, so it must be the name of a single public property of the element
        /// type rather than a dotted path.
        /// </summary>
        public string DisplayMemberPath { get; set; }
        public string SelectedValuePath { get; set; }
        /// <summary>
        /// Chooses whether searches match the ID (Key) or the description (Value). It also sets the
        /// sort key and which half becomes SelectedValue. Being a plain property, it can be read
        /// from the background search.
        /// </summary>
        public SearchTermType SearchTermType { get; set; }

        public IList ItemsSource
        {
            get { return (IList)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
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
        public string SelectedValue
        {
            get { return (string)GetValue(SelectedValueProperty); }
            set { SetValue(SelectedValueProperty, value); }
        }
        public ObservableCollection<KeyValuePair<string, string>> SearchResults
        {
            get { return (ObservableCollection<KeyValuePair<string, string>>)GetValue(SearchResultsProperty); }
            set { SetValue(SearchResultsProperty, value); }
        }
        public SearchMode SearchMode
        {
            get { return (SearchMode)GetValue(SearchModeProperty); }
            set { SetValue(SearchModeProperty, value); }
        }
        public bool IsCaseSensitive
        {
            get { return (bool)GetValue(IsCaseSensitiveProperty); }
            set { SetValue(IsCaseSensitiveProperty, value); }
        }
        public bool IsPopupOpen
        {
            get { return (bool)GetValue(IsPopupOpenProperty); }
            set { SetValue(IsPopupOpenProperty, value); }
        }
        public int MaxResultsCount
        {
            get { return (int)GetValue(MaxResultsCountProperty); }
            set { SetValue(MaxResultsCountProperty, value); }
        }
        public KeyValuePair<string,string> CurrentItem
        {
            get { return (KeyValuePair<string, string>)GetValue(CurrentItemProperty); }
            set { SetValue(CurrentItemProperty, value); }
        }
        public KeyValuePair<string, string> SelectedItem
        {
            get { return (KeyValuePair<string, string>)GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }
        public bool IsItemSelected
        {
            get { return (bool)GetValue(IsItemSelectedProperty); }
            set { SetValue(IsItemSelectedProperty, value); }
        }
        public Style SearchTextBoxStyle
        {
            get { return (Style)GetValue(SearchTextBoxStyleProperty); }
            set { SetValue(SearchTextBoxStyleProperty, value); }
        }
        public Brush SearchTextBoxForeground
        {
            get { return (Brush)GetValue(SearchTextBoxForegroundProperty); }
            set { SetValue(SearchTextBoxForegroundProperty, value); }
        }
        public Brush SearchTextBoxBackground
        {
            get { return (Brush)GetValue(SearchTextBoxBackgroundProperty); }
            set { SetValue(SearchTextBoxBackgroundProperty, value); }
        }
        public double SearchTextBoxWidth
        {
            get { return (double)GetValue(SearchTextBoxWidthProperty); }
            set { SetValue(SearchTextBoxWidthProperty, value); }
        }
        public Style ResultsListBoxStyle
        {
            get { return (Style)GetValue(ResultsListBoxStyleProperty); }
            set { SetValue(ResultsListBoxStyleProperty, value); }
        }
        public Brush ResultsListBoxBackgroundBrush
        {
            get { return (Brush)GetValue(ResultsListBoxBackgroundBrushProperty); }
            set { SetValue(ResultsListBoxBackgroundBrushProperty, value); }
        }
        public Brush ResultsListBoxForegroundBrush
        {
            get { return (Brush)GetValue(ResultsListBoxForegroundBrushProperty); }
            set { SetValue(ResultsListBoxForegroundBrushProperty, value); }
        }
        public FontFamily ResultsListBoxFontFamily
        {
            get { return (FontFamily)GetValue(ResultsListBoxFontFamilyProperty); }
            set { SetValue(ResultsListBoxFontFamilyProperty, value); }
        }
        public double ResultsListBoxFontSize
        {
            get { return (double)GetValue(ResultsListBoxFontSizeProperty); }
            set { SetValue(ResultsListBoxFontSizeProperty, value); }
        }
        public FontStyle ResultsListBoxFontStyle
        {
            get { return (FontStyle)GetValue(ResultsListBoxFontStyleProperty); }
            set { SetValue(ResultsListBoxFontStyleProperty, value); }
        }
        public FontWeight ResultsListBoxFontWeight
        {
            get { return (FontWeight)GetValue(ResultsListBoxFontWeightProperty); }
            set { SetValue(ResultsListBoxFontWeightProperty, value); }
        }
        public double ResultsListWidth
        {
            get { return (double)GetValue(ResultsListWidthProperty); }
            set { SetValue(ResultsListWidthProperty, value); }
        }

        /// <summary>
        /// When a handler is attached, it replaces GetSelections entirely. It runs on a thread-pool
        /// thread, and its results are neither limited by MaxResultsCount nor sorted here.
        /// </summary>
        public event SelectingHandler Selecting;
        public event ItemSelectedHandler SelectionChanged;
        /// <summary>
        /// Raised when keyboard focus leaves the control and no item has been picked since the
        /// search text last changed.
        /// </summary>
        public event EventHandler ValidationFailed;

        static SelectorTextBox()
        {
            // Points the control at the theme style keyed by its own type, which is where the
            // template with the three named parts comes from.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SelectorTextBox), new FrameworkPropertyMetadata(typeof(SelectorTextBox)));
        }

        public SelectorTextBox()
        {
            // Replaces the shared default with a collection owned by this instance.
            SearchResults = new ObservableCollection<KeyValuePair<string, string>>();
            InternalItemsSource = new List<KeyValuePair<string, string>>();
            Loaded += SelectorTextBox_Loaded;
            IsKeyboardFocusWithinChanged += SelectorTextBox_IsKeyboardFocusWithinChanged;
        }

        private void SelectorTextBox_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the control re-enters the visual tree; unhooking keeps
            // the reflection setup to the first time.
            Loaded -= SelectorTextBox_Loaded;
            if (ItemsSource != null)
            {
                // The item type is taken from the IEnumerable<T> that the ItemsSource implements,
                // so a List<T>, an array or an ObservableCollection<T> (or a subclass) all serve.
                var type = ItemsSource.GetType().GetInterfaces().First(x => x.IsGenericType && x.GetGenericTypeDefinition() == typeof(IEnumerable<>)).GetGenericArguments()[0];
                // Type.GetProperty returns null for a name with no matching public property, and
                // ItemsSourceChanged skips every later change while either PropertyInfo is null.
                IDProperty = type.GetProperty(SelectedValuePath);
                DescProperty = type.GetProperty(DisplayMemberPath);
                // ItemsSourceChanged ignores changes until both PropertyInfos exist, so here the
                // list is normally still the empty one from the constructor and is filled now.
                if (!InternalItemsSource.Any())
                    ItemsSourceChangedInternal(ItemsSource);
            }
            // This assigns ComparisonFunc and CaseSensitivityFunc from the control's own SearchMode
            // and IsCaseSensitive. GetSelections and the key-up continuation call both delegates
            // without a null check, so they must exist before the first search.
            SearchModeChangedInternal(SearchMode);
            CaseSensitivityChangedInternal(IsCaseSensitive);
        } 
          
        public void SetFocus()
        {
            // Queues the focus call on the dispatcher instead of running it now, and SearchTextBox
            // is read only when the queued action runs.
            Dispatcher.BeginInvoke(new Action(() => SearchTextBox.Focus()));
        }

        void SelectorTextBox_IsKeyboardFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Acts only on the true-to-false transition, meaning focus has just left the control
            // and everything inside it.
            if ((bool)e.OldValue && !(bool)e.NewValue)
                if (!IsItemSelected && ValidationFailed != null) ValidationFailed(this, new EventArgs());
        } 

        System.Reflection.PropertyInfo IDProperty;
        System.Reflection.PropertyInfo DescProperty;
        /// <summary>
        /// Both delegates are replaced whole by the SearchMode and IsCaseSensitive handlers, and
        /// the background search reads whichever ones are current.
        /// </summary>
        Func<string, string, bool> ComparisonFunc;
        Func<string, string> CaseSensitivityFunc;
        /// <summary>
        /// The converted snapshot that GetSelections scans; ItemsSourceChangedInternal swaps in a
        /// new list rather than changing this one.
        /// </summary>
        List<KeyValuePair<string, string>> InternalItemsSource;
        Popup Popup;
        ListBox SearchResultsList;
        TextBox SearchTextBox;
        /// <summary>
        /// Starts as the default pair, whose key and value are both null, so the first pick of any
        /// real item counts as a change.
        /// </summary>
        KeyValuePair<string, string> OldSelectedItem;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            this.Popup = (Popup)Template.FindName("PART_Popup", this);
            this.SearchResultsList = (ListBox)Template.FindName("PART_SearchResultsList", this);
            // Return and Escape are handled on key-up in the list, while Tab and Down in the text
            // box move focus into the list.
            this.SearchResultsList.KeyUp += new KeyEventHandler(SearchResultsList_KeyUp);
            this.SearchResultsList.MouseDoubleClick += new MouseButtonEventHandler(SearchResultsList_MouseDoubleClick);
            this.SearchTextBox = (TextBox)Template.FindName("PART_SearchTextBox", this);
            this.SearchTextBox.KeyUp += new KeyEventHandler(TextBox_KeyUp);
            // Any edit, typed or set in code, voids the previous pick, so a later focus loss
            // raises ValidationFailed until a new item is picked.
            this.SearchTextBox.TextChanged += (s, e) => this.IsItemSelected = false;
            this.SearchTextBox.GotFocus += (s, e) => ((TextBox)s).SelectAllText();
        }

        void SearchResultsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ItemSelectedInternal();
        }

        void SearchResultsList_KeyUp(object sender, KeyEventArgs e)
        {
            // Return picks the highlighted item, while Escape closes the popup and returns focus
            // to the text box without picking.
            if (e.Key == Key.Return)
                ItemSelectedInternal();
            else if (e.Key == Key.Escape)
            {
                IsPopupOpen = false;
                SearchTextBox.DelayedFocus();
            }
        }

        void ItemSelectedInternal()
        {
            // Copies whatever CurrentItem holds at this moment; the popup closes before
            // SelectedValue is set.
            SelectedItem = CurrentItem;
            IsPopupOpen = false;
            IsItemSelected = true;
            // For example, with CurrentItem ("7", "Pear"), the ID term type gives SelectedValue
            // "7" and any other term type gives "Pear".
            if (this.SearchTermType == SearchTermType.ID)
                this.SelectedValue = this.SelectedItem.Key;
            else
                this.SelectedValue = this.SelectedItem.Value;

            // KeyValuePair compares both the key and the value, so picking the same pair again
            // raises no SelectionChanged.
            if (!this.OldSelectedItem.Equals(this.SelectedItem))
            {
                if (this.SelectionChanged != null)
                    this.SelectionChanged(this, this.SelectedItem);
            }
            this.OldSelectedItem = this.SelectedItem;
        }

        void TextBox_KeyUp(object sender, KeyEventArgs e)
        {
            TextBox TB = (TextBox)sender;
            var searchTerm = TB.Text;
            // The empty-text test comes first, so any key, Tab and Down included, closes the popup
            // once the box is empty.
            if (e.Key == Key.Escape || string.IsNullOrEmpty(searchTerm))
            {
                TB.Text = string.Empty;
                IsPopupOpen = false;
            }
            else if (e.Key == Key.Tab || e.Key == Key.Down)
            {
                // Focus goes to the container of the list's selected item, which is item 0 after a
                // search, so arrow keys then move through the results.
                if (IsPopupOpen)
                {
                    if (SearchResultsList.SelectedItem != null)
                    {
                        var r = (ListBoxItem)SearchResultsList.ItemContainerGenerator.ContainerFromItem(SearchResultsList.SelectedItem);
                        r.DelayedFocus();
                    }
                }
            }
            else
                if (Utilities.IsTextKey(e.Key) || e.Key == Key.Delete || e.Key == Key.Back)
                {
                    // Dependency properties may only be read on the UI thread, so the limit is
                    // copied here, before the work moves to the thread pool.
                    var maxResults = MaxResultsCount;                           
                    Task<ObservableCollection<KeyValuePair<string, string>>>.Factory.StartNew(() => 
                    {
                        ObservableCollection<KeyValuePair<string, string>> searchResults;    
                        // A Selecting handler, when attached, takes the place of the built-in
                        // search, and its result is copied into a new ObservableCollection.
                        if (Selecting != null)
                            searchResults = new ObservableCollection<KeyValuePair<string, string>>(Selecting(this, this.SearchTermType, searchTerm));
                        else
                            searchResults = new ObservableCollection<KeyValuePair<string, string>>(GetSelections(this.SearchTermType, searchTerm, maxResults));                        
                        return searchResults; 
                    }
                    ).ContinueWith(task =>
                        {
                            // The continuation is scheduled on the UI synchronization context,
                            // which is why it can set SearchResults and the list directly.
                            // NotOnFaulted means a lookup that throws leaves the previous results
                            // and popup state unchanged. A search that ends after a later one was
                            // started for newer text is dropped, so stale results never replace
                            // the current ones.
                            if (TB.Text != searchTerm) return;
                            this.SearchResults = task.Result;
                            if (SearchResults.Any())
                            {
                                // Highlights the first result, so Return or Tab/Down work without
                                // the user choosing an item first.
                                SearchResultsList.SelectedIndex = 0;
                                // Auto-picks only for an ID search with exactly one result whose
                                // key equals the typed text after case folding. For example,
                                // typing "a12" with IsCaseSensitive false against the single
                                // result ("A12", "Widget") compares "A12" with "A12" and picks it
                                // without opening the popup.
                                if (SearchTermType == SearchTermType.ID &&
                                    SearchResults.Count == 1 &&
                                    CaseSensitivityFunc(searchTerm) == CaseSensitivityFunc(CurrentItem.Key))
                                    ItemSelectedInternal();
                                else
                                    IsPopupOpen = true;
                            }
                            else
                                IsPopupOpen = false;
                        }
                    , Task.Factory.CancellationToken, TaskContinuationOptions.NotOnFaulted, TaskScheduler.FromCurrentSynchronizationContext());
                }
        }

        /// <summary>
        /// Runs on a thread-pool thread and returns the first maxResults matches in source order,
        /// then sorted by the searched field. For example, over ("3", "Bob"), ("1", "Bea") and
        /// ("2", "Al"), with the term "b", StartsWith, case-insensitive, and maxResults 0, it
        /// returns Bea then Bob.
        /// </summary>
        protected virtual IList<KeyValuePair<string, string>> GetSelections(SearchTermType termType, string searchTerm, int maxResults)
        {
            var returnList = new List<KeyValuePair<string, string>>();
            // The term is folded once here, and each candidate is folded the same way inside the
            // loop, so both sides of the comparison agree.
            searchTerm = CaseSensitivityFunc(searchTerm);

            Func<KeyValuePair<string, string>, string> selExpr;
            if (termType == SearchTermType.ID)
                selExpr = x => x.Key;
            else
                selExpr = x => x.Value;

            // The list is read once, so a source swapped in meanwhile does not change it mid-scan.
            var items = InternalItemsSource;
            for (int i = 0; i < items.Count; i++)
            {
                if (ComparisonFunc(CaseSensitivityFunc(selExpr(items[i])), searchTerm))
                {
                    returnList.Add(items[i]);
                    // Equality is tested only right after an Add, so a limit of 0 or below is
                    // never reached and the whole list is scanned.
                    if (returnList.Count == maxResults)
                    {
                        break;
                    }
                }
            }
            // Sorting happens after the cut-off, so the limit keeps the earliest matches in the
            // source rather than the first ones alphabetically.
            return returnList.OrderBy(x => termType == SearchTermType.ID ? x.Key : x.Value).ToList();
        }

        public static void SearchModeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            // The callback can fire before Loaded; it just replaces the delegate, and
            // SelectorTextBox_Loaded later sets it again from the current value.
            var s = (SelectorTextBox)sender;
            s.SearchModeChangedInternal((SearchMode)e.NewValue);
        }

        void SearchModeChangedInternal(SearchMode newMode)
        {
            // Any mode other than StartsWith falls back to Contains. string.StartsWith(string)
            // compares using the current culture, while Contains compares ordinally.
            if (newMode == SearchMode.StartsWith)
                ComparisonFunc = (x, y) => x.StartsWith(y);
            else
                ComparisonFunc = (x, y) => x.Contains(y);
        }

        public static void CaseSensitivityChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var s = (SelectorTextBox)sender;
            s.CaseSensitivityChangedInternal((bool)e.NewValue);
        }

        void CaseSensitivityChangedInternal(bool isCaseSensitive)
        {
            // Case-insensitive matching upper-cases both sides with the current culture's rules,
            // and a null passes through unchanged.
            if (isCaseSensitive)
                CaseSensitivityFunc = (x) => x;
            else
                CaseSensitivityFunc = (x) => x == null ? x : x.ToUpper();
        }

        static void ItemsSourceChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            SelectorTextBox S = sender as SelectorTextBox;
            // Changes arriving before Loaded are ignored; SelectorTextBox_Loaded performs the
            // first conversion. A null list empties the internal one.
            if (S.IDProperty == null || S.DescProperty == null)
                return;
            S.ItemsSourceChangedInternal((IList)e.NewValue ?? new object[0]);
        }

        /// <summary>
        /// Every list passed here is read with the PropertyInfos taken from the first ItemsSource's
        /// element type, so its items must carry those same properties.
        /// </summary>
        void ItemsSourceChangedInternal(IList list)
        {
            // The internal list is a snapshot of string pairs. Adding to or editing the bound
            // collection afterwards is not seen until ItemsSource itself is replaced. The snapshot
            // is filled first and then swapped in, so a running background search keeps the whole
            // list it started with. A null ID or description becomes "".
            var items = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < list.Count; i++)
                items.Add(new KeyValuePair<string, string>(IDProperty.GetValue(list[i], null).NullToString(), DescProperty.GetValue(list[i], null).NullToString()));
            InternalItemsSource = items;
        }

        #region INotifyPropertyChanged Members
        
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for the given name; the dependency properties above notify their
        /// bindings through the property system instead.
        /// </summary>
        public void RaisePropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name)); 
            }
        } 
        #endregion
    }
}
