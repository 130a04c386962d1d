/*
 * Builds three overlays inside the main window's mainContainer: a modal message box, a popup
 * hosting caller-supplied content, and a drop-down menu of buttons. Each adds its own layer to the
 * container on show and removes it on close. The popup and menu place a bordered panel next to an
 * anchor element, above or below it, on a transparent full-window canvas whose mouse-down hides
 * the panel and mouse-up closes it. Clicking a button or menu item closes the overlay before the
 * caller's action runs.
 */
using Microsoft.WindowsAPICodePack.Shell;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;

namespace WPFExplorer
{
    /// <summary>
    /// Holds the window and the overlay from the latest show; close removes that overlay only.
    /// </summary>
    class MetroMessageBox
    {
        private MainWindow instance;
        Grid g;
        public MetroMessageBox(MainWindow instance)
        {
            this.instance = instance;
        }

        public void show(String title, String message, Action yesAction) {
            show(title, message, yesAction, null, null);

        }

        public void show(String title, String message, Action yesAction, Action noAction) {
            show(title, message, yesAction, noAction, null);
        }

        /// <summary>
        /// With yesAction, Yes is the default button (Enter) and No the cancel button (Escape);
        /// without it, a single OK button is the default. A non-null url adds a link opened in the
        /// web browser.
        /// </summary>
        public void show(String title, String message, Action yesAction, Action noAction, String url)
        {
            g = new Grid();
            // Alpha 100 of 255 dims the window behind the box while the full-size grid covers it
            // and takes its clicks.
            g.Background = new SolidColorBrush(Color.FromArgb(100, 0, 0, 0));
            instance.mainContainer.Children.Add(g);
            StackPanel sp_r = new StackPanel();
            sp_r.Background = new SolidColorBrush((Color)Application.Current.FindResource("PanelBackgroundColor"));
            sp_r.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            StackPanel sp_rw = new StackPanel();
            sp_rw.Width = 700;
            sp_rw.Orientation = System.Windows.Controls.Orientation.Vertical;
            Button btNo = new Button();
            btNo.IsDefault = true;
            Button btYes = null;
            if (yesAction != null)
            {
                btNo.IsDefault = false;
                btNo.IsCancel = true;
                btNo.Content = "No";
                btYes = new Button();
                btYes.IsDefault = true;
                btYes.Content = "Yes";
                btYes.Style = Application.Current.FindResource("metrowhite") as Style;
                btYes.Width = 100;
                btYes.Height = 40;
                btYes.Margin = new Thickness(10, 10, 10, 20);
                // The overlay is removed before the yes action runs, so the action may show a new
                // box on this same instance.
                btYes.Click += new RoutedEventHandler((sender, args) =>
                {
                    close();
                    yesAction();
                });

            }
            else
            {
                // Only this label goes through UI.getText; Yes and No stay as fixed English text.
                btNo.Content = UI.getText("OK");
            }
            btNo.Style = Application.Current.FindResource("metrowhite") as Style;
            btNo.Width = 100;
            btNo.Height = 40;
            btNo.Margin = new Thickness(10, 10, 10, 20);
            // As for yes, the overlay is removed first, so noAction may safely show a new box on
            // this instance.
            btNo.Click += new RoutedEventHandler((sender, args) =>
            {
                close();
                if (noAction != null)
                    noAction();
            });
            StackPanel spButtons = new StackPanel();
            spButtons.Orientation = Orientation.Horizontal;
            spButtons.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            if (btYes != null) { spButtons.Children.Add(btYes); }
            spButtons.Children.Add(btNo);

            TextBlock tbTitle = new TextBlock();
            tbTitle.Text = title;

            tbTitle.Foreground = new SolidColorBrush(Colors.White);
            tbTitle.FontSize = 24;
            tbTitle.FontFamily = new FontFamily("Segoe UI Semilight");
            tbTitle.Margin = new Thickness(20, 10, 20, 10);
            TextBlock tb = new TextBlock();
            tb.Text = message;
            tb.TextWrapping = TextWrapping.Wrap;
            tb.Foreground = new SolidColorBrush(Colors.White);
            tb.FontSize = 14;
            tb.FontFamily = new FontFamily("Segoe UI Semilight");
            tb.Margin = new Thickness(20, 10, 20, 10);
            sp_rw.Children.Add(tbTitle);
            sp_rw.Children.Add(tb);
            if (url != null)
            {
                TextBlock msgMore = new TextBlock();
                Hyperlink hyperlink = new Hyperlink();
                hyperlink.Inlines.Add("More information");
                hyperlink.Click += Link_Click;
                // The URL rides in the Tag so the shared Link_Click handler can read it.
                hyperlink.Tag = url;
                msgMore.Inlines.Add(hyperlink);
                hyperlink.Foreground = new SolidColorBrush(Colors.White);
                hyperlink.FontSize = 14;
                hyperlink.FontFamily = new FontFamily("Segoe UI Semilight");
                msgMore.Margin = new Thickness(20, 10, 20, 10);
                sp_rw.Children.Add(msgMore);
            }
            sp_rw.Children.Add(spButtons);
            sp_r.Children.Add(sp_rw);
            g.Children.Add(sp_r);

        }

