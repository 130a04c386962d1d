/*
 * View-model types for drives and files in the explorer. FSDrive extends FolderViewModel with
 * capacity, free space, format and type. From these it derives the display name, a free-space
 * sentence, a used percentage, progress-bar visibility and an icon, treating -1 as an unknown
 * size. FSFile extends FileSystemEntry. It splits FName at its last dot into extension and base
 * name, and sorts extensions into image, video, music, document and dangerous groups. The static
 * helpers behind these groups ignore case and leading dots.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows;
using System.Management;

namespace WPFExplorer
{
    /// <summary>
    /// Used to represent a drive in the FileSystem
    /// not virtual folders
    /// </summary>
    public class FSDrive : FolderViewModel
    {
        public long capacity { get; set; }
        public long freespace { get; set; }
        public string format { get; set; }
        public string drivename { get; set; }
        public string type { get; set; }
        public string nameTxt
        {
            get
            {
                // Formats as "drivename (FName)", using the FName of Fsfolder.
                return drivename + " ("+Fsfolder.FName+")";
            }
        }
        public string freespaceTxt
        {
            get {
                // A freespace of -1 gives null instead of text. Otherwise %availablespace% and
                // %totalspace% are filled with sizes formatted with no decimals.
                return freespace != -1 ? UI.getText("FREESPACE").Replace("%availablespace%", FSNavigator.getSizeText(freespace, "{0:0}")).Replace("%totalspace%", FSNavigator.getSizeText(capacity, "{0:0}")) : null;
            }
        }
        public int usedspacepct
        {
            get {
                // Truncated toward zero; capacity 500 and freespace 125 give 375 / 500 * 100 = 75.
                return (int)((double)(capacity - freespace) / (double)(capacity) * 100);
            }
        }
        public Visibility usedspaceProgressVisibility
        {
            get
            {
                // Decided by capacity alone; a capacity of -1 hides the progress bar.
                return capacity == -1 ? Visibility.Collapsed : Visibility.Visible;
            }
        }
        public ImageSource icon
        {
            get
            {
                // A type other than the four known strings returns null.
                BitmapImage src = null;
                if (type == "hdd")
                    src = new BitmapImage(new Uri("images/hdd.png", UriKind.Relative));
                if (type == "cdrom")
                    src = new BitmapImage(new Uri("images/cdrom.png", UriKind.Relative));
                if (type == "removable")
                    src = new BitmapImage(new Uri("images/memorycard.png", UriKind.Relative));
                if (type == "network")
                    src = new BitmapImage(new Uri("images/networkdrive.png", UriKind.Relative));
                return src;
            }
        }
        public FSDrive() : base()
        {
        }
    }
    
    public class FSFile : FileSystemEntry
    {
        public FSFile() : base() { }
        public DateTime DateCreated { get; set; }
        public DateTime DateModified { get; set; }
        public long size { get; set; }
        public string ext
        {
            get
            {
                // The split is at the last dot and ext keeps the dot. "archive.tar.gz" gives ".gz"
                // here and "archive.tar" below; a name without a dot gives "" here and the whole
                // name below.
                int i = FName.LastIndexOf('.');
                if (i == -1) return "";
                return FName.Substring(i);
            }
        }
        public string NameWithoutExt
        {
            get
            {
                int i = FName.LastIndexOf('.');
                if (i == -1) return FName;
                return FName.Substring(0, i);
            }
        }
        public bool IsImageOrVideo
        {
            get
            {
                return IsImage || IsVideo;
            }
        }
        public bool IsImage
        {
            get
            {
                // Each instance property passes ext, with its dot, to the matching static test.
                return extIsImage(ext);
            }
        }
        public static bool extIsImage(string ext)
        {
            // Lowercasing and trimming every leading dot let ".JPG" and "jpg" match alike; after
            // that the match is exact, so "jpe" fails.
            ext = ext.ToLower().TrimStart(new char[] { '.' });
            if (ext == "jpg" || ext == "jpeg" || ext == "png" || ext == "heic" || ext == "heif" || ext == "bmp" || ext == "gif")
                return true;
            return false;
        }
        public static bool extIsVideo(string ext)
        {
            ext = ext.ToLower().TrimStart(new char[] { '.' });
            if (ext == "avi" || ext == "mp4" || ext == "mpg" || ext == "mpeg" || ext == "wmv" || ext == "mov" || ext == "mkv" || ext == "hevc")
                return true;
            return false;
        }
        public bool IsVideo
        {
            get
            {
                return extIsVideo(ext);
            }
        }
        public static bool extIsMusic(string ext)
        {
            ext = ext.ToLower().TrimStart(new char[] { '.' });
            if (ext == "mp3" || ext == "m4a" || ext == "wma" || ext == "aac" || ext == "ogg" || ext == "wav" || ext == "mid" || ext == "midi")
                return true;
            return false;
        }
        public bool IsMusic
        {
            get
            {
                return extIsMusic(ext);
            }
        }
        public static bool extIsDocument(string ext)
        {
            ext = ext.ToLower().TrimStart(new char[] { '.' });
            if (ext == "doc" || ext == "xls" || ext == "ppt" || ext == "txt" || ext == "docx" || ext == "xlsx" || ext == "pptx" || ext == "rtf" || ext == "html" || ext == "htm")
                return true;
            return false;
        }
        public static bool extIsDangerousFileType(string ext)
        {
            ext = ext.ToLower().TrimStart(new char[] { '.' });
            // Executable, library, system and script extensions count as dangerous.
            if (ext == "msi" || ext == "exe" || ext == "dll" || ext == "scr" || ext == "cpl" || ext == "ocx" || ext == "sys" || ext == "bin" || ext == "efi" || ext == "bat" || ext == "cmd" || ext == "vbs" || ext == "js" || ext == "com" || ext == "pif")
                return true;
            return false;
        }
    }
}
