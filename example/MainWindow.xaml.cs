/*
 * Fills a demo window with 120 generated products, which go to three selector controls, an editor
 * and a paged grid, and two securities, which go to the CUSIP selector. The grid pages through a
 * ViewManager, and Pager_PageIndexChanged keeps the pager and the manager agreeing on page size,
 * page index and page count.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using TelveLio;

namespace Example
{
    public class Product
    {
        public string Code { get; set; }
        public string Name { get; set; }
    }

    public class Security : ICUSIP
    {
        public string CUSIP { get; set; }
        public string FENDELIN_Desc { get; set; }
    }

    public partial class MainWindow : Window
    {
        private readonly ViewManager<Product> viewManager = new ViewManager<Product>();

        public MainWindow()
        {
            InitializeComponent();

            var products = new List<Product>();
            // Codes run from P001 to P120, because the "000" format pads each number to three
            // digits, so the codes also sort in numeric order as text.
            for (int i = 1; i <= 120; i++)
                products.Add(new Product { Code = "P" + i.ToString("000"), Name = "Product " + i });

            cusipSelector.CUSIPs = new ObservableCollection<ICUSIP>
            {
                new Security { CUSIP = "000000AA1", FENDELIN_Desc = "First made-up bond" },
                new Security { CUSIP = "000000BB2", FENDELIN_Desc = "Second made-up bond" },
            };
            selector.ItemsSource = products;
            selectorTextBox.ItemsSource = products;
            searchComboBox.ItemsSource = products;
            // The editor shows and edits the first product.
            editor.DataContext = products[0];

            viewManager.InitializeClientSideDataSource(products);
            // The pager must take the manager's page size first, because Pager_PageIndexChanged
            // copies the pager's size back into the manager.
            pager.PageSize = viewManager.PageSize;
            Pager_PageIndexChanged();
        }

        /// <summary>
        /// Hands the pager's page to the view manager and shows that page; a larger page size can
        /// leave fewer pages, so the page is kept within them.
        /// </summary>
        private void Pager_PageIndexChanged()
        {
            viewManager.PageSize = pager.PageSize;
            // For example, page 5 with 3 pages gives page 3; with no pages, Min gives 0 and Max
            // raises it to 1.
            viewManager.PageIndex = Math.Max(1, Math.Min(pager.PageIndex, viewManager.PageCount));
            viewManager.LoadData();
            pageGrid.ItemsSource = viewManager.CollectionView;
            // The pager gets back the clamped index and the new page count, so its display matches
            // the page the grid shows.
            pager.PageIndex = viewManager.PageIndex;
            pager.PageCount = viewManager.PageCount;
        }
    }
}
