using System;
using System.Runtime.InteropServices;

namespace WPFExplorer
{
    /// <summary>
    /// Win32 SHELLEXECUTEINFO for ShellExecuteEx; the character set follows the declaration of
    /// ShellExecuteEx (CharSet.Auto).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct SHELLEXECUTEINFO
    {
        public int cbSize;
        public uint fMask;
        public IntPtr hwnd;
        public string lpVerb;
        public string lpFile;
        public string lpParameters;
        public string lpDirectory;
        public int nShow;
        public IntPtr hInstApp;
        public IntPtr lpIDList;
        public string lpClass;
        public IntPtr hkeyClass;
        public uint dwHotKey;
        public IntPtr hIcon;
        public IntPtr hProcess;
    }
}
