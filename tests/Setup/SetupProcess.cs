/*
 * Helper for the setup tests. It owns a temporary home whose install folder is created up front,
 * starts setup executables under mono with that home, and deletes the home on Dispose.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Tests.Setup
{
    /// <summary>
    /// Runs the built setup as a user does, under Mono, with HOME (and so %LOCALAPPDATA%, the
    /// desktop and the start menu) pointed at a temporary folder.
    /// </summary>
    public sealed class SetupProcess : IDisposable
    {
        public readonly string Home = Path.Combine(Path.GetTempPath(), "setup-test-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The folder under the temporary home's .local/share where the install is expected to
        /// land.
        /// </summary>
        public string InstallFolder { get { return Path.Combine(Home, ".local", "share", "product-site.example"); } }

        public string SetupExe { get { return Path.Combine(Path.GetDirectoryName(new Uri(typeof(SetupProcess).Assembly.CodeBase).LocalPath), "SetupImmersiveExplorer.exe"); } }

        public SetupProcess() { Directory.CreateDirectory(InstallFolder); }

        public int Run(string exe, string args)
        {
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false };
            psi.EnvironmentVariables["HOME"] = Home;
            // MONO_IOMAP=all makes Mono's file calls accept backslashes and ignore case in paths.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            // With both variables removed, the child falls back to folders under HOME.
            psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
            psi.EnvironmentVariables.Remove("XDG_DESKTOP_DIR");
            using (var p = Process.Start(psi))
            {
                // After 120 seconds the child is killed, and the TimeoutException carries the
                // command line.
                if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException(exe + " " + args); }
                return p.ExitCode;
            }
        }

        public string Touch(string relative)
        {
            string path = Path.Combine(Home, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, relative);
            return path;
        }

        public void Dispose()
        {
            // An IOException while deleting is swallowed; other exceptions pass through.
            try { Directory.Delete(Home, true); } catch (IOException) { }
        }
    }
}
