/*
 * Event side of a paging control. Once the template is applied, it connects named template parts
 * to handlers. Typed page numbers, page-size picks and first/previous/next/last clicks become
 * PageIndex or PageSize changes. The back and forward flags are then recomputed and
 * PageIndexChanged is raised. PageIndex is treated as 1-based and bounded by PageCount.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows;

namespace TelveLio
{
    public partial class DataPager
    {
        static DataPager()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DataPager), new FrameworkPropertyMetadata(typeof(DataPager)));
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // The template must contain elements with exactly these names and types; the button
            // names are also matched again in PageButton_Click.
            Border border = (Border)GetTemplateChild("ControlBorder");
            // The border's bindings then resolve against this pager, including the plain
            // CanNavigate properties.
            border.DataContext = this;

            TextBox txtPage = (TextBox)GetTemplateChild("txtPage");
            txtPage.LostFocus += new RoutedEventHandler(txtPage_LostFocus);
            ComboBox cbPageSize = (ComboBox)GetTemplateChild("cbPageSize");
            cbPageSize.SelectionChanged += new SelectionChangedEventHandler(cbPageSize_SelectionChanged);

            Button firstButton = (Button)GetTemplateChild("btnFirst");
            firstButton.Click += new RoutedEventHandler(PageButton_Click);
            Button prevButton = (Button)GetTemplateChild("btnPrev");
            prevButton.Click += new RoutedEventHandler(PageButton_Click);
            Button nextButton = (Button)GetTemplateChild("btnNext");
            nextButton.Click += new RoutedEventHandler(PageButton_Click);
            Button lastButton = (Button)GetTemplateChild("btnLast");
            lastButton.Click += new RoutedEventHandler(PageButton_Click);
        }

        /// <summary>
        /// Shared by all three dependency properties, so any change to PageIndex, PageSize or
        /// PageCount refreshes the navigation flags.
        /// </summary>
        public static void DPPropertyChangedCallback(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            DataPager pager = (DataPager)o;
            pager.UpdateVisuals();
        }

        private void txtPage_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox txt = e.Source as TextBox;

            // Text that cannot be parsed falls back to the current index. That value fails the
            // inequality test below, so the box is simply reset.
            int index = 0;
            try
            {
                index = Convert.ToInt32(txt.Text);
            }
            catch (FormatException)
            {
                index = this.PageIndex;
            }
            catch (OverflowException)
            {
                index = this.PageIndex;
            }

            // Example with PageCount 5 and PageIndex 2: "4" moves to page 4, while "0", "7" or "2"
            // rewrite the box to "2".
            if (index > 0 && index <= this.PageCount
                && index != this.PageIndex)
            {
                this.PageIndex = index;
                OnPageIndexChanged();
            }
            else
            {
                txt.Text = this.PageIndex.ToString();
            }
        }

        private void cbPageSize_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox cb = e.Source as ComboBox;
            this.PageSize = Convert.ToInt32(((ComboBoxItem)cb.SelectedValue).Content);
            // PageIndex is left unchanged, but listeners are still notified so they can reload
            // with the new size.
            OnPageIndexChanged();
        }

        protected void PageButton_Click(object sender, RoutedEventArgs e)
        {
            // The branch is chosen by the element name, so renamed template buttons reach the
            // default case and throw.
            switch (((Button)sender).Name)
            {
                case "btnFirst":
                    this.PageIndex = 1;
                    break;
                case "btnPrev":
                    if (this.PageIndex > 1)
                        this.PageIndex -= 1;
                    break;
                case "btnNext":
                    if (this.PageIndex < this.PageCount)
                        this.PageIndex += 1;
                    break;
                case "btnLast":
                    // Math.Max keeps the index at 1 rather than 0 when PageCount is 0.
                    this.PageIndex = Math.Max(this.PageCount, 1);
                    break;
                default:
                    throw new Exception("sender not recognized.");
            }
            // Runs even when the index did not move, for example Prev on page 1, so listeners may
            // be notified without a change.
            OnPageIndexChanged();
        }

        protected void OnPageIndexChanged()
        {
            UpdateVisuals();
            if (PageIndexChanged != null)
                PageIndexChanged();
        }

        protected void UpdateVisuals()
        {
            // With PageIndex 1 and PageCount 3, back is false and forward is true; with PageCount
            // 0 both are false.
            this.CanNavigateBack = this.PageIndex > 1;
            this.CanNavigateForward = this.PageIndex < this.PageCount;
        }
    }
}
