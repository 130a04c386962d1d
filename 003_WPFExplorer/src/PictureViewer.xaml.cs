using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WPFExplorer
{
    /// <summary>
    /// Interaction logic for PictureViewer.xaml
    /// Shows the selected picture or video of the current tab and steps through the folder's other
    /// pictures and videos. Pictures are loaded by BackgroundImageLoader into imgBrush1.
    /// </summary>
    public partial class PictureViewer : UserControl
    {
        public static PictureViewer instance = null;
        // The picture the background loader may still show; it clears it once the full size is shown.
        public string currentImagePathToLoad = null;
        List<FSFile> files;
        int index;
        double zoomlevel = 1;

        public PictureViewer()
        {
            InitializeComponent();
            instance = this;
            MetroListBox lb = MainWindow.instance.currentTabLbFiles;
            files = lb.Items.OfType<FSFile>().Where(f => f.IsImageOrVideo).ToList();
            index = Math.Max(0, files.IndexOf(lb.SelectedItem as FSFile));
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            Focus();
            ShowCurrent();
        }

        public event Action Close;
        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            mediaElement.Close();
            currentImagePathToLoad = null;
            instance = null;
            BackgroundImageLoader.CleanUpQueue();
            if (Close != null)
                Close();
        }

        private void ShowCurrent()
        {
            if (files.Count == 0) return;
            FSFile f = files[index];
            tbTitle.Text = f.FName;
            zoomlevel = sc1.ScaleX = sc1.ScaleY = 1;
            imgBrush1.ImageSource = null;
            mediaElement.Close();
            if (f.IsVideo)
            {
                currentImagePathToLoad = null;
                mediaElement.Visibility = Visibility.Visible;
                mediaElement.Source = new Uri(f.fullname);
                mediaElement.Play();
                return;
            }
            mediaElement.Visibility = Visibility.Collapsed;
            // The screen-size picture shows first, then the full size replaces it; the
            // neighbours are loaded ahead into the cache.
            currentImagePathToLoad = f.fullname;
            BackgroundImageLoader.AddImage(f.fullname, BackgroundImageLoader.TypeImg.currentMedium);
            BackgroundImageLoader.AddImage(f.fullname, BackgroundImageLoader.TypeImg.currentFull);
            if (index > 0 && files[index - 1].IsImage)
                BackgroundImageLoader.AddImage(files[index - 1].fullname, BackgroundImageLoader.TypeImg.previous);
            if (index < files.Count - 1 && files[index + 1].IsImage)
                BackgroundImageLoader.AddImage(files[index + 1].fullname, BackgroundImageLoader.TypeImg.next);
        }

        private void Switch(int step)
        {
            if (index + step < 0 || index + step >= files.Count) return;
            index += step;
            ShowCurrent();
        }

        private void btnPrevious_Click(object sender, RoutedEventArgs e)
        {
            Switch(-1);
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            Switch(1);
        }

        // Keys stay in the viewer so they do not act on the file list behind it.
        private void UserControl_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                btnBack_Click(null, null);
            else if (e.Key == Key.Left)
                Switch(-1);
            else if (e.Key == Key.Right)
                Switch(1);
            e.Handled = true;
        }

        /// <summary>
        /// The wheel follows the MouseWheelBehavior setting: Switch steps through the pictures,
        /// Zoom zooms at the mouse, Both zooms with Ctrl held or while zoomed in and switches otherwise.
        /// </summary>
        private void imageGrid_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            string mwb = MainWindow.settingsStorage.GetValueOrDefault("MouseWheelBehavior", "Both");
            if (mwb == "Zoom" || (mwb == "Both" && (zoomlevel > 1 || Keyboard.Modifiers == ModifierKeys.Control)))
            {
                zoomlevel = Math.Max(1, zoomlevel * (e.Delta > 0 ? 1.2 : 1 / 1.2));
                Point p = e.GetPosition(img1);
                sc1.CenterX = p.X;
                sc1.CenterY = p.Y;
                sc1.ScaleX = sc1.ScaleY = zoomlevel;
            }
            else
            {
                Switch(e.Delta > 0 ? -1 : 1);
            }
            e.Handled = true;
        }
    }
}
