/*
 * Shows one image file as a brush, lets the user pinch-zoom it with two fingers, and on OK writes
 * a re-encoded copy beside the original before raising Close. fsfile has to be set before the
 * control loads, because UserControl_Loaded reads it only then; btnOK_Click reads fsfile.fullname
 * as well. Zoom state is kept in the zoomlevel, posX and posY dependency properties.
 * ManipulationDelta updates them and then starts the "zoom" storyboard from img1's resources. When
 * that storyboard completes, sbZoom_Completed copies the values into the sc1 scale and translate1
 * translate transforms.
 */
using Microsoft.WindowsAPICodePack.Shell;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WPFExplorer
{
    /// <summary>
    /// Interaction logic for ImageResizer.xaml
    /// </summary>
    public partial class ImageResizer : UserControl
    {
        /// <summary>
        /// The file being shown and resized; it is assigned from outside before the control is
        /// loaded.
        /// </summary>
        public FSFile fsfile;
        /// <summary>
        /// Set by the manipulation handlers; ManipulationDelta clears hasManipulationStarted again
        /// when fewer than two contacts are present.
        /// </summary>
        bool touched = false, hasManipulationStarted = false;
        public ImageResizer()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Without a file the image brush stays empty.
            if (fsfile!=null)
            {
                // The call requires an out size, but the value is not used here.
                Size imageSize;
                // Asks the cache manager for the full-size image, not a thumbnail.
                imgBrush1.ImageSource = ImageCacheManager.GetImageFromPath(fsfile.fullname, ImageCacheManager.ImageSize.Full, out imageSize);

            }
        }

        /// <summary>
        /// Raised by Back and after a successful save. With no subscriber attached, neither button
        /// closes anything.
        /// </summary>
        public event Action Close;
        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            if (Close != null)
                Close();
        }

        /// <summary>
        /// Writes the image, at its own size or the custom one, as JPEG of the chosen quality or as
        /// PNG, beside the original as name_resized.jpg or .png. A custom box without a positive
        /// whole number (quality: 1 to 100) writes nothing and keeps the screen open.
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // width and height stay 0 unless the custom resolution is chosen, and that 0 pair is
            // what loadImage receives in the other case. quality keeps 90 when neither Max, High
            // nor a custom JPEG value applies.
            int width = 0, height = 0, quality = 90;
            // The || chain short-circuits: if the width fails to parse or is not positive, the
            // height is never parsed. For example, "640" and "0" returns here without writing
            // anything.
            if (rbResolutionCustom.IsChecked == true && (!int.TryParse(customWidth.Text, out width) || width <= 0 || !int.TryParse(customHeight.Text, out height) || height <= 0))
                return;
            // Max wins over High, and High over custom. The custom box is read only when JPEG is
            // also selected, so with PNG and custom quality the default 90 stays and is ignored.
            if (rbQualityMax.IsChecked == true)
                quality = 100;
            else if (rbQualityHigh.IsChecked == true)
                quality = 80;
            else if (rbCustom.IsChecked == true && rbFormatJpeg.IsChecked == true && (!int.TryParse(customQuality.Text, out quality) || quality < 1 || quality > 100))
                return;

            bool png = rbFormatPng.IsChecked == true;
            // The cast on the PNG branch lets both branches of the conditional share the
            // BitmapEncoder type. QualityLevel is only set on the JPEG encoder.
            BitmapEncoder encoder = png ? (BitmapEncoder)new PngBitmapEncoder() : new JpegBitmapEncoder() { QualityLevel = quality };
            // The image is loaded again at the requested size rather than taken from the on-screen
            // brush.
            encoder.Frames.Add(BitmapFrame.Create(ImageCacheManager.loadImage(fsfile.fullname, width, height)));
            // For example, C:\pics\cat.png saved as JPEG becomes C:\pics\cat_resized.jpg; the
            // original's extension is dropped.
            string saveTo = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(fsfile.fullname), System.IO.Path.GetFileNameWithoutExtension(fsfile.fullname) + "_resized" + (png ? ".png" : ".jpg"));
            // File.Create replaces any existing file of that name, so repeated saves overwrite the
            // earlier _resized copy.
            System.IO.FileStream outFileStream = System.IO.File.Create(saveTo);
            encoder.Save(outFileStream);
            outFileStream.Close();

            // This is reached only if encoding and writing did not throw; an exception above
            // leaves the screen open.
            if (Close != null)
                Close();

        }
        
        /// <summary>
        /// Current scale factor. ManipulationDelta keeps it at 1 or more, and sbZoom_Completed
        /// copies it to sc1.
        /// </summary>
        public static readonly DependencyProperty zoomlevelProperty = DependencyProperty.Register("zoomlevel", typeof(double), typeof(ImageResizer));

        public double zoomlevel
        {
            get { return (double)GetValue(zoomlevelProperty); }
            set { SetValue(zoomlevelProperty, value); }
        }
        
        public static readonly DependencyProperty posXProperty = DependencyProperty.Register("posX", typeof(double), typeof(ImageResizer));

        public double posX
        {
            get { return (double)GetValue(posXProperty); }
            set { SetValue(posXProperty, value); }
        }

        /// <summary>
        /// Vertical counterpart of posX; it is used with ActualHeight and copied to translate1.Y.
        /// </summary>
        public static readonly DependencyProperty posYProperty = DependencyProperty.Register("posY", typeof(double), typeof(ImageResizer));

        public double posY
        {
            get { return (double)GetValue(posYProperty); }
            set { SetValue(posYProperty, value); }
        }

        public static readonly DependencyProperty translateXProperty = DependencyProperty.Register("translateX", typeof(double), typeof(ImageResizer));

        public double translateX
        {
            get { return (double)GetValue(translateXProperty); }
            set { SetValue(translateXProperty, value); }
        }

        public static readonly DependencyProperty translateX2Property = DependencyProperty.Register("translateX2", typeof(double), typeof(ImageResizer));

        public double translateX2
        {
            get { return (double)GetValue(translateX2Property); }
            set { SetValue(translateX2Property, value); }
        }

        private double last_X = -1, last_Y = -1;
        private void img1_ManipulationStarting(object sender, ManipulationStartingEventArgs e)
        {
            touched = true;
            hasManipulationStarted = true;
            e.ManipulationContainer = this;
            // Only scaling is reported, so one-finger panning and rotation produce no deltas.
            e.Mode = ManipulationModes.Scale;
            e.Handled = true;
        }

        private void img1_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            // A pinch needs two contacts. With one finger the delta is ignored and the started
            // flag is cleared.
            if (e.Manipulators.Count() < 2)
            { hasManipulationStarted = false; return; }
            last_X = -1;
            Point o = e.ManipulationOrigin;
            // Maps the touch origin to a point in the unzoomed image. For example, with
            // ActualWidth 800, origin X 400, posX 0 and zoomlevel 1, x is 0.5.
            double x = (o.X / this.ActualWidth - posX) / zoomlevel;
            double y = (o.Y / this.ActualHeight - posY) / zoomlevel;
            // For a uniform pinch s, the scale vector is (s, s), whose LengthSquared is 2s². The
            // result is therefore s²−1: s = 1.1 adds 0.21 to zoomlevel, and s = 1 adds nothing.
            double scale = e.DeltaManipulation.Scale.LengthSquared / 2 - 1;
            zoomlevel += scale;
            // Moving the position by scale times the touch point keeps that point under the
            // fingers. Continuing the example, zoom goes from 1 to 1.21 and posX from 0 to −0.105.
            posX -= scale * x;
            posY -= scale * y;
            // Zooming out past the original size snaps back to no zoom and no offset.
            if (zoomlevel < 1)
            {
                zoomlevel = 1;
                posX = 0;
                posY = 0;
            }
            System.Windows.Media.Animation.Storyboard sbZoom = (System.Windows.Media.Animation.Storyboard)img1.Resources["zoom"];

            // Removing the handler before adding it keeps exactly one subscription, however many
            // deltas arrive.
            sbZoom.Completed -= sbZoom_Completed;
            sbZoom.Completed += sbZoom_Completed;
            sbZoom.Begin();
            e.Handled = true;
        }

        private void sbZoom_Completed(object sender, EventArgs e)
        {
            // The final zoom and offset are written to the transforms once the animation has
            // finished.
            sc1.ScaleX = zoomlevel;
            sc1.ScaleY = zoomlevel;
            translate1.X = posX;
            translate1.Y = posY;

        }

        private void mainGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

        }

        private void imageGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void imageGrid_MouseMove(object sender, MouseEventArgs e)
        {
        }

        private void imageGrid_MouseUp(object sender, MouseButtonEventArgs e)
        {
        }

        private void imageGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void imageGrid_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            
        }


        private void imageGrid_TouchDown(object sender, TouchEventArgs e)
        {
        }

        private void imageGrid_TouchMove(object sender, TouchEventArgs e)
        {
        }
    }
}
