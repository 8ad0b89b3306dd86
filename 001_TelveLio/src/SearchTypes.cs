using System.Collections.Generic;

namespace TelveLio
{
    /// <summary>
    /// How Selector and SelectorTextBox match a typed term against the items.
    /// </summary>
    public enum SearchMode
    {
        StartsWith,
        Contains
    }

    /// <summary>
    /// Which half of an item a term is searched in: its key (ID) or its description.
    /// </summary>
    public enum SearchTermType
    {
        ID,
        Description
    }

    /// <summary>
    /// Replaces the built-in search: the returned pairs become the search results.
    /// </summary>
    public delegate IList<KeyValuePair<string, string>> SelectingHandler(object sender, SearchTermType termType, string searchTerm);

    public delegate void ItemSelectedHandler(object sender, KeyValuePair<string, string> selectedItem);
}
