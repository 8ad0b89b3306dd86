/*
 * Makes WPF look up a default style keyed to SearchComboBox instead of the ComboBox style.
 */
using System.Windows;
using System.Windows.Controls;

namespace TelveLio
{
    public class SearchComboBox : ComboBox
    {
        static SearchComboBox()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(SearchComboBox), new FrameworkPropertyMetadata(typeof(SearchComboBox)));
        }
    }
}
