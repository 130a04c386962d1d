// Stand-in replacement for the Windows API Code Pack's Shell library, written from its callers in
// 003_WPFExplorer: a file or folder read from the file system, with media tags from TagLibSharp.
using System;
using System.IO;
using Microsoft.WindowsAPICodePack.Shell.PropertySystem;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public enum DisplayNameType
    {
        FileSystemPath
    }

    /// <summary>
    /// An existing file or folder. Property values are read on demand; the media tags are read
    /// once and released by Dispose.
    /// </summary>
    public class ShellObject : IDisposable
    {
        private readonly string path;
        private TagLib.File tags;
        private bool tagsRead;

        private ShellObject(string path)
        {
            this.path = path;
            Properties = new ShellProperties(this);
        }

        /// <summary>
        /// Throws FileNotFoundException when no file or folder has that path; callers catch it.
        /// </summary>
        public static ShellObject FromParsingName(string parsingName)
        {
            string full = Path.GetFullPath(parsingName);
            if (!File.Exists(full) && !Directory.Exists(full))
                throw new FileNotFoundException("The file or folder does not exist.", parsingName);
            if (full.Length > Path.GetPathRoot(full).Length)
                full = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return new ShellObject(full);
        }

        public ShellProperties Properties { get; }

        public string GetDisplayName(DisplayNameType displayNameType)
        {
            return path;
        }

        /// <summary>
        /// A scaled-down picture of an image file, or null for folders and files that no image
        /// decoder reads (videos included).
        /// </summary>
        public ShellThumbnail Thumbnail
        {
            get
            {
                try
                {
                    return new ShellThumbnail(path);
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// The media tags, or null for a format TagLibSharp does not read.
        /// </summary>
        internal TagLib.File Tags
        {
            get
            {
                if (!tagsRead)
                {
                    tagsRead = true;
                    try
                    {
                        tags = TagLib.File.Create(path);
                    }
                    catch (TagLib.UnsupportedFormatException) { }
                    catch (TagLib.CorruptFileException) { }
                }
                return tags;
            }
        }

        internal string FilePath
        {
            get { return path; }
        }

        public void Dispose()
        {
            if (tags != null)
                tags.Dispose();
            tags = null;
        }
    }
}
