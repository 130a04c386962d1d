using System;
using System.IO;
using Xunit;

namespace Tests.Setup
{
    public class InstallTests
    {
        [Fact]
        public void InstallUnpacksTheProgramsAndCopiesTheConfFilesBesideTheSetup()
        {
            using (var setup = new SetupProcess())
            {
                // The setup, with the two .conf files beside it, in a folder of its own.
                string setupDir = Path.Combine(setup.Home, "setup");
                Directory.CreateDirectory(setupDir);
                string built = Path.GetDirectoryName(setup.SetupExe);
                foreach (string f in Directory.GetFiles(built, "*.dll"))
                    File.Copy(f, Path.Combine(setupDir, Path.GetFileName(f)));
                File.Copy(setup.SetupExe, Path.Combine(setupDir, "SetupImmersiveExplorer.exe"));
                File.WriteAllText(Path.Combine(setupDir, "ImmersiveExplorerSettings.conf"), "InstallMode=Installed\n");
                File.WriteAllText(Path.Combine(setupDir, "ImmersiveExplorerFavoriteFolders.conf"), "/tmp/fav\n");

                // Mono maps the backslashes of file paths but not of the program that a process
                // starts: the installed exe is also reachable under the path as Windows writes it.
                string installed = Path.Combine(setup.InstallFolder, "Immersive Explorer.exe");
                Symlink(installed, Path.Combine(setup.Home, ".local", "share\\product-site.example\\Immersive Explorer.exe"));

                Assert.Equal(0, setup.Run(Path.Combine(setupDir, "SetupImmersiveExplorer.exe"), "/install"));

                foreach (string name in new[] { "Immersive Explorer.exe", "Immersive Explorer Optimizer.exe",
                    "NativeOp.dll", "TaskbarHelper.dll", "Microsoft.WindowsAPICodePack.Shell.dll", "TagLibSharp.dll",
                    "ImrsvExBackground.exe", "en.lang" })
                    Assert.True(File.Exists(Path.Combine(setup.InstallFolder, name)), name);
                Assert.Equal("InstallMode=Installed\n", File.ReadAllText(Path.Combine(setup.InstallFolder, "ImmersiveExplorerSettings.conf")));
                Assert.Equal("/tmp/fav\n", File.ReadAllText(Path.Combine(setup.InstallFolder, "ImmersiveExplorerFavoriteFolders.conf")));

                // What was installed is what uninstall removes.
                Assert.Equal(0, setup.Run(setup.SetupExe, "/uninstall"));
                Assert.False(Directory.Exists(setup.InstallFolder));
            }
        }

        static void Symlink(string target, string link)
        {
            var ln = System.Diagnostics.Process.Start("ln", "-s \"" + target + "\" \"" + link + "\"");
            ln.WaitForExit();
        }
    }
}
