using System;
using System.IO;
using System.Threading;
using WPFExplorer.FS;
using Xunit;

namespace Tests.Explorer
{
    public class FolderWatcherTests
    {
        // FSNavigator watches the folder on screen and refreshes it on Changed.
        [Fact]
        public void AChangeIsRaisedOnceAndAgainAfterWatchingAnotherFolder()
        {
            string a = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "watch-a-" + Guid.NewGuid().ToString("N"))).FullName;
            string b = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "watch-b-" + Guid.NewGuid().ToString("N"))).FullName;
            var watcher = new FSWatcher();
            int raised = 0;
            watcher.Changed += () => Interlocked.Increment(ref raised);
            try
            {
                watcher.watchFolder(a);
                File.WriteAllText(Path.Combine(a, "new.txt"), "x");
                // Raised once the folder has settled, then not again without a new change (the
                // next raise could come 10 s after the first).
                Thread.Sleep(16000);
                Assert.Equal(1, raised);

                watcher.stopWatching();
                watcher.watchFolder(b);
                File.WriteAllText(Path.Combine(b, "new.txt"), "x");
                for (int i = 0; i < 100 && raised < 2; i++) Thread.Sleep(100);
                Assert.Equal(2, raised);
            }
            finally
            {
                watcher.stopWatching();
                Directory.Delete(a, true);
                Directory.Delete(b, true);
            }
        }
    }
}
