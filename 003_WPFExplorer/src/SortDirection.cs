namespace WPFExplorer
{
    /// <summary>
    /// Order of a sorted listing; the names are the values stored as "CurrentSortDirection".
    /// </summary>
    public enum SortDirection
    {
        Ascending,
        Descending,
    }
}
