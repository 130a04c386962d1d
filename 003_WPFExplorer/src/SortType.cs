namespace WPFExplorer
{
    /// <summary>
    /// What a folder listing is sorted by; the names are the values stored as "CurrentSort".
    /// </summary>
    public enum SortType
    {
        Name,
        Type,
        Size,
        DateModified,
        DateCreated,
    }
}
