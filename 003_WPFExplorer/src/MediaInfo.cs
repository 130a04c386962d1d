/*
 * Finds a video's rotation by running a helper executable that sits beside the entry assembly,
 * choosing the 32- or 64-bit build to match the current process. The helper gets the video path as
 * its argument, and its standard output is scanned line by line for a rotation entry.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Reflection;
using Microsoft.WindowsAPICodePack.Shell;
using Microsoft.WindowsAPICodePack.Shell.PropertySystem;
using System.Windows.Threading;
using System.Security.Permissions;

namespace WPFExplorer
{
    class MediaInfo
    {
        static string processName;

        static Dictionary<string, string> cache = new Dictionary<string, string>();

        static MediaInfo()
        {
            // The helper path is built once, in the static constructor, from the entry assembly's
            // folder and Environment.Is64BitProcess.
            processName = System.IO.Path.GetDirectoryName(
            Assembly.GetEntryAssembly().Location) + "\\ImrsvExMediaInfo" +
            (Environment.Is64BitProcess ? "64" : "32") + ".exe";
        }

        public static int getVideoOrientation(string path)
        {
            // 0 is returned when no rotation line appears, or when anything fails before a
            // rotation line has been parsed.
            int result = 0;
            System.Diagnostics.Process p = null;
            try
            {
                p = new System.Diagnostics.Process();
                p.StartInfo = new System.Diagnostics.ProcessStartInfo(processName);
                // The path is wrapped in quotes so that a path containing spaces reaches the
                // helper as one argument.
                p.StartInfo.Arguments = "\"" + path + "\"";
                // Redirecting output requires UseShellExecute to be false.
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.CreateNoWindow = true;
                p.Start();
                System.IO.StreamReader output = p.StandardOutput;
                // Output is read to the end before WaitForExit, so the child never waits on a full
                // pipe while this method waits on the child.
                while (true)
                {
                    string line = output.ReadLine();
                    if (line == null)
                        break;
                    // The line is expected to hold a name and a value separated by a tab, and the
                    // value is parsed. For example, "MF_MT_VIDEO_ROTATION\t90" gives 90. If
                    // several lines match, the last one wins.
                    if (line.Contains("MF_MT_VIDEO_ROTATION"))
                    {
                        result = int.Parse(line.Trim().Split('\t')[1]);
                    }
                }
                p.WaitForExit();
            }
            catch(Exception)
            {
            }
            finally
            {
                if (p != null)
                    p.Dispose();
            }
            return result;
        }
    }
}
