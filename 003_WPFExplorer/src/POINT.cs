using System.Runtime.InteropServices;

namespace WPFExplorer
{
    /// <summary>
    /// Win32 POINT, in pixels.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X;
        public int Y;
    }
}
