namespace WPFExplorer
{
    internal partial class Interop
    {
        /// <summary>
        /// MonitorFromWindow flag: the monitor nearest to the window.
        /// </summary>
        public const int MONITOR_DEFAULTTONEAREST = 0x00000002;
    }
}
