// Stand-in replacement for the Windows API Code Pack's Shell library, written from its callers in
// 003_WPFExplorer: the thumbnail is the image file decoded at a reduced size.
using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public enum ShellThumbnailFormatOption
    {
        Default,
        ThumbnailOnly
    }

    /// <summary>
    /// Decodes at most 256 pixels on the longer side, never more than the image has. Only
    /// thumbnails are made, never icons, so every format option gives the same picture.
    /// </summary>
    public class ShellThumbnail
    {
        private const int MaxSize = 256;
        private readonly string path;
        private readonly int pixelWidth, pixelHeight;

        /// <summary>
        /// Throws when no image decoder reads the file.
        /// </summary>
        internal ShellThumbnail(string path)
        {
            this.path = path;
            using (FileStream s = File.OpenRead(path))
            {
                BitmapFrame frame = BitmapDecoder.Create(s, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
                pixelWidth = frame.PixelWidth;
                pixelHeight = frame.PixelHeight;
            }
        }

        public bool AllowBiggerSize { get; set; }

        public ShellThumbnailFormatOption FormatOption { get; set; }

        public BitmapSource BitmapSource
        {
            get
            {
                BitmapImage bmp = new BitmapImage();
                using (FileStream s = File.OpenRead(path))
                {
                    bmp.BeginInit();
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = s;
                    if (pixelWidth >= pixelHeight)
                        bmp.DecodePixelWidth = Math.Min(MaxSize, pixelWidth);
                    else
                        bmp.DecodePixelHeight = Math.Min(MaxSize, pixelHeight);
                    bmp.EndInit();
                }
                return bmp;
            }
        }

        internal static string Dimensions(string path)
        {
            ShellThumbnail t = new ShellThumbnail(path);
            return t.pixelWidth + " x " + t.pixelHeight;
        }
    }
}
