/*
 * Keeps a process-wide cache of decoded pictures keyed by file path, with up to three sizes per
 * file: a thumbnail, a screen copy decoded about 1024 wide, and a full copy capped near 4096
 * pixels. GetImageFromPath is the entry point: it drops an entry whose file write time has
 * changed, stamps the access time, trims the cache through purgeCache, then fills the requested
 * size from EXIF data, the Windows shell or loadImage. loadImage does the decoding, applying a
 * rotation from the file's orientation property and re-rendering at 96 DPI when the decoder
 * reports zero DPI. Failures give a shared placeholder from getBrokenImage, or null for videos.
 */
using Microsoft.WindowsAPICodePack.Shell;
using Microsoft.WindowsAPICodePack.Shell.PropertySystem;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WPFExplorer
{
    /// <summary>
    /// Cache entry for one file. A null bitmap field means that size has not been loaded yet or was
    /// dropped by purgeCache, and a resolution width of 0 means the true pixel size is still
    /// unknown.
    /// </summary>
    class ImageObject
    {
        /// <summary>
        /// File write time in UTC when the entry was created; GetImageFromPath compares it with the
        /// current write time to spot edited files.
        /// </summary>
        public DateTime lastModified;
        /// <summary>
        /// Local time of the last write-time check. refresh sets it to DateTime.MinValue so the
        /// next lookup checks at once.
        /// </summary>
        public DateTime lastVerifModified;
        public BitmapSource thumbnail;
        public BitmapSource mediumsize;
        public BitmapSource fullsize;
        /// <summary>
        /// Stamped on creation and on every GetImageFromPath call; purgeCache evicts by the oldest
        /// value.
        /// </summary>
        public DateTime lastAccess;
        /// <summary>
        /// True pixel size of the file, which can differ from the size of a cached bitmap that was
        /// decoded smaller.
        /// </summary>
        public System.Windows.Size resolution;
        public ImageObject()
        {
            this.lastAccess = DateTime.Now;
        }
    }

    class ImageCacheManager
    {
        /// <summary>
        /// Keyed by the exact path string with the default comparer, so two spellings of one file
        /// make two separate entries.
        /// </summary>
        public static Dictionary<string, ImageObject> cache = new Dictionary<string, ImageObject>();
        /// <summary>
        /// Filled lazily by getBrokenImage and then reused for every failed load.
        /// </summary>
        private static BitmapImage _brokenImage = null;
        /// <summary>
        /// Screen means a copy decoded at most 1024 wide; Full means native size, scaled down only
        /// past 4096 pixels.
        /// </summary>
        public enum ImageSize { Thumbnail, Screen, Full };

        /// <summary>
        /// Reports presence only; a stale entry still counts until GetImageFromPath rechecks its
        /// write time.
        /// </summary>
        public static Boolean isCached(String path)
        {
            return cache.ContainsKey(path);
        }

        /// <summary>
        /// Forces every cached entry to compare its file write time on its next lookup instead of
        /// waiting out the 3 or 30 second interval.
        /// </summary>
        public static void refresh()
        {
            foreach (ImageObject io in cache.Values)
            {
                io.lastVerifModified = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Decodes a file into a frozen bitmap, or returns null if decoding fails. A positive
        /// decodePixelWidth or decodePixelHeight makes WPF decode at that size; 0 leaves that axis
        /// alone. The orientation byte is read with System.Drawing first, then WPF decodes from a
        /// fresh stream. The first open is outside any try, so a missing or locked file throws to
        /// the caller.
        /// </summary>
        public static BitmapSource loadImage(String path, int decodePixelWidth, int decodePixelHeight)
        {
            System.IO.FileStream inp = File.OpenRead(path);
            int orient = 0;
            try
            {
                // HEIC files skip the System.Drawing probe, so they are never rotated here.
                if (!path.ToLower().EndsWith(".heic"))
                {
                    System.Drawing.Image im = System.Drawing.Image.FromStream(inp, false, false);
                    // When property 274 exists, its first value byte is kept as the orientation
                    // code; any probe failure leaves it at 0, which means no rotation.
                    if (Array.IndexOf(im.PropertyIdList, 274) != -1)
                        orient = im.GetPropertyItem(274).Value[0];
                    im.Dispose();
                }
            }
            catch (Exception ex)
            {

            }
            inp.Seek(0, SeekOrigin.Begin);
            BitmapImage bmp = null;
            try
            {
                // The probe stream is replaced by a new one opened at the start of the file.
                inp.Close();
                inp = File.OpenRead(path);

                bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads all pixels during EndInit, which is why the stream can be closed
                // right after it.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = inp;
                if (decodePixelWidth > 0) bmp.DecodePixelWidth = decodePixelWidth;
                if (decodePixelHeight > 0) bmp.DecodePixelHeight = decodePixelHeight;
                // Codes 6, 3 and 8 become 90, 180 and 270 degree rotations; every other code
                // leaves the picture as stored.
                if (orient == 6)
                {
                    bmp.Rotation = Rotation.Rotate90;
                }
                else if (orient == 3)
                {
                    bmp.Rotation = Rotation.Rotate180;
                }
                else if (orient == 8)
                {
                    bmp.Rotation = Rotation.Rotate270;
                }
                bmp.EndInit();
                // Frozen bitmaps are read-only and can be used from threads other than the one
                // that decoded them.
                bmp.Freeze();

                inp.Close();
                inp.Dispose();
                inp = null;
                // WPF sizes a bitmap as pixels times 96 over its DPI, so a bitmap reporting zero
                // DPI is redrawn into a 96 DPI render target of the same pixel size.
                if (bmp.DpiX == 0 || bmp.DpiY == 0)
                {
                    RenderTargetBitmap renderbmp = new RenderTargetBitmap(
                        bmp.PixelWidth, bmp.PixelHeight,
                        96, 96,
                        PixelFormats.Default);

                    //DrawingVisual is used to create the new bitmap.
                    DrawingVisual drawingVisual = new DrawingVisual();

                    DrawingContext drawingContext = drawingVisual.RenderOpen();
                    // At 96 DPI the render target's Width and Height equal its pixel counts, so
                    // the picture fills it exactly.
                    drawingContext.DrawImage(bmp, new Rect(0, 0, renderbmp.Width, renderbmp.Height));
                    drawingContext.Close();

                    //Provide the bitmap with the data from a visual.
                    renderbmp.Render(drawingVisual);
                    renderbmp.Freeze();
                    return renderbmp;
                }
            }
            catch (Exception ex)
            {
                // Any decode failure yields null; GetImageFromPath turns that into the
                // placeholder.
                bmp = null;
                if (inp != null)
                    inp.Close();
            }
            return bmp;
        }

        /// <summary>
        /// First evicts the least recently accessed entries until 800 remain. Then it drops the
        /// large bitmaps of the oldest holders until only 4 keep a screen or full size. Thumbnails
        /// stay. The search starts from the latest possible time, so an entry stamped after a
        /// clock change is still chosen.
        /// </summary>
        private static void purgeCache()
        {
            while (cache.Count > 800)
            {
                String bestObj = null;
                DateTime dtMin = DateTime.MaxValue;
                foreach (KeyValuePair<String, ImageObject> kvp in ImageCacheManager.cache)
                {
                    if (kvp.Value.lastAccess < dtMin)
                    {
                        dtMin = kvp.Value.lastAccess;
                        bestObj = kvp.Key;
                    }
                }
                // Each pass scans the whole dictionary, so trimming costs one full scan per
                // removed entry.
                cache.Remove(bestObj);
            }

            // Counts entries still holding a screen or full bitmap; each pass below strips the
            // least recently accessed one of them and lowers the count by one.
            int count = 0;
            foreach (KeyValuePair<String, ImageObject> kvp in cache)
            {
                if (kvp.Value.fullsize != null || kvp.Value.mediumsize != null) count++;
            }
            while (count > 4)
            {
                ImageObject bestObj = null;
                DateTime dtMin = DateTime.MaxValue;
                foreach (KeyValuePair<String, ImageObject> kvp in cache)
                {
                    if (kvp.Value.fullsize != null || kvp.Value.mediumsize != null)
                        if (kvp.Value.lastAccess < dtMin)
                        {
                            dtMin = kvp.Value.lastAccess;
                            bestObj = kvp.Value;
                        }
                }
                bestObj.fullsize = null;
                bestObj.mediumsize = null;
                count--;
            }
        }


        /// <summary>
        /// Returns the requested size of a file's picture and sets resolution to the true pixel
        /// size. Cached bitmaps are reused; missing ones are built and stored on the entry. If
        /// Screen or Full decoding fails, the placeholder comes back with Size.Empty; any exception
        /// elsewhere gives a 0 by 0 resolution and null for videos or the placeholder otherwise.
        /// </summary>
        public static BitmapSource GetImageFromPath(string path, ImageSize desiredSize, out Size resolution)
        {
            Boolean isVideo = FSFile.extIsVideo(Path.GetExtension(path));
            try
            {
                ImageObject io = null;
                if (cache.ContainsKey(path))
                {
                    io = cache[path];
                    // Write times are rechecked at most every 3 seconds for Screen and Full
                    // requests and every 30 seconds for thumbnails. Example: a thumbnail checked
                    // 10 seconds ago is served without touching the file.
                    double recheckSeconds = 3;
                    if (desiredSize == ImageSize.Thumbnail) recheckSeconds = 30;
                    if (DateTime.Now - io.lastVerifModified > TimeSpan.FromSeconds(recheckSeconds))
                    {

                        // A changed write time throws away the whole entry, all three sizes
                        // included, and a fresh one is built below.
                        if (File.GetLastWriteTimeUtc(path) != io.lastModified)
                        {
                            io.mediumsize = null;
                            io.thumbnail = null;
                            io.fullsize = null;
                            cache.Remove(path);
                            io = null;
                        }
                        else
                            io.lastVerifModified = DateTime.Now;
                    }
                }
                // New entries start with empty bitmaps and an unknown resolution.
                if (io == null)
                {
                    io = new ImageObject();
                    io.lastModified = File.GetLastWriteTimeUtc(path);
                    io.lastVerifModified = DateTime.Now;
                    cache.Add(path, io);
                }
                io.lastAccess = DateTime.Now;
                // Runs on every call; the entry just stamped holds the newest access time, so it
                // is the least likely to be evicted.
                purgeCache();
                BitmapSource result = null;
                if (desiredSize == ImageSize.Thumbnail)
                {
                    if (io.thumbnail != null)
                    {
                        result = io.thumbnail;
                    }
                    else
                    {
                        ShellObject shellObj = null;
                        if (!isVideo)
                        {
                            FileStream inp = null;
                            try
                            {
                                // With EXIF thumbnails enabled, the embedded thumbnail in property
                                // 20507 is used, rotated by the code in property 20521, and the
                                // picture's size is read from the System.Drawing image.
                                if (MainWindow.instance.useExifThumbnails)
                                {
                                    inp = File.OpenRead(path);
                                    System.Drawing.Image im = System.Drawing.Image.FromStream(inp, false, false);
                                    int orient = 0;
                                    if (Array.IndexOf(im.PropertyIdList, 20521) != -1)
                                        orient = im.GetPropertyItem(20521).Value[0];

                                    if (Array.IndexOf(im.PropertyIdList, 20507) != -1) //id 20507 gets the thumbnail
                                    {

                                        MemoryStream ms = new MemoryStream(im.GetPropertyItem(20507).Value);
                                        BitmapImage bmp = new BitmapImage();
                                        bmp.BeginInit();
                                        bmp.CacheOption = BitmapCacheOption.OnLoad;

                                        bmp.StreamSource = ms;
                                        if (orient == 6)
                                        {
                                            bmp.Rotation = Rotation.Rotate90;
                                        }
                                        else if (orient == 3)
                                        {
                                            bmp.Rotation = Rotation.Rotate180;
                                        }
                                        else if (orient == 8)
                                        {
                                            bmp.Rotation = Rotation.Rotate270;
                                        }
                                        bmp.EndInit();
                                        bmp.Freeze();
                                        result = bmp;

                                        ms.Dispose();
                                    }
                                    // im.Width and im.Height are the main picture's size, not the
                                    // embedded thumbnail's, so this fills the entry's true
                                    // resolution.
                                    io.resolution = new Size(im.Width, im.Height);
                                    im.Dispose();
                                    inp.Close();
                                    inp.Dispose();
                                }
                                // PixelWidth and PixelHeight give the pixel count at any DPI.
                                if (io.resolution.Width == 0)
                                {
                                    // Runs when EXIF reading is off or gave no size; the decoder's
                                    // pixel counts become the entry's resolution.
                                    inp = File.OpenRead(path);
                                    var decoder = new BitmapImage();
                                    decoder.BeginInit();
                                    decoder.CacheOption = BitmapCacheOption.Default;
                                    decoder.StreamSource = inp;
                                    decoder.EndInit();
                                    io.resolution = new Size(decoder.PixelWidth, decoder.PixelHeight);
                                    inp.Close();
                                    inp.Dispose();
                                }
                            }
                            catch (Exception e)
                            {
                                // Probe errors are swallowed so the shell thumbnail below is still
                                // tried.
                                if (inp != null)
                                    inp.Close();
                            }
                        }
                        try
                        {
                            // Fallback order: the shell thumbnail, then for pictures a full decode
                            // at 300 pixels wide; a video without a shell thumbnail keeps a null
                            // result.
                            if (result == null)
                            {
                                if (shellObj == null)
                                    shellObj = ShellObject.FromParsingName(path);
                                ShellThumbnail shellThumbnail = shellObj.Thumbnail;
                                if (shellThumbnail == null)
                                {
                                    if (!isVideo)
                                    {
                                        result = loadImage(path, 300, 0);
                                    }
                                }
                                else
                                {
                                    // ThumbnailOnly asks the shell for a real thumbnail rather
                                    // than a file-type icon, and AllowBiggerSize false keeps it
                                    // from growing past the requested size.
                                    shellThumbnail.AllowBiggerSize = false;
                                    shellThumbnail.FormatOption = ShellThumbnailFormatOption.ThumbnailOnly;
                                    result = shellThumbnail.BitmapSource;
                                    result.Freeze();

                                    if (isVideo)
                                    {
                                        // Video size comes from the shell's frame width and height
                                        // properties, unboxed as unsigned 32-bit values; a missing
                                        // property makes the unboxing throw into the outer catch.
                                        UInt32 width = (UInt32)shellObj.Properties.GetProperty(shellObj.Properties.System.Video.FrameWidth.PropertyKey).ValueAsObject;
                                        UInt32 height = (UInt32)shellObj.Properties.GetProperty(shellObj.Properties.System.Video.FrameHeight.PropertyKey).ValueAsObject;
                                        io.resolution = new Size(width, height);
                                    }
                                }
                            }
                        }
                        finally
                        {
                            if (shellObj != null)
                                shellObj.Dispose();
                        }
                        // A null result is stored too, which leaves the thumbnail unset so the
                        // next call tries again.
                        io.thumbnail = result;
                    }
                }
                else if (desiredSize == ImageSize.Screen)
                {
                    if (io.mediumsize != null)
                    {
                        result = io.mediumsize;
                    }
                    else
                    {
                        // Example: an 800 wide picture is decoded at native size with decodeWidth
                        // 0; a 2000 wide picture, or one of still unknown width, is decoded at
                        // 1024.
                        int decodeWidth = 1024;
                        if (io.resolution.Width > 0 && io.resolution.Width < 1024)
                            decodeWidth = 0;

                        result = loadImage(path, decodeWidth, 0);
                        if (result == null)
                        {
                            resolution = System.Windows.Size.Empty;
                            return getBrokenImage();
                        }
                        io.mediumsize = result;
                        // The shell metadata supplies the width when it is still unknown, because
                        // the decoded copy may be smaller than the file.
                        if (io.resolution.Width == 0)
                        {

                            ShellObject shellObj = ShellObject.FromParsingName(path);
                            // The shell gives dimensions like "W x H", wrapped in directional
                            // marks that are trimmed off. The parse expects one space each side of
                            // the 'x'. Without them the resolution stays unknown and the loaded
                            // picture is still returned.
                            try
                            {
                                String dims = shellObj.Properties.GetProperty<String>(shellObj.Properties.System.Image.Dimensions.PropertyKey).Value.Trim(new char[] { '\u202A', '\u202C' });
                                int iof = dims.IndexOf('x');
                                int w = int.Parse(dims.Substring(0, iof - 1));
                                int h = int.Parse(dims.Substring(iof + 2));
                                io.resolution = new System.Windows.Size(w, h);
                            }
                            catch (Exception e)
                            {
                            }
                            shellObj.Dispose();
                        }
                    }
                }
                else if (desiredSize == ImageSize.Full)
                {
                    if (io.fullsize != null)
                    {
                        result = io.fullsize;
                    }
                    else
                    {
                        // decodeWidth 0 means native size. doUpdateResolution stays true only when
                        // no downscaling is chosen, so only then does the decoded size become the
                        // resolution.
                        int decodeWidth = 0;
                        Boolean doUpdateResolution = true;
                        ShellObject shellObj = null;
                        try
                        {
                            int width = (int)io.resolution.Width;
                            int height = (int)io.resolution.Height;
                            // Same shell dimension parse as the Screen branch; a failure lands in
                            // the catch with decodeWidth still 0, so the picture decodes at native
                            // size and its decoded size becomes the resolution.
                            if (width == 0)
                            {
                                shellObj = ShellObject.FromParsingName(path);
                                String dims = shellObj.Properties.GetProperty<String>(shellObj.Properties.System.Image.Dimensions.PropertyKey).Value.Trim(new char[] { '\u202A', '\u202C' });
                                int iof = dims.IndexOf('x');
                                width = int.Parse(dims.Substring(0, iof - 1));
                                height = int.Parse(dims.Substring(iof + 2));
                                io.resolution = new System.Windows.Size(width, height);
                                shellObj.Dispose();
                            }
                            // Widths over 4096 are decoded at 4096, and the true resolution is
                            // kept from the metadata. For tall images the width is scaled so the
                            // height comes out near 4096, for example 3000 by 6000 gives 2048,
                            // and the true resolution is kept as well.
                            if (width > 4096)
                            {
                                decodeWidth = 4096;
                                doUpdateResolution = false;
                            }

                            // Both checks can apply: 5000 by 8000 first gets 4096, then
                            // Ceiling(5000 / 8000 × 4096) = 2560 replaces it.
                            if (height > 4096 && height > width)
                            {
                                decodeWidth = (int)Math.Ceiling((((double)width) / ((double)height)) * 4096);
                                doUpdateResolution = false;
                            }
                        }
                        catch (Exception e)
                        {
                            if (shellObj != null)
                                shellObj.Dispose();
                        }
                        result = loadImage(path, decodeWidth, 0);
                        if (result == null)
                        {
                            resolution = System.Windows.Size.Empty;
                            return getBrokenImage();
                        }
                        io.fullsize = result;
                        if (doUpdateResolution)
                            io.resolution = new System.Windows.Size(result.PixelWidth, result.PixelHeight);
                    }
                }
                // Cached sizes reuse the resolution stored earlier, which may still be 0 by 0 if
                // no step found it.
                resolution = io.resolution;
                return result;
            }
            catch (Exception e)
            {
            }
            // Reached only after an exception in the block above.
            resolution = new System.Windows.Size(0, 0);
            if (isVideo)
                return null;
            else
                return getBrokenImage();
        }

        /// <summary>
        /// Looks up the imageIcon resource once and reuses it; if the resource is not a
        /// BitmapImage, the field stays null and the lookup repeats on the next call.
        /// </summary>
        public static BitmapImage getBrokenImage()
        {
            if (_brokenImage == null){
                _brokenImage = Application.Current.FindResource("imageIcon") as BitmapImage;
            }
            return _brokenImage;
        }
    }
}
