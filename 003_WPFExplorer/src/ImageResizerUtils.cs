/*
 * Writes a JPEG copy of a picture, decoded 1024 pixels wide, or at native size when the shell
 * reports a narrower width.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Media.Imaging;

namespace WPFExplorer
{
    class ImageResizerUtils
    {

        /// <summary>
        /// Reads the width from the shell's Dimensions text in the same "W x H" form parsed in
        /// ImageCacheManager; a parse failure propagates once the shell object is disposed.
        /// File.Create replaces any existing file at saveTo.
        /// </summary>
        public static void Resize(String filename, String saveTo){
            int maxWidth = 1024;
            int decodeWidth = maxWidth;
            Microsoft.WindowsAPICodePack.Shell.ShellObject shellObj = Microsoft.WindowsAPICodePack.Shell.ShellObject.FromParsingName(filename);
            int width;
            try
            {
                String dims = shellObj.Properties.GetProperty<String>(shellObj.Properties.System.Image.Dimensions.PropertyKey).Value.Trim(new char[] { '\u202A', '\u202C' });
                int xIndex = dims.IndexOf('x');
                width = int.Parse(dims.Substring(0, xIndex - 1));
                int height = int.Parse(dims.Substring(xIndex + 2));
            }
            finally
            {
                shellObj.Dispose();
            }
            if (width > 0 && width < maxWidth)
                decodeWidth = 0;

            BitmapSource result = ImageCacheManager.loadImage(filename, decodeWidth, 0);
            JpegBitmapEncoder encoder = new JpegBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(result));
            System.IO.FileStream outFileStream = System.IO.File.Create(saveTo);
            try
            {
                encoder.Save(outFileStream);
            }
            finally
            {
                outFileStream.Close();
            }
        }
    }
}
