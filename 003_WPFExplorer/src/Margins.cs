using System.Runtime.InteropServices;

namespace WPFExplorer
{
    /// <summary>
    /// Win32 MARGINS, how far DwmExtendFrameIntoClientArea extends the frame on each side.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Margins
    {
        public int Left;
        public int Right;
        public int Top;
        public int Bottom;
    }
}
