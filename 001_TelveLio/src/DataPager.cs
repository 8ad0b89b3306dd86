/*
 * State of the paging control. Three integer dependency properties, all defaulting to 0, share one
 * change callback that recomputes the navigation flags. The two boolean flags are plain properties
 * that notify bindings through INotifyPropertyChanged. A parameterless event tells the owner when
 * the page or page size changes.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel.Design;

namespace TelveLio
{
    public partial class DataPager : Control, INotifyPropertyChanged
    {
        /// <summary>
        /// Raised from OnPageIndexChanged after the flags are updated, with no arguments; handlers
        /// read PageIndex and PageSize from the pager.
        /// </summary>
        public event Action PageIndexChanged;

        #region PageIndex DependencyProperty

        /// <summary>
        /// The default of 0 lies below the 1-based range the handlers use, so nothing is selected
        /// until the owner sets a page.
        /// </summary>
        public static readonly DependencyProperty PageIndexProperty =
           DependencyProperty.Register("PageIndex", typeof(int), typeof(DataPager), new UIPropertyMetadata(0, DPPropertyChangedCallback));

        public int PageIndex
        {
            get
            {
                return (int)GetValue(PageIndexProperty);
            }
            set
            {
                SetValue(PageIndexProperty, value);
            }
        }

        #endregion

        #region PageSize DependencyProperty

        public static readonly DependencyProperty PageSizeProperty =
           DependencyProperty.Register("PageSize", typeof(int), typeof(DataPager), new UIPropertyMetadata(0, DPPropertyChangedCallback));

        public int PageSize
        {
            get
            {
                return (int)GetValue(PageSizeProperty);
            }
            set
            {
                SetValue(PageSizeProperty, value);
            }
        }

        #endregion

        #region PageCount DependencyProperty

        /// <summary>
        /// The pager reads this as given, to cap typed pages, Next and Last; the owner must keep it
        /// in step with PageSize.
        /// </summary>
        public static readonly DependencyProperty PageCountProperty =
           DependencyProperty.Register("PageCount", typeof(int), typeof(DataPager), new UIPropertyMetadata(0, DPPropertyChangedCallback));

        public int PageCount
        {
            get
            {
                return (int)GetValue(PageCountProperty);
            }
            set
            {
                SetValue(PageCountProperty, value);
            }
        }

        #endregion

        #region CanNavigateForward Property

        /// <summary>
        /// These flags are ordinary fields rather than dependency properties, so bindings learn of
        /// changes only through PropertyChanged.
        /// </summary>
        private bool _CanNavigateForward;
        public bool CanNavigateForward
        {
            get
            {
                return this._CanNavigateForward;
            }
            set
            {
                // The notification is sent only on an actual change, so repeated UpdateVisuals
                // calls do not flood bindings.
                if (this._CanNavigateForward != value)
                {
                    this._CanNavigateForward = value;
                    this.RaisePropertyChanged("CanNavigateForward");
                }
            }
        }
        #endregion

        #region CanNavigateBack Property

        private bool _CanNavigateBack;
        public bool CanNavigateBack
        {
            get
            {
                return this._CanNavigateBack;
            }
            set
            {
                if (this._CanNavigateBack != value)
                {
                    this._CanNavigateBack = value;
                    this.RaisePropertyChanged("CanNavigateBack");
                }
            }
        }
        #endregion

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Public, so outside code can also raise notifications for any property name.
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
