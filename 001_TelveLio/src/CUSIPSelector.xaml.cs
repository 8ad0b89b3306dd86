/*
 * A user control that exposes a list of ICUSIP items, a selected CUSIP string and a description
 * string as dependency properties for binding. It also keeps a ListCollectionView over the current
 * list. Whenever the CUSIPs value changes, the shared property callback replaces that view and
 * raises PropertyChanged for it. Key presses in the combo box open its drop-down. Selection
 * changes are raised again to outside listeners as SelectedCUSIPChanged, with this control as
 * sender.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Data;
using System.ComponentModel;
using System.Collections.ObjectModel;

namespace TelveLio
{
    #region CUSIPSelector
    public partial class CUSIPSelector : UserControl,INotifyPropertyChanged
    {
        /// <summary>
        /// Orientation shares the callback with CUSIPs, but the callback acts only on CUSIPs, so
        /// changing Orientation just stores the value.
        /// </summary>
        public static readonly DependencyProperty OrientationProperty = DependencyProperty.Register("Orientation", typeof(Orientation), typeof(CUSIPSelector), new UIPropertyMetadata(PropertyMetadataCallback));
        public static readonly DependencyProperty CUSIPsProperty = DependencyProperty.Register("CUSIPs", typeof(ObservableCollection<ICUSIP>), typeof(CUSIPSelector), new UIPropertyMetadata(PropertyMetadataCallback));
        public static readonly DependencyProperty SelectedCUSIPProperty = DependencyProperty.Register("SelectedCUSIP", typeof(string), typeof(CUSIPSelector), new UIPropertyMetadata(null));
        public static readonly DependencyProperty SelectedFENDELIN_DescProperty = DependencyProperty.Register("SelectedFENDELIN_Desc", typeof(string), typeof(CUSIPSelector), new UIPropertyMetadata(null));

        public event SelectionChangedEventHandler SelectedCUSIPChanged;

        public Orientation Orientation
        {
            get { return (Orientation)GetValue(OrientationProperty); }
            set { SetValue(OrientationProperty, value); }
        }
        public ObservableCollection<ICUSIP> CUSIPs
        {
            get { return (ObservableCollection<ICUSIP>)GetValue(CUSIPsProperty); }
            set { SetValue(CUSIPsProperty,value); OnPropertyChanged("CUSIPs"); }
        }

        /// <summary>
        /// Runs for every change to CUSIPs, including changes from bindings or styles that bypass
        /// the CLR setter, so the view follows the collection however it is set. A null new value
        /// leaves the previous view in place.
        /// </summary>
        private static void PropertyMetadataCallback(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            CUSIPSelector ctl=(CUSIPSelector)obj;
            if (e.Property.Name == "CUSIPs")
            {
                if (e.NewValue != null) ctl.CollectionView=new ListCollectionView((ObservableCollection<ICUSIP>)e.NewValue);
            }
        }
        public string SelectedCUSIP
        {
            get { return (string)GetValue(SelectedCUSIPProperty); }
            set { SetValue(SelectedCUSIPProperty, value); }
        }
        public string SelectedFENDELIN_Desc
        {
            get { return (string)GetValue(SelectedFENDELIN_DescProperty); }
            set { SetValue(SelectedFENDELIN_DescProperty, value); }
        }

        private ListCollectionView _CollectionView;
        public ListCollectionView CollectionView
        {
            get { return _CollectionView; }
            set { _CollectionView = value; OnPropertyChanged("CollectionView"); }
        }
        public CUSIPSelector()
        {
            InitializeComponent();
            // Setting CUSIPs here fires the callback, which already builds a view over this
            // collection; the next line then assigns another view over the same collection.
            CUSIPs = new ObservableCollection<ICUSIP>();
            CollectionView = new ListCollectionView(CUSIPs);
        }
        /// <summary>
        /// Any key, including navigation keys, opens the drop-down.
        /// </summary>
        private void CUSIPCombo_KeyDown(object sender, KeyEventArgs e)
        {
            ((ComboBox)sender).IsDropDownOpen = true;
        }

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// The original selection arguments are passed on unchanged, so listeners see the combo
        /// box's added and removed items.
        /// </summary>
        private void CUSIPCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if(SelectedCUSIPChanged!=null)SelectedCUSIPChanged(this,e);
        }
        #endregion
    }
    #endregion CUSIPSelector
}
