using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;

namespace WPFExplorer
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The start's arguments, without the exe path.
        /// </summary>
        public static string[] args;

        Mutex mutext;

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            if (mutext != null)
                mutext.ReleaseMutex();
        }

        /// <summary>
        /// A copy that neither runs from the install folder nor was set to run directly opens the
        /// Setup; every other start opens MainWindow, whose constructor loads the settings and the
        /// language itself and handles /testmode and /FirstStart.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            args = e.Args;
            // Before the first window MainWindow.instance is null, so Load stops at a missing
            // settings file; the entries then stay empty.
            WPFExplorer.MainWindow.settingsStorage.entries = new Dictionary<string, string>();
            WPFExplorer.MainWindow.settingsStorage.Load();
            if (!SetupImmersiveExplorer.SetupUtils.runsFromInstallFolder()
                && WPFExplorer.MainWindow.settingsStorage.GetValueOrDefault("InstallMode", "") != "RunDirectly"
                && !(args.Length > 0 && (args[0] == "/testmode" || args[0] == "/FirstStart")))
            {
                UI.init();
                new Setup().Show();
                return;
            }
            MainWindow w = new MainWindow();
            // /FirstStart closes the window in its constructor; the setup waits for this process.
            if (args.Length > 0 && args[0] == "/FirstStart")
                Shutdown();
            else
                w.Show();
        }

        [System.Runtime.InteropServices.DllImport("User32.dll")]
        public static extern int ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        public void checkMutex()
        {
            string applicationName = System.IO.Path.GetFileNameWithoutExtension(System.Reflection.Assembly.GetExecutingAssembly().Location);

            // A named mutex is shared across processes, so a second copy sees it already owned and
            // fails the zero-timeout wait.
            mutext = new Mutex(false, "ImmersiveExplorer");
            if (!mutext.WaitOne(0))
            {
                var processes = System.Diagnostics.Process.GetProcesses();

                for (var i = 0; i < processes.Length; ++i)
                    if (processes[i].ProcessName.StartsWith(applicationName) &&
                        (System.Diagnostics.Process.GetCurrentProcess().Id != processes[i].Id) &&
                        (processes[i].MainWindowHandle != IntPtr.Zero))
                    {
                        // Minimizing and then restoring the window of the running copy brings it
                        // back into view.
                        ShowWindowAsync(processes[i].MainWindowHandle, 6);
                        ShowWindowAsync(processes[i].MainWindowHandle, 1);
                    }
                // Cleared so the exit handler does not release a mutex this copy never acquired.
                mutext = null;
                Current.Shutdown(0);
                return;
            }
        }
    }
}
