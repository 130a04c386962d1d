using System;
using System.Collections.Generic;
using System.IO;

namespace NativeOp
{
    /// <summary>
    /// Queues deletes, copies, moves and renames of files and folders (folders with their
    /// contents) and carries them out in order in PerformOperations. The first failure throws
    /// (an IOException for an existing target or a missing source) and the operations after it
    /// are not done. Disposing drops what was not performed.
    /// </summary>
    public class FileOperation : IDisposable
    {
        private readonly List<Action> operations = new List<Action>();

        /// <summary>
        /// Throws FileNotFoundException when no file or folder has that path.
        /// </summary>
        public static ShellItem CreateShellItemObject(string path)
        {
            string full = Path.GetFullPath(path);
            if (!File.Exists(full) && !Directory.Exists(full))
                throw new FileNotFoundException("The file or folder does not exist.", path);
            return new ShellItem(full);
        }

        /// <summary>
        /// Sends the items to the recycle bin, or deletes them outright when permanent.
        /// </summary>
        public void DeleteItems(EnumShellItems items, bool permanent)
        {
            foreach (ShellItem item in items.items.ToArray())
                operations.Add(() =>
                {
                    if (!permanent)
                        RecycleBin.Send(item.Path);
                    else
                        Delete(item.Path);
                });
        }

        public void CopyItems(EnumShellItems items, string destination)
        {
            foreach (ShellItem item in items.items.ToArray())
                operations.Add(() => Copy(item.Path, Path.Combine(destination, Path.GetFileName(item.Path))));
        }

        /// <summary>
        /// Moves within a volume by renaming; across volumes by copying, then deleting the source.
        /// </summary>
        public void MoveItems(EnumShellItems items, string destination)
        {
            foreach (ShellItem item in items.items.ToArray())
                operations.Add(() =>
                {
                    string target = Path.Combine(destination, Path.GetFileName(item.Path));
                    if (!string.Equals(Path.GetPathRoot(item.Path), Path.GetPathRoot(Path.GetFullPath(target)), StringComparison.OrdinalIgnoreCase))
                    {
                        Copy(item.Path, target);
                        Delete(item.Path);
                    }
                    else
                        Move(item.Path, target);
                });
        }

        /// <summary>
        /// Gives the file or folder a new name in the same folder. Directory.Move refuses a new
        /// name that differs only in case, so such a folder goes through a free temporary name.
        /// </summary>
        public void RenameItem(string path, string newName)
        {
            operations.Add(() =>
            {
                string full = Path.GetFullPath(path);
                string folder = Path.GetDirectoryName(full);
                string name = Path.GetFileName(full);
                string source = path;
                if (Directory.Exists(path) && name != newName && string.Equals(name, newName, StringComparison.OrdinalIgnoreCase))
                {
                    do source = Path.Combine(folder, Guid.NewGuid().ToString("N"));
                    while (Directory.Exists(source) || File.Exists(source));
                    Move(path, source);
                }
                Move(source, Path.Combine(folder, newName));
            });
        }

        public void PerformOperations()
        {
            Action[] queued = operations.ToArray();
            operations.Clear();
            foreach (Action operation in queued)
                operation();
        }

        public void Dispose()
        {
            operations.Clear();
        }

        /// <summary>
        /// Deletes a file, or a folder with everything in it.
        /// </summary>
        private static void Delete(string path)
        {
            if (Directory.Exists(path))
                Directory.Delete(path, true);
            else if (File.Exists(path))
                File.Delete(path);
            else
                throw new FileNotFoundException("The file or folder does not exist.", path);
        }

        /// <summary>
        /// Moves or renames a file or a folder.
        /// </summary>
        internal static void Move(string source, string target)
        {
            if (Directory.Exists(source))
                Directory.Move(source, target);
            else
                File.Move(source, target);
        }

        /// <summary>
        /// Copies a file, or a folder with everything in it; an existing target is not overwritten.
        /// </summary>
        private static void Copy(string source, string target)
        {
            if (File.Exists(source))
            {
                File.Copy(source, target);
                return;
            }
            string fullTarget = Path.GetFullPath(target);
            if (!Directory.Exists(source))
                throw new DirectoryNotFoundException("The folder does not exist: " + source);
            if (Directory.Exists(fullTarget) || File.Exists(fullTarget))
                throw new IOException("The destination already exists: " + fullTarget);
            if (fullTarget.StartsWith(source.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new IOException("The destination folder is inside the source folder.");
            Directory.CreateDirectory(fullTarget);
            foreach (string entry in Directory.GetFileSystemEntries(source))
                Copy(entry, Path.Combine(fullTarget, Path.GetFileName(entry)));
        }
    }
}
