namespace WPFExplorer
{
    /// <summary>
    /// State a tab keeps while another tab is shown.
    /// </summary>
    public class TabInfo
    {
        public bool isInSelectionMode = false;
        /// <summary>
        /// -1 means no scroll position was saved yet.
        /// </summary>
        public double scrollOffset = -1;
        /// <summary>
        /// Set when the tab's list must be rebuilt the next time the tab is shown.
        /// </summary>
        public bool mustRefresh = false;
    }
}
