using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;

namespace ImrsvExBackground
{
    /// <summary>
    /// Helper process started by Immersive Explorer's BgProcess: answers each file path sent to it
    /// with the PNG image of that file's icon.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // The first handle is the pipe BgProcess writes to, the second the one it reads from.
            var pipeIn = new AnonymousPipeClientStream(PipeDirection.In, args[0]);
            var pipeOut = new AnonymousPipeClientStream(PipeDirection.Out, args[1]);
            var sr = new StreamReader(pipeIn);
            var sw = new StreamWriter(pipeOut);
            sw.AutoFlush = true;

            // The greeting gets one line back, which BgProcess reads and discards.
            sr.ReadLine();
            sw.WriteLine("ImrsvExBackground");

            // Per path: the byte count on one line, then that many bytes of PNG.
            // Ends when BgProcess closes the pipe.
            string path;
            while ((path = sr.ReadLine()) != null)
            {
                byte[] png = getIcon(path);
                sw.WriteLine(png.Length);
                // BgProcess reads the line through a StreamReader and the bytes from the pipe
                // itself, so the bytes may only follow once the line has been taken.
                waitForReader(pipeOut);
                pipeOut.Write(png, 0, png.Length);
            }
        }

        static byte[] getIcon(string path)
        {
            try
            {
                using (Icon icon = Icon.ExtractAssociatedIcon(path))
                    return toPng(icon);
            }
            catch (Exception)
            {
                // A folder, a UNC path or a file gone since the folder was listed has no icon of
                // its own: the generic one answers for it, so that every answer is a PNG.
                return toPng(SystemIcons.Application);
            }
        }

        static byte[] toPng(Icon icon)
        {
            using (Bitmap bmp = icon.ToBitmap())
            using (var ms = new MemoryStream())
            {
                bmp.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        static void waitForReader(PipeStream pipe)
        {
            try
            {
                pipe.WaitForPipeDrain();
            }
            catch (PlatformNotSupportedException)
            {
                // Mono on Unix has no pipe drain: wait until the pipe holds no unread byte.
                int unread;
                while (ioctl(pipe.SafePipeHandle.DangerousGetHandle().ToInt32(), FIONREAD, out unread) == 0 && unread > 0)
                    Thread.Sleep(1);
            }
        }

        const ulong FIONREAD = 0x541B;

        [DllImport("libc")]
        static extern int ioctl(int fd, ulong request, out int value);
    }
}
