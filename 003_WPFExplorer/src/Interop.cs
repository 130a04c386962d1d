/*
 * Hooks window messages so that a maximized window stays within the right monitor, and refreshes
 * the current tab's My Computer view on the other handled message. WindowProc sends min/max-info
 * requests to WmGetMinMaxInfo. That method reads the native MINMAXINFO and picks the window's
 * monitor. It then rewrites the maximum size and position from that monitor's work area, or from
 * its full area when MainWindow is fullscreen. Two static fields keep the last monitor and its
 * right edge from one call to the next.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
namespace WPFExplorer
{
    public struct MONITORINFO
    {
        public int Size;
        public RectStruct Monitor;
        public RectStruct WorkArea;
        public uint Flags;
        /// <summary>
        /// GetMonitorInfo expects Size to hold the structure's byte size, so call init before
        /// passing the structure.
        /// </summary>
        public void init() { Size = 40; }
    }
    internal partial class Interop
    {
        /// <summary>
        /// Used as the fallback when MonitorFromWindow finds no monitor; lastWidth holds that
        /// monitor's last seen right edge.
        /// </summary>
        private static IntPtr lastMon = IntPtr.Zero;
        static int lastWidth = 0;
        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrval, int attrsize);

        [DllImport("dwmapi.dll", EntryPoint = "DwmExtendFrameIntoClientArea")]
        public static extern int DwmExtendFrameIntoClientArea(IntPtr hwnd, ref Margins pMar);

       
       
        [DllImport("user32.dll", EntryPoint = "MonitorFromWindow")]
        public static extern IntPtr MonitorFromWindow(IntPtr hwnd, int dwFlags);

        [DllImport("user32.dll", EntryPoint = "GetMonitorInfo")]
        public static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

        public static IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                case 0x0024:
                    // handled becomes true only when WmGetMinMaxInfo returns true; otherwise
                    // default processing still gets the message.
                    if (WmGetMinMaxInfo(hwnd, lParam))
                        handled = true;
                    break;
                case 0x0219:
                    MainWindow.instance.currentTabFS.refreshMyComputer();
                    break;
            }
 


            return IntPtr.Zero;
        }


        private static bool WmGetMinMaxInfo(IntPtr hwnd, IntPtr lParam)
        {


            MINMAXINFO mmi = (MINMAXINFO)Marshal.PtrToStructure(lParam, typeof(MINMAXINFO));

            // Adjust the maximized size and position to fit the work area of the correct monitor
            int MONITOR_DEFAULTTONULL = 0x00000000;
            IntPtr monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONULL);

            
            if (monitor == IntPtr.Zero)
            {
                monitor = lastMon;
            }



            if (monitor != IntPtr.Zero)
            {
                MONITORINFO monitorInfo = new MONITORINFO();
                monitorInfo.init();
                GetMonitorInfo(monitor, ref monitorInfo);
                // When a monitor is already cached and its right edge has changed, only the cache
                // is updated and false is returned, so the structure is left untouched for this
                // message.
                if (lastMon != IntPtr.Zero)
                    if (lastWidth != monitorInfo.Monitor.Right)
                    {
                        lastMon = monitor;
                        lastWidth = monitorInfo.Monitor.Right;
                        return false;
                    }

                lastWidth = monitorInfo.Monitor.Right;
                lastMon = monitor;
                RectStruct rcWorkArea = monitorInfo.WorkArea;
                RectStruct rcMonitorArea = monitorInfo.Monitor;
                if (!MainWindow.instance.fullscreen)
                {
                    mmi.ptMaxTrackSize.X = Math.Abs(rcWorkArea.Right - rcWorkArea.Left);
                    mmi.ptMaxTrackSize.Y = Math.Abs(rcWorkArea.Bottom - rcWorkArea.Top);
                    // The position is relative to the monitor: a work area starting at 48 on a
                    // monitor starting at 0 gives X = 48.
                    mmi.ptMaxPosition.X = rcWorkArea.Left - rcMonitorArea.Left;
                    mmi.ptMaxPosition.Y = rcWorkArea.Top - rcMonitorArea.Top;
                }
                else
                {

                    mmi.ptMaxTrackSize.X = Math.Abs(rcMonitorArea.Right - rcMonitorArea.Left);
                    mmi.ptMaxTrackSize.Y = Math.Abs(rcMonitorArea.Bottom - rcMonitorArea.Top);
                    mmi.ptMaxPosition.X = 0;
                    mmi.ptMaxPosition.Y = 0;
                }
            }

            // Writes the edited copy back; when no monitor is found it goes back unchanged, yet
            // true is still returned.
            Marshal.StructureToPtr(mmi, lParam, true);
          
            return true;
        }


    }
}
