/*
 * A single button runs the framework's ngen.exe with the update argument, asking for elevation. A
 * background thread checks the process once a second and posts the elapsed time to the UI through
 * the Dispatcher until the process exits. The exit flag then turns the same button into an Exit
 * button. On load, a date check may offer a download page and close the window.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace StartupOptimizer
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public static readonly DateTime expiresOn = new DateTime(2014, 1, 10);
        public static readonly string updateText = "This beta version has expired. Do you want to download the latest version from http://www.product-downloads.example ?";

        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Written only inside Dispatcher.Invoke, so on the UI thread; once true, the next click
        /// shuts the application down instead of starting ngen again.
        /// </summary>
        bool exit;

        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            if (exit)
            {
                Application.Current.Shutdown();
                return;
            }

            // Disabled so a second ngen cannot start while one runs; it is enabled again only
            // after a failed start or on completion.
            btnStart.IsEnabled = false;
            string sWindowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            bool is64BitProcess = Environment.Is64BitProcess;

            // A 64-bit process picks the Framework64 folder, e.g.
            // C:\Windows\Microsoft.NET\Framework64\v4.0.30319\ngen.exe; a 32-bit process uses
            // Framework.
            string ngenPath = sWindowsDir + @"\Microsoft.NET\Framework" + (is64BitProcess ? "64" : "") + @"\v4.0.30319\ngen.exe";

            var psi = new System.Diagnostics.ProcessStartInfo(ngenPath, "update");
            // The runas verb asks for elevation through shell execution; refusing the prompt makes
            // Process.Start throw, which lands in the outer catch.
            psi.Verb = "runas";
            psi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Minimized;            

            try
            {
                System.Diagnostics.Process process = System.Diagnostics.Process.Start(psi);

                ThreadStart ts = delegate()
                {
                    this.Dispatcher.Invoke(new Action(() => { pb.IsIndeterminate = true; }));

                    try
                    {
                        DateTime dStarted = DateTime.Now;
                        while (!process.HasExited)
                        {
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                // The mm\:ss format shows only the minutes component of the
                                // elapsed span, e.g. 75 seconds gives 01:15, and 3675 seconds also
                                // gives 01:15.
                                tbTime.Text = (DateTime.Now - dStarted).ToString(@"mm\:ss");
                            }));

                            Thread.Sleep(1000);
                        }

                        // Runs once the process has exited, whatever its exit code.
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            exit = true;
                            btnStart.Content = "Exit";
                            btnStart.IsEnabled = true;
                            pb.IsIndeterminate = false;
                            MessageBox.Show(this, "Operation complete", "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        }));
                    }
                    catch (System.ComponentModel.Win32Exception ex)
                    {
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            MessageBox.Show("Error : " + ex.ToString());
                        }));
                    }
                };

                Thread thread = new Thread(ts);
                // A background thread ends with the window instead of keeping the process alive.
                thread.IsBackground = true;
                thread.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                // The start failed, e.g. the elevation prompt was cancelled: it can be tried again.
                btnStart.IsEnabled = true;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Compares local time; on or after the expiry date the user is offered the download
            // page, and the window closes whatever the answer.
            if (DateTime.Now >= expiresOn)
            {
                if (MessageBox.Show(this, updateText, "Update available", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    string targetURL = @"http://www.product-downloads.example/?src=ImmersiveExplorerPerfTool";

                    System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo(targetURL);
                    // Starting a URL through shell execution opens it with the default browser.
                    System.Diagnostics.Process.Start(psi);
                }
                Close();
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
        }
    }
}
