/*
 * Checks that the setup's install step, run inside the test process, copies the program's files
 * from the test output folder into an install folder under a temporary data home, overwriting a
 * file already there. The constructor points XDG_DATA_HOME at a fresh temporary root before each
 * test. Dispose restores the previous value and deletes the root.
 */
using System;
using System.IO;
using SetupImmersiveExplorer;
using Xunit;

namespace Tests.Explorer
{
    /// <summary>
    /// DisableParallelization keeps this collection from running beside any other, because the
    /// environment variable it changes belongs to the whole process.
    /// </summary>
    [CollectionDefinition("ExplorerSetup", DisableParallelization = true)]
    public class ExplorerSetupCollection { }

    /// <summary>
    /// The in-app Setup window's install step (SetupUtils.Install of the explorer), with
    /// %LOCALAPPDATA% (XDG_DATA_HOME under Mono) in a temporary folder, restored afterwards.
    /// </summary>
    [Collection("ExplorerSetup")]
    public sealed class SetupInstallTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "explorer-setup-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Read when the object is built, before the constructor overrides the variable. It may be
        /// null when the variable was unset.
        /// </summary>
        private readonly string oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public SetupInstallTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldDataHome);
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }

        [Fact]
        public void InstallCopiesTheProgramFilesBesideTheExeReplacingAnOlderCopy()
        {
            string programDir = Path.GetDirectoryName(typeof(SetupUtils).Assembly.Location);
            string installDir = Path.Combine(root, "product-site.example");
            Directory.CreateDirectory(installDir);
            // An older en.lang with different content, so the byte comparison below shows that
            // install overwrote it.
            File.WriteAllText(Path.Combine(installDir, "en.lang"), "OLD=old");

            SetupUtils.Install();

            // Each named file must match its copy beside the test assembly byte for byte.
            foreach (string name in new[] { "Immersive Explorer.exe", "NativeOp.dll", "TaskbarHelper.dll",
                "Microsoft.WindowsAPICodePack.Shell.dll", "TagLibSharp.dll", "ImrsvExBackground.exe", "en.lang" })
                Assert.Equal(File.ReadAllBytes(Path.Combine(programDir, name)), File.ReadAllBytes(Path.Combine(installDir, name)));
            // Only the program's own files: the rest of the folder stays behind.
            Assert.False(File.Exists(Path.Combine(installDir, "Tests.dll")));
        }
    }
}
