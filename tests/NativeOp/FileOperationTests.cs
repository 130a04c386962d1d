/*
 * Exercises NativeOp's FileOperation with deletes to the trash, permanent deletes, copies, moves
 * and renames. Each operation is queued and then carried out by PerformOperations, inside a
 * temporary root made for each test. XDG_DATA_HOME points at root/data, so the trash lands under
 * root/data/Trash and is removed with everything else in Dispose, which also restores the previous
 * value. Touch writes each file's relative path as its content, so a file found elsewhere
 * afterwards shows where it came from.
 */
using System;
using System.IO;
using System.Linq;
using NativeOp;
using Xunit;

namespace Tests.NativeOp
{
    [CollectionDefinition("NativeOp", DisableParallelization = true)]
    public class NativeOpCollection { }

    /// <summary>
    /// Drives FileOperation as MainWindow (delete, copy, move) and RenameDialog (rename) do, in a
    /// temporary folder that also holds the trash (XDG_DATA_HOME, restored afterwards).
    /// </summary>
    [Collection("NativeOp")]
    public sealed class FileOperationTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "nativeop-test-" + Guid.NewGuid().ToString("N"));
        private readonly string oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public FileOperationTests()
        {
            Directory.CreateDirectory(root);
            // The trash location follows from this: root/data/Trash, with files and info
            // subfolders as the assertions below read them.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldDataHome);
            Directory.Delete(root, true);
        }

        private string Touch(string relative)
        {
            // Missing parent folders are created first, and the full path is returned.
            string path = Path.Combine(root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, relative);
            return path;
        }

        /// <summary>MainWindow.setSelectionToFSOperation.</summary>
        private static EnumShellItems Selection(params string[] paths)
        {
            // Each path becomes a shell item. CreateShellItemObject throws FileNotFoundException
            // for a path that does not exist, as the last test checks.
            var items = new EnumShellItems(paths.Length);
            foreach (string p in paths)
                items.addItem(FileOperation.CreateShellItemObject(p));
            return items;
        }

        private static void Delete(EnumShellItems items, bool permanent)
        {
            using (FileOperation fo = new FileOperation())
            {
                // Queuing alone deletes nothing; the items go only at PerformOperations.
                fo.DeleteItems(items, permanent);
                fo.PerformOperations();
            }
        }

        [Fact]
        public void DeleteSendsFilesAndFoldersToTheTrashUnlessPermanent()
        {
            string file = Touch("src/a.txt");
            string folder = Path.GetDirectoryName(Touch("src/d/inner.txt"));
            string again = Touch("other/a.txt");
            string gone = Touch("src/b.txt");
            string trash = Path.Combine(root, "data", "Trash");

            // Two files named a.txt are sent to the trash one after the other. The second lands as
            // a.txt.2 instead of replacing the first.
            Delete(Selection(file, folder), false);
            Delete(Selection(again), false);
            // Permanent delete: b.txt must not turn up in the trash.
            Delete(Selection(gone), true);

            Assert.False(File.Exists(file) || Directory.Exists(folder) || File.Exists(again) || File.Exists(gone));
            Assert.Equal("src/a.txt", File.ReadAllText(Path.Combine(trash, "files", "a.txt")));
            Assert.Equal("other/a.txt", File.ReadAllText(Path.Combine(trash, "files", "a.txt.2")));
            Assert.True(File.Exists(Path.Combine(trash, "files", "d", "inner.txt")));
            // The info file records the original full path on a line of its own ending with a
            // newline.
            Assert.Contains("Path=" + file + "\n", File.ReadAllText(Path.Combine(trash, "info", "a.txt.trashinfo")));
            Assert.False(File.Exists(Path.Combine(trash, "files", "b.txt")));
        }

        [Fact]
        public void CopyKeepsTheSourceAndMoveTakesItWithFolderContents()
        {
            string folder = Path.GetDirectoryName(Touch("src/d/sub/deep.txt"));
            // Moves up from src/d/sub to src/d, so the item copied and moved is the folder d
            // together with its nested folder sub.
            folder = Path.GetDirectoryName(folder);
            string file = Touch("src/f.txt");
            string copyDest = Path.Combine(root, "copies");
            string moveDest = Path.Combine(root, "moved");
            Directory.CreateDirectory(copyDest);
            Directory.CreateDirectory(moveDest);

            // A fresh FileOperation is used for each batch; each one is filled and performed once.
            FileOperation fo = new FileOperation();
            fo.CopyItems(Selection(folder, file), copyDest);
            fo.PerformOperations();
            Assert.Equal("src/d/sub/deep.txt", File.ReadAllText(Path.Combine(copyDest, "d", "sub", "deep.txt")));
            Assert.Equal("src/f.txt", File.ReadAllText(Path.Combine(copyDest, "f.txt")));
            // Copying leaves both sources in place.
            Assert.True(File.Exists(Path.Combine(folder, "sub", "deep.txt")) && File.Exists(file));

            fo = new FileOperation();
            fo.MoveItems(Selection(folder, file), moveDest);
            fo.PerformOperations();
            Assert.Equal("src/d/sub/deep.txt", File.ReadAllText(Path.Combine(moveDest, "d", "sub", "deep.txt")));
            Assert.True(File.Exists(Path.Combine(moveDest, "f.txt")));
            // Moving removes the sources, including the folder with its nested contents.
            Assert.False(Directory.Exists(folder) || File.Exists(file));
        }

        [Fact]
        public void RenameRenamesFilesAndFoldersInPlace()
        {
            string file = Touch("src/old.txt");
            string folder = Path.GetDirectoryName(Touch("src/oldfolder/x.txt"));
            string photos = Path.GetDirectoryName(Touch("src/photos/y.txt"));

            using (var fo = new FileOperation())
            {
                // RenameItem takes a bare new name, not a path; the item stays in its folder.
                fo.RenameItem(file, "new.txt");
                fo.RenameItem(folder, "newfolder");
                // This rename changes only the letter case.
                fo.RenameItem(photos, "Photos");
                fo.PerformOperations();
            }

            Assert.Equal("src/old.txt", File.ReadAllText(Path.Combine(root, "src", "new.txt")));
            Assert.True(File.Exists(Path.Combine(root, "src", "newfolder", "x.txt")));
            Assert.False(File.Exists(file) || Directory.Exists(folder));
            // Only in case: the folder ends with the new name and its contents, and nothing else is left.
            Assert.Equal(new[] { "Photos", "newfolder" }, Directory.GetDirectories(Path.Combine(root, "src")).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            Assert.True(File.Exists(Path.Combine(root, "src", "Photos", "y.txt")));
        }

        [Fact]
        public void FailuresThrowForTheCallersToShowAndChangeNothing()
        {
            string file = Touch("src/a.txt");
            string taken = Touch("src/b.txt");
            string folder = Path.GetDirectoryName(Touch("src/d/x.txt"));
            string dest = Path.GetDirectoryName(Touch("dest/a.txt"));

            Assert.Throws<FileNotFoundException>(() => FileOperation.CreateShellItemObject(Path.Combine(root, "missing.txt")));

            using (var fo = new FileOperation())
            {
                // Renaming onto a name that is taken throws IOException at PerformOperations, not
                // when queued. Both files keep their content.
                fo.RenameItem(file, "b.txt");
                Assert.Throws<IOException>(() => fo.PerformOperations());
            }
            Assert.Equal("src/b.txt", File.ReadAllText(taken));
            Assert.True(File.Exists(file));

            FileOperation copy = new FileOperation();
            copy.CopyItems(Selection(file), dest);
            // Copying onto an existing a.txt in dest throws and leaves the destination's content
            // unchanged.
            Assert.Throws<IOException>(() => copy.PerformOperations());
            Assert.Equal("dest/a.txt", File.ReadAllText(Path.Combine(dest, "a.txt")));

            copy = new FileOperation();
            // Copying a folder into itself throws and creates no nested d.
            copy.CopyItems(Selection(folder), folder);
            Assert.Throws<IOException>(() => copy.PerformOperations());
            Assert.False(Directory.Exists(Path.Combine(folder, "d")));
        }
    }
}
