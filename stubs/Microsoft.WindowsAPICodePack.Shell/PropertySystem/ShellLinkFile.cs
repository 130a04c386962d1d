// Stand-in replacement for the Windows API Code Pack's Shell library, written from its callers in
// 003_WPFExplorer: reads a shortcut's target from the .lnk file format's own structure.
using System;
using System.IO;
using System.Text;

namespace Microsoft.WindowsAPICodePack.Shell.PropertySystem
{
    internal static class ShellLinkFile
    {
        /// <summary>
        /// The local path from the link information, else the relative path from the string
        /// data, else null (for example a link held only as an item id list, or no .lnk at all).
        /// </summary>
        internal static string ReadTarget(string path)
        {
            byte[] b = File.ReadAllBytes(path);
            if (b.Length < 0x4C || BitConverter.ToInt32(b, 0) != 0x4C)
                return null;
            int flags = BitConverter.ToInt32(b, 0x14);
            bool unicode = (flags & 0x80) != 0;
            int pos = 0x4C;
            if ((flags & 0x1) != 0) // item id list
                pos += 2 + BitConverter.ToUInt16(b, pos);
            if ((flags & 0x2) != 0) // link information
            {
                int headerSize = BitConverter.ToInt32(b, pos + 4);
                if ((BitConverter.ToInt32(b, pos + 8) & 0x1) != 0) // volume and local base path
                {
                    if (headerSize >= 0x24)
                        return ZeroTerminated(b, pos + BitConverter.ToInt32(b, pos + 0x1C), true)
                            + ZeroTerminated(b, pos + BitConverter.ToInt32(b, pos + 0x20), true);
                    return ZeroTerminated(b, pos + BitConverter.ToInt32(b, pos + 0x10), false)
                        + ZeroTerminated(b, pos + BitConverter.ToInt32(b, pos + 0x18), false);
                }
                pos += BitConverter.ToInt32(b, pos);
            }
            if ((flags & 0x4) != 0) // name string, skipped
                pos += 2 + BitConverter.ToUInt16(b, pos) * (unicode ? 2 : 1);
            if ((flags & 0x8) == 0) // no relative path
                return null;
            int count = BitConverter.ToUInt16(b, pos);
            return unicode ? Encoding.Unicode.GetString(b, pos + 2, count * 2) : Encoding.Default.GetString(b, pos + 2, count);
        }

        private static string ZeroTerminated(byte[] b, int start, bool unicode)
        {
            int step = unicode ? 2 : 1;
            int end = start;
            while (end + step <= b.Length && (b[end] != 0 || (unicode && b[end + 1] != 0)))
                end += step;
            return unicode ? Encoding.Unicode.GetString(b, start, end - start) : Encoding.Default.GetString(b, start, end - start);
        }
    }
}
