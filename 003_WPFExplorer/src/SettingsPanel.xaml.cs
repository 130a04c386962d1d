/*
 * Builds the settings screen: it fills a category list whose index picks which panel is shown,
 * loads each stored setting into its checkbox or radio button, and writes them all back when OK is
 * pressed. The constructor reads values from MainWindow.settingsStorage with defaults and hides
 * the main screen. btnOK_Click encodes the controls back into the same string values, saves,
 * reloads the main window's settings and raises Close. The language list merges installed
 * languages with a remote list fetched on a background thread. A license key box refreshes the
 * edition label as the user types.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace WPFExplorer
{
    public partial class SettingsPanel : UserControl
    {
        public SettingsPanel()
        {
            InitializeComponent();
            // The order of these six items fixes their indices, which lbSettings_SelectionChanged
            // maps to panels: 0 About, 1 Language, 2 the general panel, 3 image viewer, 4 default
            // programs, 5 performance.
            lbSettings.Items.Add(UI.getText("ABOUT"));
            lbSettings.Items.Add(UI.getText("LANGUAGE"));
            lbSettings.Items.Add(UI.getText("PERSONALIZATION"));
            lbSettings.Items.Add(UI.getText("IMAGEVIEWER"));
            lbSettings.Items.Add(UI.getText("DEFAULTPROGRAMS"));
            lbSettings.Items.Add(UI.getText("PERFORMANCE"));
            tbrestartrequired.Text = "* " + UI.getText("RESTARTREQUIRED");
            tbrestartrequired2.Text = "* " + UI.getText("RESTARTREQUIRED");
            var ver = Assembly.GetExecutingAssembly().GetName().Version;
            // Shows Major.Minor.Build plus the process bitness; for example, version 2.1.5 in a
            // 64-bit process reads "Version 2.1.5 - 64 bit".
            tbVersion.Text = "Version " + ver.Major + "." + ver.Minor + "." + ver.Build + " - " + (Environment.Is64BitProcess ? "64 bit" : "32 bit");

            // Passing true hides the key entry fields at once when the edition is already premium.
            premiumRefresh(true);

            /* Locales */
            tbImageViewer.Text = UI.getText("IMAGEVIEWER");
            tbMouseWheel.Text = UI.getText("MOUSEWHEELBEHAVIOR") + " :";
            rbMouseWheelBoth.Content = UI.getText("SWITCHZOOMCONTEXT");
            rbMouseWheelSwitch.Content = UI.getText("SWITCHBEHAVIOR");
            rbMouseWheelZoom.Content = UI.getText("ZOOMBEHAVIOR");
            tbUseExifThumbnails.Text = UI.getText("THUMBNAILLOADMODE") + " :";
            rbUseExifThumbnails.Content = UI.getText("USEEXIFDATA");
            rbNotUseExifThumbnails.Content = UI.getText("EXTRACTTHUMBNAILS");
            tbAbout.Text = UI.getText("ABOUT");
            tbBackgroundWallpaper.Text = UI.getText("BACKGROUNDWALLPAPER");
            cbWallpaper.Content = UI.getText("DISPLAYWALLPAPER");
            cbWallpaperAnimate.Content = UI.getText("ANIMATEWALLPAPER");
            tbDefaultPrograms.Text = UI.getText("DEFAULTPROGRAMS");
            tbPerformance.Text = UI.getText("PERFORMANCE");
            tbPersonalizeColor.Text = UI.getText("BACKGROUNDCOLOR");
            rbPicturesViewer.Content = rbVideosViewer.Content = UI.getText("OPENBUILTINVIEWER");
            rbAudioViewer.Content = UI.getText("OPENBUILTINPLAYER");
            rbAudioExternal.Content = rbPicturesExternal.Content = rbVideosExternal.Content = UI.getText("OPENEXTERNALAPP");
            rbCustomWallpaper.Content = UI.getText("USECUSTOMWALLPAPER");
            tbCustomWallpaperHelp.Text = UI.getText("CUSTOMWALLPAPERHELP");
            rbDesktopWallpaper.Content = UI.getText("USEDESKTOPWALLPAPER");
            rbBingPicture.Content = UI.getText("USEBINGWALLPAPER");
            rbColorAuto.Content = UI.getText("BACKGROUNDCOLORAUTO");
            rbColorBlack.Content = UI.getText("BACKGROUNDCOLORBLACK");
            rbColorWhite.Content = UI.getText("BACKGROUNDCOLORWHITE");
            btnRunOptimizer.Content = UI.getText("RUNOPTIMIZER");
            tbAudio.Text = UI.getText("AUDIO");
            tbPictures.Text = UI.getText("PICTURES");
            tbVideos.Text = UI.getText("VIDEOS");
            tbPerformanceAdviceTool.Text = UI.getText("PERFORMANCEADVICETOOL");
            tbPerformanceAdviceDisable.Text = UI.getText("PERFORMANCEADVICEDISABLE");
            cbDisplaySubfolderCount.Content = UI.getText("DISPLAYSUBFOLDERSCOUNT") + " *";

            // Opens on the About category.
            lbSettings.SelectedIndex = 0;
            // The main screen and its settings button stay hidden while this panel is open; the
            // Cancel and OK handlers make mainScreen visible again.
            MainWindow.instance.btnSettings.Visibility = Visibility.Collapsed;
            MainWindow.instance.mainScreen.Visibility = Visibility.Collapsed;

            tbTitle.Text = UI.getText("SETTINGS").ToUpper();
            lbName.Text = UI.getText("LANGUAGE") + " *";
            btnClose.Content = UI.getText("CANCEL");
            btnOK.Content = UI.getText("OK");

            // The translator credit appears only when the loaded language gives a non-blank
            // TRANSLATORNAME; otherwise both credit lines are collapsed.
            if (UI.getText("TRANSLATORNAME").Trim() != "")
            {
                tbTranslatedBy.Text = "Translated by " + UI.getText("TRANSLATORNAME");
                tbTranslatorWebsite.Text = UI.getText("TRANSLATORWEBSITE");
            }
            else
            {
                tbTranslatedBy.Visibility = Visibility.Collapsed;
                tbTranslatorWebsite.Visibility = Visibility.Collapsed;
            }
            foreach(LanguageListBoxItem lbi in UI.listInstalledLanguages())
            {
                if(lbi.Code == "en") {
                    // The installed "en" entry is always labelled "English", whatever name the
                    // list supplied.
                    lbi.FullName = "English";
                }
                lbLanguages.Items.Add(lbi);
                // A stored Language setting takes priority when choosing the selection; only when
                // the key is absent does the currently loaded language file decide.
                if(MainWindow.settingsStorage.entries.Keys.Contains("Language"))
                {
                    if(MainWindow.settingsStorage.entries["Language"] == lbi.Code)
                    {
                        lbLanguages.SelectedItem = lbi;
                    }
                }
                else if (UI.loadedLanguageFile == lbi.Code) {
                    lbLanguages.SelectedItem = lbi;
                }
            }
           
            // Merges whatever remote list is already cached; when none is cached yet, the thread
            // below fetches it and merges again.
            updateList();

            if (LanguageUtils.languageList == null)
            {
                status.Text = UI.getText("DOWNLOADINGLIST");
                // The download runs off the UI thread so the panel stays responsive, and each
                // control update goes through Dispatcher.Invoke because WPF controls may only be
                // touched from the thread that owns them.
                Thread t = new Thread(() =>
                {
                    // On failure the status asks the user to connect and the list keeps only the
                    // installed languages.
                    if (!LanguageUtils.getLanguageList())
                    {
                        Dispatcher.Invoke(() =>
                        {
                            status.Text = UI.getText("CONNECTDOWNLOADLANGUAGES");
                        });
                        return;
                    }
                    Dispatcher.Invoke(() =>
                    {
                        updateList();
                        status.Text = "";
                    });
                });
                t.Start();
            }
            // The checkbox shows the inverse of LightMode: a missing or false LightMode leaves
            // "display subfolder count" checked.
            cbDisplaySubfolderCount.IsChecked = !MainWindow.settingsStorage.GetValueOrDefaultAsBool("LightMode", false);
            cbWallpaper.IsChecked = MainWindow.settingsStorage.GetValueOrDefaultAsBool("DisplayWallpaper", false);
            cbWallpaperAnimate.IsChecked = MainWindow.settingsStorage.GetValueOrDefaultAsBool("AnimateWallpaper", true);
            
            var openconfirm = MainWindow.settingsStorage.GetValueOrDefault("OpenConfirm", "AskTouch");
            // Only the three known values check a button; any other stored value leaves all three
            // confirmation buttons unchecked.
            if (openconfirm == "AskTouch")
            {
                rbConfirmTouch.IsChecked = true;
            }
            else if (openconfirm == "NeverAsk")
            {
                rbConfirmNever.IsChecked = true;
            }
            else if (openconfirm == "AlwaysAsk")
            {
                rbConfirmAlways.IsChecked = true;
            }
            // Each media type defaults to the built-in viewer or player when its key is absent.
            if (MainWindow.settingsStorage.GetValueOrDefaultAsBool("UseNativeViewerAudio", true))
            {
                rbAudioViewer.IsChecked = true;
            }
            else
            {
                rbAudioExternal.IsChecked = true;
            }
            if (MainWindow.settingsStorage.GetValueOrDefaultAsBool("UseNativeViewerPictures", true))
            {
                rbPicturesViewer.IsChecked = true;
            }
            else
            {
                rbPicturesExternal.IsChecked = true;
            }
            if (MainWindow.settingsStorage.GetValueOrDefaultAsBool("UseNativeViewerVideos", true))
            {
                rbVideosViewer.IsChecked = true;
            }
            else
            {
                rbVideosExternal.IsChecked = true;
            }
            var mwb = MainWindow.settingsStorage.GetValueOrDefault("MouseWheelBehavior", "Both");
            // As with OpenConfirm, an unknown stored value leaves no mouse wheel button checked.
            if (mwb == "Both")
            {
                rbMouseWheelBoth.IsChecked = true;
            }
            else if (mwb == "Zoom")
            {
                rbMouseWheelZoom.IsChecked = true;
            }
            else if (mwb == "Switch")
            {
                rbMouseWheelSwitch.IsChecked = true;
            }
            if(MainWindow.settingsStorage.GetValueOrDefaultAsBool("UseExifThumbnails", false))
            {
                rbUseExifThumbnails.IsChecked = true;
            }
            else
            {
                rbNotUseExifThumbnails.IsChecked = true;
            }
            var ws = MainWindow.settingsStorage.GetValueOrDefault("WallpaperType", "Custom");
            // Unlike the checks above, any value other than Desktop or Bing falls back to the
            // custom wallpaper option.
            if (ws == "Desktop")
            {
                rbDesktopWallpaper.IsChecked = true;
            }
            else if (ws == "Bing")
            {
                rbBingPicture.IsChecked = true;
            }
            else
            {
                rbCustomWallpaper.IsChecked = true;
            }
            var bg = MainWindow.settingsStorage.GetValueOrDefault("BackgroundColor", "Auto");
            // Any value other than White or Black selects Auto.
            if (bg == "White")
            {
                rbColorWhite.IsChecked = true;
            }
            else if(bg == "Black")
            {
                rbColorBlack.IsChecked = true;
            }
            else
            {
              rbColorAuto.IsChecked = true;
            }
            
            // Called directly so the wallpaper source buttons are enabled or disabled to match the
            // loaded checkbox state; the handler ignores both arguments, so nulls are fine.
            cbWallpaper_Checked(null, null);
        }
        /// <summary>
        /// Sorts the remote list, then for each remote entry either copies its FullName onto the
        /// list item with the same Code or appends it. For example, with installed en and fr and
        /// remote de and fr, fr gets the remote name and de is added after the installed items.
        /// </summary>
        private void updateList()
        {
            if (LanguageUtils.languageList != null)
            {
                LanguageUtils.languageList.Sort();
                foreach (var lbi in LanguageUtils.languageList)
                {
                    bool already = false;
                    foreach (LanguageListBoxItem installed in lbLanguages.Items)
                    {
                        if (installed.Code == lbi.Code)
                        {
                            installed.FullName = lbi.FullName;
                            already = true;
                        }
                    }
                    if (!already)
                    {
                        lbLanguages.Items.Add(lbi);
                    }
                }
            }
        }
        public void focusDefault() { }
        /// <summary>
        /// Raised by both the Cancel and OK handlers once the panel is done.
        /// </summary>
        public event Action Close;
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.instance.mainScreen.Visibility = Visibility.Visible;
            Close();
        }

        /// <summary>
        /// Encodes every control back into the string values the constructor reads, so a setting
        /// survives a save and reopen unchanged.
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            var selected = lbLanguages.SelectedItem as LanguageListBoxItem;
            if (selected != null)
            {
                // A chosen language that is not yet installed is downloaded as its code plus
                // ".lang" before its code is stored as the Language setting.
                if (!selected.Installed)
                {
                    LanguageUtils.downloadLanguage(selected.Code + ".lang", MainWindow.instance);
                }
                MainWindow.settingsStorage.entries["Language"] = selected.Code;
            }
            // Inverts the checkbox again: checked writes LightMode "false".
            MainWindow.settingsStorage.entries["LightMode"] = (cbDisplaySubfolderCount.IsChecked.Value ? "false" : "true");
            MainWindow.settingsStorage.entries["DisplayWallpaper"] = (cbWallpaper.IsChecked.Value ? "true" : "false");
            // Nested choices resolve in order: Bing if checked, else Desktop if checked, else
            // Custom. The lines below follow the same pattern, with the last option as the
            // fallback.
            MainWindow.settingsStorage.entries["WallpaperType"] = (rbBingPicture.IsChecked.Value ? "Bing" : (rbDesktopWallpaper.IsChecked.Value ? "Desktop" : "Custom"));
            MainWindow.settingsStorage.entries["AnimateWallpaper"] = (cbWallpaperAnimate.IsChecked.Value ? "true" : "false");
            MainWindow.settingsStorage.entries["OpenConfirm"] = rbConfirmTouch.IsChecked.Value ? "AskTouch" : (rbConfirmAlways.IsChecked.Value ? "AlwaysAsk" : "NeverAsk");
            MainWindow.settingsStorage.entries["UseNativeViewerAudio"] = (rbAudioViewer.IsChecked.Value ? "true" : "false");
            MainWindow.settingsStorage.entries["UseNativeViewerPictures"] = (rbPicturesViewer.IsChecked.Value ? "true" : "false");
            MainWindow.settingsStorage.entries["UseNativeViewerVideos"] = (rbVideosViewer.IsChecked.Value ? "true" : "false");
            MainWindow.settingsStorage.entries["MouseWheelBehavior"] = (rbMouseWheelBoth.IsChecked.Value ? "Both" : (rbMouseWheelSwitch.IsChecked.Value ? "Switch" : "Zoom"));
            MainWindow.settingsStorage.entries["BackgroundColor"] = rbColorAuto.IsChecked.Value ? "Auto" : (rbColorWhite.IsChecked.Value ? "White" : "Black");
            MainWindow.settingsStorage.entries["UseExifThumbnails"] = (rbUseExifThumbnails.IsChecked.Value ? "True" : "False");

            // The settings are saved before LoadSettings so that the main window reads the new
            // values, and doRefresh is set before Close is raised.
            MainWindow.settingsStorage.Save();
            MainWindow.instance.LoadSettings();
            MainWindow.instance.mainScreen.Visibility = Visibility.Visible;
            MainWindow.instance.doRefresh = true;
            Close();
        }

        /// <summary>
        /// Collapses every panel first so that exactly one panel, chosen by the selected index, is
        /// visible afterwards.
        /// </summary>
        private void lbSettings_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            pnlAbout.Visibility = Visibility.Collapsed;
            pnlLanguage.Visibility = Visibility.Collapsed;
            pnlGeneral.Visibility = Visibility.Collapsed;
            pnlImageViewer.Visibility = Visibility.Collapsed;
            pnlDefaultPrograms.Visibility = Visibility.Collapsed;
            pnlPerformance.Visibility = Visibility.Collapsed;
            
            if (lbSettings.SelectedIndex == 1)
            {
                pnlLanguage.Visibility = Visibility.Visible;
            }
            else if (lbSettings.SelectedIndex == 2)
            {
                pnlGeneral.Visibility = Visibility.Visible;
            }
            else if (lbSettings.SelectedIndex == 3)
            {
                pnlImageViewer.Visibility = Visibility.Visible;
            }
            else if (lbSettings.SelectedIndex == 4)
            {
                pnlDefaultPrograms.Visibility = Visibility.Visible;
            }
            else if (lbSettings.SelectedIndex == 5)
            {
                pnlPerformance.Visibility = Visibility.Visible;
            }
            else if (lbSettings.SelectedIndex == 0)
            {
                pnlAbout.Visibility = Visibility.Visible;
            }
            pnlButtons.Visibility = Visibility.Collapsed;
            
            pnlButtons.Visibility = Visibility.Visible;
        }

        private void Hyperlink_Click_1(object sender, RoutedEventArgs e)
        {
            // The link carries the running Major.Minor.Build version as a query parameter.
            Version ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            Utils.OpenWebBrowser("https://www.app-home.example/?src=about&version=" + ver.Major + "." + ver.Minor + "." + ver.Build);
        }

        private void hpEmailCopy_Click(object sender, RoutedEventArgs e)
        {
            // Copies the address shown in tbEmail and confirms with an information box that names
            // it.
            string txt = tbEmail.Text;
            Utils.copyToClipboard(txt);
            System.Windows.MessageBox.Show(txt + " copied to the clipboard.", "", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void btnRunOptimizer_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Builds the path from the directory of the running assembly, so the optimizer
                // executable must sit beside it. UseShellExecute false starts it directly as a
                // process.
                Process.Start(new ProcessStartInfo(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\Immersive Explorer Optimizer.exe") { UseShellExecute = false });
            }
            catch(Exception ex)
            {
                // Any failure to start, such as a missing file, is shown to the user rather than
                // thrown.
                System.Windows.MessageBox.Show(ex.Message, "", MessageBoxButton.OK, MessageBoxImage.Exclamation);   
            }
        }

        /// <summary>
        /// Also used for unchecking: the three wallpaper source buttons are enabled only while the
        /// display wallpaper box is checked.
        /// </summary>
        private void cbWallpaper_Checked(object sender, RoutedEventArgs e)
        {
            if(cbWallpaper.IsChecked.Value)
            {
                rbBingPicture.IsEnabled = true;
                rbDesktopWallpaper.IsEnabled = true;
                rbCustomWallpaper.IsEnabled = true;
            }
            else
            {
                rbBingPicture.IsEnabled = false;
                rbDesktopWallpaper.IsEnabled = false;
                rbCustomWallpaper.IsEnabled = false;
            }
        }

        /// <summary>
        /// The key is checked on every text change. Once a key is valid, the box is disabled so it
        /// cannot be edited and the key is stored with setLicenseKey.
        /// </summary>
        private void tbKey_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (LicensingInfo.isKeyValid(tbKey.Text))
            {
                tbActivationKeyStatus.Text = "Licence key is valid";
                tbKey.IsEnabled = false;
                tbActivationKeyStatus.Foreground = new SolidColorBrush(Colors.ForestGreen);
                LicensingInfo.setLicenseKey(tbKey.Text, true);
                // Passes false so the edition label updates while the key box and the green status
                // stay visible to confirm activation.
                premiumRefresh(false);
            }
            else
            {
                // Any text that does not pass isKeyValid, including partly typed keys, shows this
                // red prompt.
                tbActivationKeyStatus.Text = "Please type a valid license key";
                tbActivationKeyStatus.Foreground = new SolidColorBrush(Colors.Red);
            }
        }
        /// <summary>
        /// Public and static so it can be called without an instance; it appends the version as
        /// Major.Minor.Build, as the About link does.
        /// </summary>
        public static string getPremiumUrl()
        {
            Version ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return "https://www.app-home.example/premium/?src=about&version=" + ver.Major + "." + ver.Minor + "." + ver.Build;
        }
        private void linkPremium_Click(object sender, RoutedEventArgs e)
        {
            Utils.OpenWebBrowser(getPremiumUrl());
        }

        /// <summary>
        /// Sets the edition label to one of three texts: Premium (Free), Premium, or Basic. The key
        /// entry, premium link and status are collapsed only when the edition is premium and
        /// removeFields is true.
        /// </summary>
        private void premiumRefresh(bool removeFields)
        {
            tbLicensing.Text = LicensingInfo.isPremium() ? (LicensingInfo.isPremiumFree() ? "Premium (Free) edition" : "Premium edition") : "Basic edition";
            if (LicensingInfo.isPremium() && removeFields)
            {
                spKey.Visibility = Visibility.Collapsed;
                tbPremiumLink.Visibility = Visibility.Collapsed;
                tbActivationKeyStatus.Visibility = Visibility.Collapsed; 
            }
        }
    }
}
