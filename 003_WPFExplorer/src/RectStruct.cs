using System.Runtime.InteropServices;

namespace WPFExplorer
{
    /// <summary>
    /// Win32 RECT, in pixels.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RectStruct
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
