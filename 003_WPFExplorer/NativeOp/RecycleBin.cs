using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.VisualBasic.FileIO;

namespace NativeOp
{
    /// <summary>
    /// Windows' recycle bin through Microsoft.VisualBasic.FileIO; elsewhere the freedesktop.org
    /// trash under the user's data folder (XDG_DATA_HOME, else ~/.local/share).
    /// </summary>
    internal static class RecycleBin
    {
        internal static void Send(string path)
        {
            bool isFolder = Directory.Exists(path);
            if (!isFolder && !File.Exists(path))
                throw new FileNotFoundException("The file or folder does not exist.", path);
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                if (isFolder)
                    FileSystem.DeleteDirectory(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin, UICancelOption.ThrowException);
                else
                    FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin, UICancelOption.ThrowException);
                return;
            }
            string dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            if (string.IsNullOrEmpty(dataHome))
                dataHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
            string files = Path.Combine(dataHome, "Trash", "files");
            string info = Path.Combine(dataHome, "Trash", "info");
            Directory.CreateDirectory(files);
            Directory.CreateDirectory(info);
            // A name already in the trash gets a number: "a.txt", "a.txt.2", "a.txt.3", ...
            string name = Path.GetFileName(path);
            string trashName = name;
            for (int i = 2; File.Exists(Path.Combine(info, trashName + ".trashinfo")) || File.Exists(Path.Combine(files, trashName)) || Directory.Exists(Path.Combine(files, trashName)); i++)
                trashName = name + "." + i;
            string escaped = string.Join("/", Path.GetFullPath(path).Split('/').Select(Uri.EscapeDataString));
            File.WriteAllText(Path.Combine(info, trashName + ".trashinfo"),
                "[Trash Info]\nPath=" + escaped + "\nDeletionDate=" + DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture) + "\n");
            FileOperation.Move(path, Path.Combine(files, trashName));
        }
    }
}
