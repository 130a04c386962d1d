/*
 * Drives the setup window through three panels: license agreement, setup options and a finished
 * panel, each shown when the previous panel's fade-out storyboard completes. The constructor
 * gathers machine details and starts check, a background thread that asks the update server
 * whether this version may proceed and only then enables the option buttons. One click handler
 * serves Install, Uninstall and Use without install and records the version and mode in the shared
 * settings. OK then creates shortcuts, pins them or copies them to the desktop, and starts the
 * installed program.
 */
using SetupImmersiveExplorer;
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace WPFExplorer
{
    /// <summary>
    /// Interaction logic for Setup.xaml
    /// </summary>
    public partial class Setup : Window
    {

        /// <summary>
        /// These three are filled once in the constructor and then read by the check thread to
        /// build its query.
        /// </summary>
        private bool isTouchSupported;
        private string pcinfos;
        private string cpuInfos;

        /// <summary>
        /// Set by the uninstall branch so that btnOK_Click closes without creating shortcuts or
        /// launching anything.
        /// </summary>
        private bool isUninstalling = false;

        public Setup()
        {
            InitializeComponent();
            // Subscribed before the steps below, so their unhandled UI-thread errors also reach
            // the handler.
            App.Current.DispatcherUnhandledException += Current_DispatcherUnhandledException;

            
            // When the file check fails, the constructor returns here and skips the panel setup,
            // machine info, update check and all texts below.
            if (!SetupUtils.checkFiles())
            {
                return;
            }

            (Application.Current as App).checkMutex();

            spAgreement.Visibility = Visibility.Visible;
            spSetupOptions.Visibility = Visibility.Collapsed;
            spInstallFinished.Visibility = Visibility.Collapsed;
            (spTitle.Resources["sbTitle"] as Storyboard).Begin();
            (spAgreement.Resources["sbAgreement"] as Storyboard).Begin();

            checkPinToTaskbarSupport();
            // Gathered before check() starts, since its thread reads these fields to build the
            // request.
            isTouchSupported = SetupUtils.supportsTouch();
            pcinfos = SetupUtils.getPCInfos();
            cpuInfos = SetupUtils.getCpuInfos();

            check();

            tbWelcome.Text = UI.getText("SETUPWELCOME");
            tbMustAccept.Text = UI.getText("SETUPWELCOMELINE1");
            tbMustAccept2.Text = UI.getText("SETUPWELCOMELINE2");
            btnAgree.Content = UI.getText("SETUPIAGREE");
            btnExit.Content = UI.getText("SETUPEXIT");
            btnOK.Content = UI.getText("OK");
            btnInstall.Content = UI.getText("SETUPINSTALL");
            btnUninstall.Content = UI.getText("SETUPUNINSTALL");
            btnNoInstall.Content = UI.getText("SETUPUSEWITHOUTINSTALL");
            // Setting Text to null clears the inline collection, so the bold line, line break and
            // description are each added once.
            tbInstallDesc.Text = null;
            TextBlock tb = new TextBlock();
            tb.Text = UI.getText("SETUPRECOMMENDED");
            tb.FontWeight = FontWeights.Bold ;
            tbInstallDesc.Inlines.Add(tb);
            tbInstallDesc.Inlines.Add(new LineBreak());
            // Translations hold line breaks as the literal text backslash-r backslash-n; Replace
            // turns that into a real CR LF pair.
            tbInstallDesc.Inlines.Add(UI.getText("SETUPINSTALLDESC").Replace("\\r\\n", "\r\n"));

            tbUninstallDesc.Text = UI.getText("SETUPUNINSTALLDESC");
            tbNoInstallDesc.Text = UI.getText("SETUPUSEWITHOUTINSTALLDESC");
            tbInstallResult.Text = UI.getText("SETUPINSTALLSUCCESSFUL");
            cbRun.Content = UI.getText("SETUPRUNNOW");

    
        }

        /// <summary>
        /// Hides and unchecks the taskbar option where pinning is unsupported; otherwise both
        /// options are enabled only when a pin verb string exists for the UI culture, and worded as
        /// desktop shortcuts when automatic pinning is unavailable. Errors are swallowed.
        /// </summary>
        private void checkPinToTaskbarSupport()
        {
            try { 
                if (!TaskbarHelper.TaskbarPinning.isOSSupported())
                {
                    cbPinToTaskbar.Visibility = Visibility.Hidden;
                    cbPinToTaskbar.IsChecked = false;
                    return;
                }
                string pinUnpinString = TaskbarHelper.TaskbarPinning.getPinUnpinString(System.Threading.Thread.CurrentThread.CurrentUICulture.Name, true);
                // When null, the checkboxes keep their state from the XAML.
                if (pinUnpinString != null)
                {
                    cbPinToTaskbar.IsEnabled = true;
                    cbPinToTaskbar.IsChecked = true;
                    cbPinCommonFoldersToTaskbar.IsEnabled = true;
                    cbPinCommonFoldersToTaskbar.IsChecked = false;
                    if (TaskbarHelper.TaskbarPinning.canAutoPinToTaskbar())
                    {
                        cbPinToTaskbar.Content = UI.getText("SETUPPINTASKBAR");
                        // The placeholder is filled with 5, the number of folder shortcuts that
                        // btnOK_Click creates.
                        cbPinCommonFoldersToTaskbar.Content = UI.getText("SETUPPINTASKBARITEMS").Replace("%nbitems%","5");
                    }
                    else
                    {
                        cbPinToTaskbar.Content = "Add a shortcut on the Desktop";
                        cbPinCommonFoldersToTaskbar.Content = "Add shortscuts to Common Folders on the Desktop";
                    }
                }
            }
            catch (Exception ex)
            {
            }
            
        }

        /// <summary>
        /// Shows an error, reports the exception, deletes the settings file so SettingsStorage.Load
        /// treats the next start as a first start, then kills the process. Report or delete errors
        /// are ignored.
        /// </summary>
        private void Current_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            System.Windows.MessageBox.Show("Sorry, we have been unable to install Immersive Explorer.\r\n\r\nPlease try to disable your Antivirus, and run \"Immersive Explorer.exe\" again.\r\n\r\nAlternatively, you can choose to run Immersive Explorer directly, by clicking on the \"Use without install\" button.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            try
            {
                VersionCheck.SendReport("Setup\r\n"+e.Exception.ToString());
                String path = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\ImmersiveExplorerSettings.conf";
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception)
            {}
            System.Diagnostics.Process.GetCurrentProcess().Kill();        
        }

        /// <summary>
        /// Disables the three option buttons and hides the options until the background thread's
        /// answer arrives on the dispatcher.
        /// </summary>
        private void check()
        {
            btnInstall.IsEnabled = false;
            btnUninstall.IsEnabled = false;
            btnNoInstall.IsEnabled = false;
            gdSetupOptions.Visibility = Visibility.Hidden;
            tbInstallOptionsMsg.Text = UI.getText("SETUPCHECKINGUPDATES").Replace("\\r\\n", "\r\n");
            Thread t = new Thread(() =>
            {
                String buf = null;
                Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                try
                {
                    // HttpWebRequest.Timeout limits getting the response to 5000 ms.
                    int timeout = 5000;
                    String culture = System.Threading.Thread.CurrentThread.CurrentCulture.Name;
                    System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("https://www.shellapp.example/updates/?product=app&version=" + v.Major + "." + v.Minor + "." + v.Build + "&osversion=" + Environment.OSVersion.Version.Major + "." + Environment.OSVersion.Version.Minor + "&culture=" + culture + "&uiculture=" + System.Threading.Thread.CurrentThread.CurrentUICulture.Name + "&touch=" + isTouchSupported.ToString() + "&computer=" + Uri.EscapeDataString(pcinfos)+"&cpu="+Uri.EscapeDataString(cpuInfos));
                    request.Timeout = timeout;
                    buf = new System.IO.StreamReader(request.GetResponse().GetResponseStream()).ReadToEnd().Trim();
                }
                catch (Exception ex)
                {
                    // A failed check counts as OK unless VersionCheck.expiresOn is already past,
                    // in which case it counts as BLOCK.
                    buf = "OK";
                    if (VersionCheck.expiresOn < DateTime.Now)
                    {
                        buf = "BLOCK";
                    }
                }
                // Only the exact trimmed reply OK proceeds; any other reply, BLOCK included, takes
                // the update prompt branch.
                if (buf == "OK")
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        btnInstall.IsEnabled = true;
                        // Uninstall is offered only when SetupUtils reports an existing
                        // installation.
                        btnUninstall.IsEnabled = SetupUtils.IsInstalled();
                        btnNoInstall.IsEnabled = true;
                        gdSetupOptions.Visibility = Visibility.Visible;
                        tbInstallOptionsMsg.Text = UI.getText("SETUPCHOICEMESSAGE");
                    }));
                }
                else
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        // Either answer closes the setup window; Yes first opens the download page
                        // tagged with the current version.
                        if (System.Windows.MessageBox.Show(this, VersionCheck.updateText, "Update available", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                        {
                            Utils.OpenWebBrowser("https://www.shellapp.example/?src=v" + v.Major + "." + v.Minor + "." + v.Build);
                            Close();
                        }
                        else
                        {
                            Close();
                        }
                    }));
                }
            }) {IsBackground = true};
            t.Start();
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            // Opens the license page tagged with src=setup and the current Major.Minor.Build.
            Utils.OpenWebBrowser("https://www.shellapp.example/license/?src=setup&version="+v.Major+"."+v.Minor+"."+v.Build);

        }

        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnAgree_Click(object sender, RoutedEventArgs e)
        {
            Storyboard sbOut = spAgreement.Resources["sbAgreementOut"] as Storyboard;
            // Completed is attached before Begin, so the panel swap happens only after the
            // fade-out has finished.
            sbOut.Completed += sbAgreementOut_Completed;
            sbOut.Begin();

        }


        void sbAgreementOut_Completed(object sender, EventArgs e)
        {
            spAgreement.Visibility = Visibility.Collapsed;
            spSetupOptions.Visibility = Visibility.Visible;
            (spSetupOptions.Resources["sbSetupOptions"] as Storyboard).Begin();

        }

        /// <summary>
        /// Shared by btnInstall, btnUninstall and btnNoInstall, which are told apart by sender.
        /// </summary>
        private void btnInstall_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Errors from checkProcesses are ignored, so setup continues either way.
                SetupUtils.checkProcesses();
            }
            catch (Exception ex)
            {}
            Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            // Written for all three buttons, but saved to disk only in the install and
            // run-directly branches.
            MainWindow.settingsStorage.entries["Version"] = v.Major+"."+v.Minor+ "." + v.Build;
            
            // Run directly: saves settings, closes this window and starts this same executable
            // again with UseShellExecute off.
            if (sender == btnNoInstall)
            {
                spSetupOptions.Visibility = Visibility.Collapsed;
                MainWindow.settingsStorage.entries["InstallMode"] = "RunDirectly";
                MainWindow.settingsStorage.entries["LightMode"] = SetupUtils.shouldRunInLightMode() ? "True" : "False";
                MainWindow.settingsStorage.Save();
                // The settings file is already saved when the new process starts, so that process
                // can read the InstallMode just written.
                Close();
                System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
                psi.UseShellExecute = false;
                System.Diagnostics.Process.Start(psi);
            }
            else
            {

                Storyboard sbOut = spSetupOptions.Resources["sbSetupOptionsOut"] as Storyboard;
                // The lambda captures sender, so after the fade-out it acts for the button that
                // was clicked.
                sbOut.Completed += (object s, EventArgs ea) =>
                {
                    spSetupOptions.Visibility = Visibility.Collapsed;
                    if (sender == btnInstall)
                    {
                        MainWindow.settingsStorage.entries["LightMode"] = SetupUtils.shouldRunInLightMode() ? "True" : "False";
                        MainWindow.settingsStorage.Save();
                        // Install runs on the UI thread inside the storyboard callback, so the
                        // finished panel appears only after it returns.
                        SetupUtils.Install();
                    }
                    else if (sender == btnUninstall)
                    {
                        isUninstalling = true;
                        SetupUtils.Uninstall();
                        // The run and pin options are hidden and unchecked, leaving nothing for
                        // btnOK to act on after an uninstall.
                        cbRun.Visibility = Visibility.Collapsed;
                        cbRun.IsChecked = false;
                        cbPinToTaskbar.Visibility = Visibility.Collapsed;
                        cbPinToTaskbar.IsChecked = false;
                        cbPinCommonFoldersToTaskbar.Visibility = Visibility.Collapsed;
                        cbPinCommonFoldersToTaskbar.IsChecked = false;
                        tbInstallResult.Text = UI.getText("SETUPUNINSTALLSUCCESSFUL");
                    }
                    spInstallFinished.Visibility = Visibility.Visible;
                    (spInstallFinished.Resources["sbInstallFinished"] as Storyboard).Begin();
                };
                sbOut.Begin();
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Close comes first; the rest of this handler still runs after the window has closed.
            Close();
            if (isUninstalling)
                return;

            // The install folder under LocalApplicationData, which launch also uses to find the
            // executable.
            String installDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\product-site.example";
            Directory.CreateDirectory(installDir + "\\shortcuts");
            // This copy is made outside the try below, so a failure here is not caught locally and
            // reaches the dispatcher handler.
            SetupUtils.FileCopy(SetupUtils.StartShortcut, installDir + "\\shortcuts\\Immersive Explorer.lnk");
            if (cbPinToTaskbar.IsChecked.Value)
            {
                if(TaskbarHelper.TaskbarPinning.canAutoPinToTaskbar())
                {
                    TaskbarHelper.TaskbarPinning.pinToTaskbar(SetupUtils.StartShortcut);
                }
                else
                {
                    SetupUtils.FileCopy(SetupUtils.StartShortcut, SetupUtils.DesktopShortcut);
                }
            }
           
            
            try
            {
                string icons = installDir + "\\icons.dll";
                // Each folder shortcut takes an icon from icons.dll, such as icons.dll,-102 for
                // Documents, where a negative number selects an icon by resource ID.
                string docShortcut = SetupUtils.createShortcuts("Documents", icons+",-102");
                string picShortcut = SetupUtils.createShortcuts("Pictures", icons + ",-103");
                string musicShortcut = SetupUtils.createShortcuts("Music", icons + ",-104");
                string videosShortcut = SetupUtils.createShortcuts("Videos", icons + ",-105");
                string downloadsShortcut = SetupUtils.createShortcuts("Downloads", icons + ",-106");
                
                // The five shortcuts above are created even when this option is off.
                if (cbPinCommonFoldersToTaskbar.IsChecked.Value)
                {

                    if (TaskbarHelper.TaskbarPinning.canAutoPinToTaskbar())
                    {
                        TaskbarHelper.TaskbarPinning.pinToTaskbar(docShortcut);
                        TaskbarHelper.TaskbarPinning.pinToTaskbar(picShortcut);
                        TaskbarHelper.TaskbarPinning.pinToTaskbar(musicShortcut);
                        TaskbarHelper.TaskbarPinning.pinToTaskbar(videosShortcut);
                        TaskbarHelper.TaskbarPinning.pinToTaskbar(downloadsShortcut);
                        // When pinning automatically, launch runs only after all five pins.
                        launch();

                        
                    }
                    else
                    {
                        // On the desktop path the program starts first, then each shortcut is
                        // copied one second apart, which blocks the UI thread for about five
                        // seconds.
                        launch();
                        int sleepDelay = 1000;
                        System.Threading.Thread.Sleep(sleepDelay);
                        SetupUtils.copyShortcutToDesktop(docShortcut);
                        System.Threading.Thread.Sleep(sleepDelay);
                        SetupUtils.copyShortcutToDesktop(picShortcut);
                        System.Threading.Thread.Sleep(sleepDelay);
                        SetupUtils.copyShortcutToDesktop(musicShortcut);
                        System.Threading.Thread.Sleep(sleepDelay);
                        SetupUtils.copyShortcutToDesktop(videosShortcut);
                        System.Threading.Thread.Sleep(sleepDelay);
                        SetupUtils.copyShortcutToDesktop(downloadsShortcut);
                    }
                }
                else
                {
                    launch();
                }
            }
            catch (Exception ex)
            {
                // The folder shortcuts or the pinning failed: the user is told, and the program
                // still starts.
                System.Windows.MessageBox.Show(ex.Message, "", MessageBoxButton.OK, MessageBoxImage.Warning);
                launch();
            }
            
        }

        /// <summary>
        /// Starts the installed executable only when cbRun is checked; a start failure is shown and
        /// not rethrown.
        /// </summary>
        private void launch()
        {
            if (cbRun.IsChecked.Value)
            {
                try { 
                    System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\product-site.example" + @"\Immersive Explorer.exe");
                    psi.UseShellExecute = false;
                    System.Diagnostics.Process.Start(psi);
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(ex.Message, "", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }
    }
}
