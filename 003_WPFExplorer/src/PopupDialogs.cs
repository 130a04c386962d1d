/*
 * Builds two popups for the main window: one picks a transparency preset and toggles wallpaper
 * blur, the other takes a typed folder path and opens it in the current tab. The opacity popup
 * stores its window in a static field, because the static Checked handlers it wires up have no
 * other way to reach it. Those handlers write the chosen values into MainWindow.settingsStorage
 * entries and then refresh the window, through ApplyColors for opacity and LoadSettings for blur.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WPFExplorer
{
    class PopupDialogs
    {
        /// <summary>
        /// Assigned at the start of OpenChangeOpacityPopup, before any handler can fire; the
        /// handlers change whichever window was passed most recently.
        /// </summary>
        private static MainWindow w;
        /// <summary>
        /// Shows the opacity and blur popup anchored to the personalize button; the Close button is
        /// its only explicit way out.
        /// </summary>
        public static void OpenChangeOpacityPopup(MainWindow w)
        {
            PopupDialogs.w = w;
            MetroPopup popup = new MetroPopup(w);
            popup.sp.Width = 320;
            TextBlock localTB = new TextBlock();
            localTB.Text = UI.getText("SETOPACITY");
            localTB.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4617B5"));
            localTB.FontSize = 24;
            localTB.FontFamily = new FontFamily("Segoe UI Semilight");
            localTB.Margin = new Thickness(10);
            TextBlock localTB2 = new TextBlock();
            localTB2.Text = "Blur Effect";
            localTB2.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4617B5"));
            localTB2.FontSize = 24;
            localTB2.FontFamily = new FontFamily("Segoe UI Semilight");
            localTB2.Margin = new Thickness(10, 20, 10, 10);

            Button localBtn = new Button()
            {
                Style = Application.Current.FindResource("metrogray") as Style,
                Content = UI.getText("CLOSE"),
                Width = 100,
                Height = 40,
                Margin = new Thickness(10),
                HorizontalAlignment = HorizontalAlignment.Right,

            };
            // The Default preset is collapsed, so the user cannot pick it; it only appears checked
            // when MiddleOpacity is already 130.
            RadioButton localRB1 = new RadioButton()
            {
                GroupName = "opacity",
                Content = UI.getText("Default"),
                Margin = new Thickness(20, 10, 10, 10),
                Tag = 0,
                Visibility = Visibility.Collapsed,
            };
            // The handlers are attached before IsChecked is set below, so marking the current
            // preset raises rbOpacity_Checked once, which reapplies colors and saves the same
            // values again.
            localRB1.Checked += rbOpacity_Checked;
            RadioButton localRB2 = new RadioButton()
            {
                GroupName = "opacity",
                Content = UI.getText("LOW"),
                Margin = new Thickness(20, 10, 10, 10),
                Tag = 1,
            };
            localRB2.Checked += rbOpacity_Checked;
            RadioButton localRB3 = new RadioButton()
            {
                GroupName = "opacity",
                Content = UI.getText("MEDIUM"),
                Margin = new Thickness(20, 10, 10, 10),
                Tag = 2,
            };
            localRB3.Checked += rbOpacity_Checked;
            RadioButton localRB4 = new RadioButton()
            {
                GroupName = "opacity",
                Content = UI.getText("HIGH"),
                Margin = new Thickness(20, 10, 10, 10),
                Tag = 3,
            };
            localRB4.Checked += rbOpacity_Checked;
            RadioButton localRB5 = new RadioButton()
            {
                GroupName = "opacity",
                Content = UI.getText("VERYHIGH"),
                Margin = new Thickness(20, 10, 10, 10),
                Tag = 4,
            };
            localRB5.Checked += rbOpacity_Checked;
            // Maps the stored MiddleOpacity back to a preset, e.g. 150 checks HIGH (Tag 3); any
            // other value leaves every radio button unchecked.
            if (w.MiddleOpacity == 60)
            {
                localRB2.IsChecked = true;
            }
            else if (w.MiddleOpacity == 100)
            {
                localRB3.IsChecked = true;
            }
            else if (w.MiddleOpacity == 150)
            {
                localRB4.IsChecked = true;
            }
            else if (w.MiddleOpacity == 180)
            {
                localRB5.IsChecked = true;
            }
            else if (w.MiddleOpacity == 130)
            {
                localRB1.IsChecked = true;
            }
            // IsChecked is set in the initializer before the handlers are attached, so the initial
            // state raises no event.
            CheckBox cbBlurEffect = new CheckBox()
            {
                Content = "Enable Blur Effect on wallpaper",
                Margin = new Thickness(20, 10, 10, 10),
                IsChecked = w.blurEffect,
            };
            // One handler serves both events because it reads the box's current state rather than
            // assuming which event fired.
            cbBlurEffect.Checked += CbBlur_Checked;
            cbBlurEffect.Unchecked += CbBlur_Checked;
            localBtn.Click += (sender, e) =>
            {
                popup.close();
            };

            popup.sp.Margin = new Thickness(5);
            popup.sp.Children.Add(localTB);
            popup.sp.Children.Add(localRB1);
            popup.sp.Children.Add(localRB2);
            popup.sp.Children.Add(localRB3);
            popup.sp.Children.Add(localRB4);
            popup.sp.Children.Add(localRB5);
            popup.sp.Children.Add(localTB2);
            popup.sp.Children.Add(cbBlurEffect);
            popup.sp.Children.Add(localBtn);
            popup.show(w.btnPersonalize, false);
        }

        private static void CbBlur_Checked(object sender, RoutedEventArgs e)
        {
            bool check = (e.Source as CheckBox).IsChecked.Value;
            // Skips the work when the value is unchanged, so a repeated event does not reload
            // settings.
            if (w.blurEffect != check)
            {
                w.blurEffect = check;
                // Stored as the strings "True" or "False", and LoadSettings is then called so the
                // window picks up the new blur entry.
                MainWindow.settingsStorage.entries["BlurEffect"] = check ? "True" : "False";
                w.LoadSettings();
            }
        }

        private static void rbOpacity_Checked(object sender, RoutedEventArgs e)
        {
            RadioButton localRB = (RadioButton)sender;
            // Tag holds a boxed int 0 to 4 from the initializers; a value outside the cases leaves
            // both opacities as they were, but they are still applied and saved.
            int tag = (int)localRB.Tag;
            // Each preset sets a pair of top/bottom and middle values, e.g. LOW (Tag 1) gives 90
            // and 60, and VERYHIGH (Tag 4) gives 220 and 180; Default and MEDIUM share 130 for
            // top/bottom and differ only in the middle value.
            switch (tag)
            {
                case 0:
                    w.TopBottomOpacity = 130;
                    w.MiddleOpacity = 130;
                    break;
                case 1:
                    w.TopBottomOpacity = 90;
                    w.MiddleOpacity = 60;
                    break;
                case 2:
                    w.TopBottomOpacity = 130;
                    w.MiddleOpacity = 100;
                    break;
                case 3:
                    w.TopBottomOpacity = 195;
                    w.MiddleOpacity = 150;
                    break;
                case 4:
                    w.TopBottomOpacity = 220;
                    w.MiddleOpacity = 180;
                    break;
            }
            w.previousWhite = null;
            w.ApplyColors();
            // Both values are written as decimal strings and saved immediately, so a preset
            // persists even if the popup is closed at once.
            MainWindow.settingsStorage.entries["TopBottomOpacity"] = w.TopBottomOpacity.ToString();
            MainWindow.settingsStorage.entries["MiddleOpacity"] = w.MiddleOpacity.ToString();
            MainWindow.settingsStorage.Save();
        }

        /// <summary>
        /// Shows a path entry popup anchored to the full path bar; the Open button navigates the
        /// current tab only when the typed folder exists.
        /// </summary>
        public static void ShowEditLocation(MainWindow w)
        {
            MetroPopup popup = new MetroPopup(w);

            TextBlock localTB = new TextBlock();
            localTB.Text = UI.getText("LOCATION");
            localTB.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4617B5"));
            localTB.FontSize = 24;
            localTB.FontFamily = new FontFamily("Segoe UI Semilight");
            localTB.Margin = new Thickness(10);

            Button localBtn = new Button() { Style = Application.Current.FindResource("metrogray") as Style, Content = UI.getText("OPEN"), Width = 100, Height = 40, Margin = new Thickness(10), HorizontalAlignment = HorizontalAlignment.Right, };


            var tbLocation = new TextBox();
            tbLocation.Style = Application.Current.Resources["textboxLight"] as Style;

            tbLocation.Width = 350;
            tbLocation.Background = new SolidColorBrush(Colors.White);

            var border = new Border() { BorderBrush = new SolidColorBrush(Colors.Black), Margin = new Thickness(10), BorderThickness = new Thickness(1), Child = tbLocation };

            // The My Computer view has no folder path, so the box starts empty there instead of
            // showing the marker value.
            if (w.currentTabFS.CurrentPath != FSNavigator.MyComputer)
                tbLocation.Text = w.currentTabFS.CurrentPath;
            // Puts the caret after the prefilled text with nothing selected, so typing extends the
            // path.
            tbLocation.Select(tbLocation.Text.Length, 0);
            // Focus is handed to the popup's focusDefault callback rather than being set while the
            // popup is still being built.
            popup.focusDefault += () => tbLocation.Focus();
            localBtn.Click += (sender, e) =>
                {
                    try
                    {
                        string path = tbLocation.Text;
                        // A path that is not an existing directory does nothing: the popup stays
                        // open and no message is shown. The error box only appears when one of
                        // these calls throws.
                        if (System.IO.Directory.Exists(path) == true)
                        {
                            // The path is passed through a shell object to get its file system
                            // path form, and the object is disposed before navigating.
                            Microsoft.WindowsAPICodePack.Shell.ShellObject item = Microsoft.WindowsAPICodePack.Shell.ShellObject.FromParsingName(path);

                            path = item.GetDisplayName(Microsoft.WindowsAPICodePack.Shell.DisplayNameType.FileSystemPath);
                            item.Dispose();

                            w.currentTabFS.NavigateTo(path);
                            popup.close();
                        }
                    }
                    catch (Exception)
                    {
                        // The message is owned by MainWindow.instance, not the w passed in, and it
                        // repeats the raw text as typed.
                        System.Windows.MessageBox.Show(MainWindow.instance, tbLocation.Text + "\r\nis not a valid path.", "Error");
                    }

                };

            popup.sp.Margin = new Thickness(5);
            popup.sp.Children.Add(localTB);
            popup.sp.Children.Add(border);
            popup.sp.Children.Add(localBtn);
            popup.show(w.spFullPath, true);
        }

    }
}
