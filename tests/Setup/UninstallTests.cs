/*
 * Runs setup with /uninstall over a set of paths, then checks that each listed path is gone and
 * that an unlisted file in the same directory remains.
 */
using System.IO;
using Xunit;

namespace Tests.Setup
{
    public class UninstallTests
    {
        [Fact]
        public void UninstallRemovesTheInstalledFilesFavoritesAndShortcutsAndLeavesOtherFiles()
        {
            using (var setup = new SetupProcess())
            {
                string dir = ".local/share/product-site.example/";
                string[] removed =
                {
                    setup.Touch(dir + "Immersive Explorer.exe"),
                    setup.Touch(dir + "NativeOp.dll"),
                    setup.Touch(dir + "en.lang"),
                    setup.Touch(dir + "Immersive Explorer Optimizer.exe"),
                    setup.Touch(dir + "ImmersiveExplorerFavoriteFolders.conf"),
                    setup.Touch(dir + "shortcuts/Immersive Explorer.lnk"),
                    setup.Touch(dir + "shortcuts/Immersive Explorer - Music.lnk"),
                    setup.Touch("Desktop/Immersive Explorer.lnk"),
                    setup.Touch("Desktop/Immersive Explorer - Pictures.lnk"),
                };
                // This file must survive, so the test fails if the uninstall deletes the whole
                // directory.
                string kept = setup.Touch(dir + "notes.txt");

                // An exit code other than zero fails here, before the file checks run.
                Assert.Equal(0, setup.Run(setup.SetupExe, "/uninstall"));

                foreach (string path in removed)
                    Assert.False(File.Exists(path), path);
                Assert.True(File.Exists(kept));
            }
        }
    }
}