        private void Link_Click(object sender, RoutedEventArgs e)
        {
            Utils.OpenWebBrowser((sender as Hyperlink).Tag as String);
        }

        /// <summary>
        /// Removing g when it is no longer in the container has no further effect, so a repeated
        /// close changes nothing but the flag.
        /// </summary>
        public void close()
        {
            MainWindow.instance.ignoreKeyUp = true;
            instance.mainContainer.Children.Remove(g);
        }
    }

    /// <summary>
    /// sp is built once and kept across shows; callers fill it through the public field, and
    /// focusDefault is raised at the end of each show.
    /// </summary>
    class MetroPopup
    {
        private MainWindow instance;
        private Canvas layer;
        public StackPanel sp;
        private Border b;
        /// <summary>
        /// Static, so it is shared by every MetroPopup and reports whether any of them is open.
        /// </summary>
        public static bool isVisible = false;
        public MetroPopup(MainWindow instance)
        {
            this.instance = instance;
            sp = new StackPanel();
            // Mouse presses and releases on the panel are marked handled, so they do not bubble up
            // to the layer, whose handlers would hide and close the popup.
            sp.MouseDown += new MouseButtonEventHandler(sp_MouseDown);
            sp.MouseUp += new MouseButtonEventHandler(sp_MouseDown);
            sp.Orientation = Orientation.Vertical;
            sp.Background = new SolidColorBrush(Colors.White);
            // Key releases inside the popup stop here as well.
            sp.KeyUp += (sender, e) =>
            {
                e.Handled = true;
            };
        }

        void sp_MouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        public void show(UIElement element, Boolean below)
        {
            isVisible = true;
            layer = new Canvas();
            instance.mainContainer.Children.Add(layer);
            // Lets the layer receive clicks over the window-chrome area too.
            WindowChrome.SetIsHitTestVisibleInChrome(layer, true);
            // Anchor's top-left corner in window coordinates.
            Point p = element.TransformToAncestor(instance).Transform(new Point(0, 0));
            double leftMargin = p.X;
            // Example: an anchor at y 500 in a 700 high window gives a bottom offset of 200, so
            // the popup's bottom edge sits on the anchor's top edge.
            double bottomMargin = instance.ActualHeight - p.Y;
            double topMargin = p.Y + element.RenderSize.Height;
            // A transparent brush, unlike no brush, makes the empty canvas catch clicks anywhere
            // in the window, which is how clicking outside closes the popup.
            layer.Background = new SolidColorBrush(Colors.Transparent);
            layer.MouseDown += new MouseButtonEventHandler(layer_MouseDown);
            layer.MouseUp += new MouseButtonEventHandler(layer_MouseUp);
            b = new Border();
            b.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("Black"));
            b.Background = new SolidColorBrush(Colors.White);
            b.BorderThickness = new Thickness(2);
            b.Child = sp;
            layer.Children.Add(b);
            Canvas.SetLeft(b, leftMargin);
            if (below)
                Canvas.SetTop(b, topMargin);
            else
                Canvas.SetBottom(b, bottomMargin);
            // animMenu is used when opening upward and animMenu2 when opening downward.
            if (!below)
            {
                b.Style = Application.Current.Resources["animMenu"] as Style;
            }
            else
            {
                b.Style = Application.Current.Resources["animMenu2"] as Style;
            }
            // Raised after every show, once the content is placed in the window.
            if (focusDefault != null)
                focusDefault();
        }

