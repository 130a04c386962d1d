/*
 * Keeps one instance running. Startup tries to take a named mutex without waiting. If another
 * instance holds it, startup sends two ShowWindowAsync commands to the main window of every other
 * process whose name starts with this executable's file name, then shuts down. Exit releases the
 * mutex only when this instance owns it.
 */
using System;
using System.Threading;
using System.Windows;

namespace StartupOptimizer
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        Mutex mutext;

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            if (mutext != null)
                mutext.ReleaseMutex();
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            checkMutex();
        }

        [System.Runtime.InteropServices.DllImport("User32.dll")]
        public static extern int ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        public void checkMutex()
        {
            string applicationName = System.IO.Path.GetFileNameWithoutExtension(System.Reflection.Assembly.GetExecutingAssembly().Location);

            // The mutex name is fixed, and applicationName is used only to match process names.
            mutext = new Mutex(false, "ImmersiveExplorerOptimizer");
            if (!mutext.WaitOne(0))
            {
                var processes = System.Diagnostics.Process.GetProcesses();

                for(var i = 0; i < processes.Length; ++i)
                    if (processes[i].ProcessName.StartsWith(applicationName) &&
                        (System.Diagnostics.Process.GetCurrentProcess().Id != processes[i].Id) &&
                        (processes[i].MainWindowHandle != IntPtr.Zero))
                    {
                        ShowWindowAsync(processes[i].MainWindowHandle, 6);
                        ShowWindowAsync(processes[i].MainWindowHandle, 1);
                    }
                // Cleared so Application_Exit does not call ReleaseMutex on a mutex this instance
                // never acquired.
                mutext = null;
                Current.Shutdown(0);
                return;
            }
        }
    }
}
