using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace TaskbarHelper
{
    /// <summary>
    /// Pinning shortcuts to the Windows taskbar. The taskbar with pinning came with Windows 7;
    /// pinning from a program through the shell's "taskbarpin" verb works up to Windows 8.1.
    /// Elsewhere every answer is "not supported".
    /// </summary>
    public static class TaskbarPinning
    {
        public static bool isOSSupported()
        {
            return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version >= new Version(6, 1);
        }

        /// <summary>
        /// The shell's own menu text for pinning or unpinning, read from shell32.dll in the
        /// language Windows shows it in (the text the shell's verb carries, whatever the culture
        /// asked for); null where it is not to be had.
        /// </summary>
        public static string getPinUnpinString(string culture, bool pin)
        {
            if (!isOSSupported())
                return null;
            IntPtr shell32 = LoadLibraryEx("shell32.dll", IntPtr.Zero, LOAD_LIBRARY_AS_DATAFILE);
            if (shell32 == IntPtr.Zero)
                return null;
            try
            {
                StringBuilder sb = new StringBuilder(256);
                int length = LoadString(shell32, pin ? 5386u : 5387u, sb, sb.Capacity);
                return length > 0 ? sb.ToString().Replace("&", "") : null;
            }
            finally
            {
                FreeLibrary(shell32);
            }
        }

        /// <summary>
        /// Windows 7 to 8.1; Windows 10 (the first to record CurrentMajorVersionNumber) no longer
        /// lets programs pin.
        /// </summary>
        public static bool canAutoPinToTaskbar()
        {
            return isOSSupported() && Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentMajorVersionNumber", null) == null;
        }

        /// <summary>
        /// Invokes the shell's "taskbarpin" verb on the shortcut through Shell.Application.
        /// </summary>
        public static void pinToTaskbar(string lnkPath)
        {
            Type shellType = Type.GetTypeFromProgID("Shell.Application");
            object shell = Activator.CreateInstance(shellType);
            object folder = shellType.InvokeMember("NameSpace", BindingFlags.InvokeMethod, null, shell, new object[] { Path.GetDirectoryName(lnkPath) });
            object item = folder.GetType().InvokeMember("ParseName", BindingFlags.InvokeMethod, null, folder, new object[] { Path.GetFileName(lnkPath) });
            item.GetType().InvokeMember("InvokeVerb", BindingFlags.InvokeMethod, null, item, new object[] { "taskbarpin" });
        }

        private const uint LOAD_LIBRARY_AS_DATAFILE = 0x2;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryEx(string lpFileName, IntPtr hFile, uint dwFlags);

        [DllImport("kernel32.dll")]
        private static extern bool FreeLibrary(IntPtr hModule);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int LoadString(IntPtr hInstance, uint uID, StringBuilder lpBuffer, int nBufferMax);
    }
}