        public event Action focusDefault;

        /// <summary>
        /// The panel disappears on press; the layer itself stays until the release, when close
        /// removes it.
        /// </summary>
        void layer_MouseDown(object sender, MouseButtonEventArgs e)
        {
            b.Visibility = System.Windows.Visibility.Hidden;
        }

        void layer_MouseUp(object sender, MouseButtonEventArgs e)
        {
            close();
        }

        public void close()
        {
            instance.mainContainer.Children.Remove(layer);
            // sp leaves its border, so the next show can place it in a new one.
            b.Child = null;
            isVisible = false;
        }
    }

    /// <summary>
    /// Items accumulate in sp across shows; this class has no method that clears them.
    /// </summary>
    class MetroMenu
    {
        private MainWindow instance;
        private Canvas layer;
        private StackPanel sp;
        private Border b;
        public MetroMenu(MainWindow instance)
        {
            this.instance = instance;
            sp = new StackPanel();
            sp.Orientation = Orientation.Vertical;
            sp.Background = new SolidColorBrush(Colors.White);
        }

        public void show(UIElement element, Boolean below)
        {
            show(element, below, true);
        }
        /// <summary>
        /// displayRight true aligns the menu's left edge with the anchor's left edge; false aligns
        /// its right edge with the anchor's right edge.
        /// </summary>
        public void show(UIElement element, Boolean below, Boolean displayRight)
        {
            layer = new Canvas();
            instance.mainContainer.Children.Add(layer);
            WindowChrome.SetIsHitTestVisibleInChrome(layer, true);
            Point p = element.TransformToAncestor(instance).Transform(new Point(0, 0));
            double leftMargin = p.X;
            // Example: in a 1000 wide window an anchor at x 800 that is 150 wide gives a right
            // offset of 50.
            double rightMargin = instance.ActualWidth - (p.X + element.RenderSize.Width);
            double bottomMargin = instance.ActualHeight - p.Y;
            double topMargin = p.Y + element.RenderSize.Height;
            layer.Background = new SolidColorBrush(Colors.Transparent);
            layer.MouseDown += new MouseButtonEventHandler(layer_MouseDown);
            layer.MouseUp += new MouseButtonEventHandler(layer_MouseUp);
            b = new Border();
            b.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF3E8EE5"));
            b.BorderThickness = new Thickness(2);
            b.Child = sp;
            layer.Children.Add(b);
            if (displayRight)
                Canvas.SetLeft(b, leftMargin);
            else
                Canvas.SetRight(b, rightMargin);
            if (below)
                Canvas.SetTop(b, topMargin);
            else
                Canvas.SetBottom(b, bottomMargin);
            if (!below)
            {
                b.Style = Application.Current.Resources["animMenu"] as Style;
            }
            else
            {
                b.Style = Application.Current.Resources["animMenu2"] as Style;
            }
        }

        void layer_MouseDown(object sender, MouseButtonEventArgs e)
        {
            b.Visibility = System.Windows.Visibility.Hidden;
        }

        void layer_MouseUp(object sender, MouseButtonEventArgs e)
        {
            close();
        }

        /// <summary>
        /// A null command disables the button, and a disabled button raises no Click, so command is
        /// never called while null. Tag is "a" when checked and an empty string otherwise; nothing
        /// in this class reads it.
        /// </summary>
        public void AddItem(String text, Action command, Boolean ischecked)
        {
            Button b = new Button();
            b.Style = Application.Current.FindResource("mnuButton") as Style;
            b.Content = text;
            if (command == null)
            {
                b.IsEnabled = false;
            }
            if (ischecked)
            {
                b.Tag = "a";
            }
            else
            {
                b.Tag = "";
            }
            b.Background = new SolidColorBrush(Colors.White);
            // close runs first so command can open another menu or dialog.
            b.Click += new RoutedEventHandler((sender, e) =>
            {
                close();
                command();
            });
            sp.Children.Add(b);

        }
        public void AddItem(String text, Action command)
        {
            AddItem(text, command, false);
        }

        /// <summary>
        /// Leaves the items in sp for the next show.
        /// </summary>
        public void close()
        {
            instance.mainContainer.Children.Remove(layer);
        }
    }
}
