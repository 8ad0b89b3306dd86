/*
 * Pages a list of T for display through a ListCollectionView. In client-side mode it slices an
 * in-memory Source; in server-side mode it asks GetServerData handlers for one page at a time.
 * Callers pick the mode with UseServerSidePaging and call the matching Initialize method. After
 * changing PageIndex or PageSize they must call LoadData to rebuild the view, because those
 * setters do not reload anything. Add, Remove, commit and cancel act on the current view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace TelveLio
{
    public class ViewManager<T> : INotifyPropertyChanged
    {
        /// <summary>
        /// Receives a zero-based page index and the page size. It returns that page's items and
        /// writes the total item count across all pages into totalItemCount.
        /// </summary>
        public delegate IList<T> GetServerDataHandler(int pageIndex, int pageSize, ref int totalItemCount);

        #region private fields

        protected int _pageIndex;
        protected int _pageSize;
        private int _ItemCount;
        private System.Windows.Data.ListCollectionView _CollectionView;

        #endregion private fields
        #region public properties

        /// <summary>
        /// One-based. Values below 1 throw, and setting an unchanged value raises no notification.
        /// </summary>
        public int PageIndex
        {
            get { return _pageIndex; }
            set { if (value < 1) throw new Exception("PageIndex cannot be less than one.");if(_pageIndex==value)return;_pageIndex = value;RaisePropertyChanged("PageIndex");}
        }

        public int PageSize
        {
            get { return _pageSize; }
            set { if (_pageSize == value) return; _pageSize = value; RaisePropertyChanged("PageSize"); RaisePropertyChanged("PageCount"); }
        }

        public int ItemCount
        {
            get { return _ItemCount; }
            set { if (_ItemCount == value) return; _ItemCount = value; RaisePropertyChanged("ItemCount"); RaisePropertyChanged("PageCount"); }
        }

        /// <summary>
        /// Ceiling division: 101 items at 50 per page gives (101 + 49) / 50 = 3 pages. A page size
        /// of 0 gives 0.
        /// </summary>
        public Int32 PageCount
        {
            get
            {
                return PageSize == 0 ? 0 : (ItemCount + PageSize - 1) / PageSize;
            }
        }

        public System.Windows.Data.ListCollectionView CollectionView
        {
            get { return _CollectionView; }
            private set {if(_CollectionView==value)return;_CollectionView=value;RaisePropertyChanged("CollectionView");}
        }

        public bool UseServerSidePaging
        {
            get;
            set;
        }

        #endregion public properties

        #region events

        public event GetServerDataHandler GetServerData;

        #endregion events

        #region auto-implemented properties

        public T CurrentItem
        {
            get { return (T)CollectionView.CurrentItem; }
        }

        public ObservableCollection<T> Source
        {
            get;
            private set;
        }

        /// <summary>
        /// Change notifications for HasItems come only from Add and Remove, not from LoadData.
        /// </summary>
        public bool HasItems
        {
            get { return CollectionView.Count > 0; }
        }

        #endregion auto-implemented properties

        #region constructors

        public ViewManager()
        {
            Source = new ObservableCollection<T>();
            CollectionView = new System.Windows.Data.ListCollectionView(Source);
            PageSize = 50;
        }

        #endregion constructors

        #region methods

        public void InitializeClientSideDataSource(IList<T> source)
        {
            if (UseServerSidePaging) throw new Exception("InitializeClientSideDataSource cannot be called when using server side paging.  Handle the GetServerData event or set UseServerSidePaging = false.");
            // Copies the list into a new Source, so later changes to the passed list are not seen.
            // PageIndex returns to 1 before loading.
            Source = new ObservableCollection<T>(source);
            PageIndex = 1;
            ItemCount = source.Count;
            LoadData();
        }

        public void InitializeServerSideDataSource()
        {
            if (!UseServerSidePaging) throw new Exception("InitializeServerSideDataSource cannot be called when using client side paging.  Call InitializeClientSideDataSource or set UseServerSidePaging = true.");
            PageIndex = 1;
            LoadData();
        }

        public void LoadData()
        {
            if (UseServerSidePaging)
            {
                if (GetServerData != null)
                {
                    int totalItemCount = 0;
                    // Source holds just the returned page. PageIndex is one-based, hence the minus
                    // one.
                    Source = new ObservableCollection<T>(GetServerData(PageIndex - 1, PageSize, ref totalItemCount));
                    ItemCount = totalItemCount;
                }
                else throw new Exception("The GetServerData event must be handled when UseServerSidePaging set to true.");
                CollectionView = (System.Windows.Data.ListCollectionView)System.Windows.Data.CollectionViewSource.GetDefaultView(Source);
            }
            else
            {
                // The view wraps a new List holding only the current slice, not Source. Add and
                // Remove through the view change that list and leave Source and ItemCount as they
                // were. Page 3 at size 50 skips 100 items and takes up to 50.
                CollectionView = (System.Windows.Data.ListCollectionView)System.Windows.Data.CollectionViewSource.GetDefaultView(Source.Skip((PageIndex - 1) * PageSize).Take(PageSize).ToList());
            }
        }

        public void Add(T newItem)
        {
            // Starts an add transaction on the view; CommitChanges or CancelChanges ends it.
            CollectionView.AddNewItem(newItem);
            RaisePropertyChanged("HasItems");
        }

        public void Remove(T item)
        {
            CollectionView.Remove(item);
            RaisePropertyChanged("HasItems");
        }

        public void CommitChanges()
        {
            // An edit in progress is finished first; a pending add is handled only when no edit is
            // open.
            if (CollectionView.IsEditingItem) CollectionView.CommitEdit();
            else if (CollectionView.IsAddingNew) CollectionView.CommitNew();
        }

        public void CancelChanges()
        {
            if (CollectionView.IsEditingItem) CollectionView.CancelEdit();
            else if (CollectionView.IsAddingNew) CollectionView.CancelNew();
        }

        public void Refresh()
        {
            CollectionView.Refresh();
        }

        #endregion methods

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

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
