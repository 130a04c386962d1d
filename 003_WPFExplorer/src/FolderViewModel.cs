/*
 * Wraps an FSFolder for a WPF folder tile or left-panel entry, exposing counts, description, date,
 * preview images and label brush as dependency properties so bindings refresh when they change.
 * Assigning Fsfolder resets that state. For tiles it then hands the view model to
 * BackgroundFolderPreviewLoader, either to fetch previews or to count contents; a count of -2
 * means "not counted yet". Colors, icons and label gradients depend on the MainWindow.instance
 * theme flags and on whether the folder path equals one of the FSNavigator known-folder paths.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using System.Windows.Media;

namespace WPFExplorer
{
    public class FolderViewModel : DependencyObject, INotifyPropertyChanged
    {
        /// <summary>
        /// Text brushes returned by TextColor; they are static and frozen in the static
        /// constructor, so every instance returns the same read-only objects.
        /// </summary>
        public static SolidColorBrush WhiteBrush = new SolidColorBrush(Colors.White);
        public static SolidColorBrush BlackBrush = new SolidColorBrush(Color.FromRgb(80, 70, 60));
        private FSFolder _fsfolder;
        public FolderStyle style = FolderStyle.Standard;

        public static readonly DependencyProperty AnimateProperty = DependencyProperty.Register("Animate", typeof(bool), typeof(FolderViewModel), new PropertyMetadata(default(bool)));
        /// <summary>
        /// The default of -2 is the "not counted" marker that updateImages and countFilesAndFolders
        /// test. A count of -1 makes updateDescription show "---".
        /// </summary>
        public static readonly DependencyProperty subFilesProperty = DependencyProperty.Register("subFiles", typeof(int), typeof(FolderViewModel), new PropertyMetadata(-2));
        public static readonly DependencyProperty subFoldersProperty = DependencyProperty.Register("subFolders", typeof(int), typeof(FolderViewModel), new PropertyMetadata(-2));
        /// <summary>
        /// When true, assigning Fsfolder skips previews, counts and date, and icon returns the
        /// small theme icons from application resources instead of pack images.
        /// </summary>
        public bool isLeftPanel = false;
        public bool isSubFolder = false;
        public static readonly DependencyProperty DateModifiedProperty = DependencyProperty.Register("DateModifiedDescription", typeof(string), typeof(FolderViewModel));
        /// <summary>
        /// Built lazily by gridBackground and then shared by all instances.
        /// </summary>
        private static ImageBrush mosaic = null;
        public static readonly DependencyProperty backgroundColorLabelProperty = DependencyProperty.Register("backgroundColorLabel", typeof(Brush), typeof(FolderViewModel), null);

        /// <summary>
        /// Translucent generic tile backgrounds, one of which backgroundColor picks by theme and
        /// wallpaper setting. All four are grey or exactly (130,120,110), so updateBackgroundLabel
        /// gives them the fixed theme gradient.
        /// </summary>
        static SolidColorBrush fb = new SolidColorBrush(Color.FromArgb(20, 120, 120, 120));
        static SolidColorBrush fb2 = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255));
        static SolidColorBrush fbW = new SolidColorBrush(Color.FromArgb(50, 50, 50, 50));
        static SolidColorBrush fbW2 = new SolidColorBrush(Color.FromArgb(80, 130, 120, 110));

        /// <summary>
        /// Freezing makes these shared brushes read-only, so one object can be handed to many
        /// bindings and used from other threads.
        /// </summary>
        static FolderViewModel()
        {
            fb.Freeze();
            fb2.Freeze();
            fbW.Freeze();
            fbW2.Freeze();
            WhiteBrush.Freeze();
            BlackBrush.Freeze();
        }

        /// <summary>
        /// In the dark theme the text is always white. In the white theme the choice follows the
        /// alpha of backgroundColor: known folders use alpha 220 or 255 (&gt; 200) and get white,
        /// while the generic fbW (alpha 50) and fbW2 (alpha 80) get the dark brown brush.
        /// </summary>
        public SolidColorBrush TextColor
        {
            get
            {
                if (MainWindow.instance.isWhite.HasValue && MainWindow.instance.isWhite.Value)
                {
                    Color col = Colors.Wheat;
                    SolidColorBrush scb = backgroundColor as SolidColorBrush;
                    if (scb != null)
                    {
                        col = scb.Color;
                    }
                    else
                    {
                        LinearGradientBrush egb = backgroundColor as LinearGradientBrush;
                        if (egb != null)
                        {
                            // Only the first gradient stop is used as the representative color.
                            col = egb.GradientStops[0].Color;
                        }
                    }

                    if (col.A > 200)
                        return WhiteBrush;
                    return BlackBrush;
                }
                return WhiteBrush;
            }
        }

        public int vWidth { get { return MainWindow.TileWidth; } }
        public int vHeight { get { return MainWindow.TileHeight; } }

        public string fullname
        {
            get
            {
                return _fsfolder.fullname;
            }
        }

        public string FName
        {
            get
            {
                return _fsfolder.FName;
            }
        }

        /// <summary>
        /// Assigning the folder refreshes the whole view model. Only FName is announced through
        /// PropertyChanged; every other value here is a dependency property that notifies on its
        /// own.
        /// </summary>
        public FSFolder Fsfolder { get { return _fsfolder; }
            set
            {
                _fsfolder = value;
                if (PropertyChanged != null)
                    PropertyChanged.Invoke(this, new PropertyChangedEventArgs("FName"));
                description = null;
                // The counts are copied from the folder before updateImages and
                // countFilesAndFolders run, because both branch on whether subFolders is still -2.
                subFiles = _fsfolder.subFiles;
                subFolders = _fsfolder.subFolders;
                // Previews are cleared so a reused view model does not keep showing the previous
                // folder's images.
                img1 = null;
                img2 = null;
                img3 = null;
                iconOpacity = 1;

                Animate = false;

                if (isLeftPanel == false)
                {
                    updateImages();
                    updateDescription();
                    countFilesAndFolders();

                    // Year 1 is the default DateTime, which is taken here as "no date known" and
                    // shown as an empty string.
                    if (_fsfolder.DateModified.Year != 1)
                        DateModifiedDescription = _fsfolder.DateModified.ToShortDateString() + " " + _fsfolder.DateModified.ToLongTimeString();
                    else
                        DateModifiedDescription = "";
                }

            }
        }

        /// <summary>
        /// Previews are only requested once the folder has been counted, so for a folder still at
        /// -2 the label is built from img1 alone, which is null after the Fsfolder reset.
        /// </summary>
        void updateImages()
        {
            if (subFolders != -2)
            {
                BackgroundFolderPreviewLoader.GetFolderImg(this);
            }
            updateBackgroundLabel();
        }
        /// <summary>
        /// With no img1 there is no label brush. Otherwise it derives from backgroundColor's color.
        /// Greys (R = G = B) and the fbW2 color (130,120,110) get a fixed warm gradient for the
        /// current theme; any other color fades from transparent to alpha 170 of itself. Example:
        /// My Music (0,84,128) gives a gradient from (0,0,84,128) to (170,0,84,128).
        /// </summary>
        public void updateBackgroundLabel()
        {
            if (img1 == null)
            {
                backgroundColorLabel = null;
                return;
            }
            bool isWhite = false;
            if (MainWindow.instance.isWhite.HasValue && MainWindow.instance.isWhite.Value)
                isWhite = true;
            Color col = Colors.Wheat;
            SolidColorBrush scb = backgroundColor as SolidColorBrush;
            if (scb != null)
            {
                col = scb.Color;
            }
            else
            {
                LinearGradientBrush egb = backgroundColor as LinearGradientBrush;
                if (egb != null)
                {
                    col = egb.GradientStops[0].Color;
                }
            }

            if ((col.R == col.G && col.R == col.B) || (col.R == 130 && col.G == 120 && col.B == 110))
            {
                if (isWhite)
                {
                    // An angle of 90 degrees runs the gradient from top to bottom, so the label
                    // darkens or lightens toward its lower edge.
                    backgroundColorLabel = new LinearGradientBrush(
                         Color.FromArgb(50, 255, 245, 235),
                       Color.FromArgb(180, 255,245,235), 90.0);
                }
                else
                {
                    backgroundColorLabel = new LinearGradientBrush(
                       Color.FromArgb(130, 45, 25, 14),
                       Color.FromArgb(200, 45,25,14), 90.0);
                }
            }
            else
            {
                backgroundColorLabel = new LinearGradientBrush(
                    Color.FromArgb(0, col.R, col.G, col.B),
                   Color.FromArgb(170, col.R, col.G, col.B), 90.0);
            }
        }

        public bool Animate
        {
            get { return (bool)GetValue(AnimateProperty); }
            set { SetValue(AnimateProperty, value); }
        }

        /// <summary>
        /// A folder still at -2 is queued with the background loader, which is expected to fill
        /// subFiles and subFolders later.
        /// </summary>
        protected void countFilesAndFolders()
        {
            if (subFolders == -2)
            {
                BackgroundFolderPreviewLoader.AddFolder(this);
            }
        }

        public int subFiles
        {
            get { return (int)GetValue(subFilesProperty); }
            // Writes the new count through to the wrapped folder as well, so the count persists
            // with the FSFolder. This requires Fsfolder to have been assigned first.
            set { SetValue(subFilesProperty, value); _fsfolder.subFiles = value; }
        }

        public int subFolders
        {
            get { return (int)GetValue(subFoldersProperty); }
            set { SetValue(subFoldersProperty, value); _fsfolder.subFolders = value; }
        }

        /// <summary>
        /// In the left panel, the checks run in order: a subfolder flag wins, then My Computer, the
        /// known folders, drive roots (a path ending in ":\" such as "C:\"), and finally the plain
        /// folder icon, each in its "_b" variant for the white theme. Tiles get a pack-URI image
        /// only for known folders and null otherwise.
        /// </summary>
        public BitmapImage icon
        {
            get
            {
                if (isLeftPanel)
                {
                    if (isSubFolder == true)
                        return Application.Current.FindResource(MainWindow.instance.isWhite.Value ? "folderIcon2_b" : "folderIcon2") as BitmapImage;
                    if (_fsfolder.fullname == FSNavigator.MyComputer)
                        return Application.Current.FindResource(MainWindow.instance.isWhite.Value ? "computerIcon_b" : "computerIcon") as BitmapImage;
                    if (_fsfolder.fullname == FSNavigator.pathMyDocuments || _fsfolder.fullname == FSNavigator.pathPublicDocuments)
                        return Application.Current.FindResource(MainWindow.instance.isWhite.Value ? "documentsIcon_b" : "documentsIcon") as BitmapImage;
                    if (_fsfolder.fullname == FSNavigator.pathMyPictures || _fsfolder.fullname == FSNavigator.pathPublicPictures)
                        return Application.Current.FindResource(MainWindow.instance.isWhite.Value ? "picturesIcon_b" : "picturesIcon") as BitmapImage;
                    if (_fsfolder.fullname == FSNavigator.pathMyMusic || _fsfolder.fullname == FSNavigator.pathPublicMusic)
                        return Application.Current.FindResource(MainWindow.instance.isWhite.Value ? "musicIcon_b" : "musicIcon") as BitmapImage;
                    if (_fsfolder.fullname == FSNavigator.pathMyVideos || _fsfolder.fullname == FSNavigator.pathPublicVideos)
                        return Application.Current.FindResource(MainWindow.instance.isWhite.Value ? "videosIcon_b" : "videosIcon") as BitmapImage;
                    if (_fsfolder.fullname == FSNavigator.pathMyDownloads || _fsfolder.fullname == FSNavigator.pathPublicDownloads)
                        return Application.Current.FindResource(MainWindow.instance.isWhite.Value ? "downloadsIcon_b" : "downloadsIcon") as BitmapImage;
                    if (_fsfolder.fullname == FSNavigator.pathPersonalFolders)
                        return Application.Current.FindResource(MainWindow.instance.isWhite.Value ? "personalFoldersIcon_b" : "personalFoldersIcon") as BitmapImage;
                    if (_fsfolder.fullname == FSNavigator.pathSharedFolders)
                        return Application.Current.FindResource(MainWindow.instance.isWhite.Value ? "publicFoldersIcon_b" : "publicFoldersIcon") as BitmapImage;
                    if (_fsfolder.fullname.EndsWith(":\\"))
                        return Application.Current.FindResource(MainWindow.instance.isWhite.Value ? "driveIcon_b" : "driveIcon") as BitmapImage;
                    return Application.Current.FindResource(MainWindow.instance.isWhite.Value ? "folderIcon_b" : "folderIcon") as BitmapImage;

                }
                Uri u = null;
                if (_fsfolder.fullname == FSNavigator.pathMyDocuments || _fsfolder.fullname == FSNavigator.pathPublicDocuments)
                {
                    u = new Uri("pack://application:,,,/images/documents.png");
                }
                if (_fsfolder.fullname == FSNavigator.pathMyPictures || _fsfolder.fullname == FSNavigator.pathPublicPictures)
                {
                    u = new Uri("pack://application:,,,/images/pictures.png");
                }
                if (_fsfolder.fullname == FSNavigator.pathMyMusic || _fsfolder.fullname == FSNavigator.pathPublicMusic)
                {
                    u = new Uri("pack://application:,,,/images/music.png");
                }
                if (_fsfolder.fullname == FSNavigator.pathMyVideos || _fsfolder.fullname == FSNavigator.pathPublicVideos)
                {
                    u = new Uri("pack://application:,,,/images/video.png");
                }
                if (_fsfolder.fullname == FSNavigator.pathMyDownloads || _fsfolder.fullname == FSNavigator.pathPublicDownloads)
                {
                    u = new Uri("pack://application:,,,/images/downloads.png");
                }
                if (_fsfolder.fullname == FSNavigator.pathPersonalFolders)
                {
                    u = new Uri("pack://application:,,,/images/perso.png");
                }
                if (_fsfolder.fullname == FSNavigator.pathSharedFolders)
                {
                    u = new Uri("pack://application:,,,/images/public.png");
                }
				if (u != null)
				{
	                // OnLoad caching reads the whole image during EndInit, and freezing lets the
	                // bitmap be shared. Each read of icon builds a new bitmap.
	                var img = new BitmapImage { CacheOption = BitmapCacheOption.OnLoad };
					img.BeginInit();
					img.UriSource = u;
					img.EndInit();
	                img.Freeze();
	                return img;
				}
                return null;

            }
        }

        public string DateModifiedDescription
        {
            get { return (string)GetValue(DateModifiedProperty); }
            set { SetValue(DateModifiedProperty, value); }
        }

        /// <summary>
        /// The mosaic overlay is returned only when icon is non-null, so only known-folder tiles
        /// get it. Reading icon here builds and discards a bitmap just to make that test.
        /// </summary>
        public ImageBrush gridBackground
        {
            get
            {
                if (mosaic == null)
                {
                    var img = new BitmapImage { CacheOption = BitmapCacheOption.OnLoad };
                    img.BeginInit();
                    img.UriSource = new Uri("pack://application:,,,/images/mosaic.png");
                    img.EndInit();
                    img.Freeze();
                    ImageBrush imgbr = new ImageBrush(img);
                    imgbr.Opacity = 0.3;
                    imgbr.Freeze();

                    mosaic = imgbr;
                }
                if (icon != null)
                {
                    return mosaic;

                }
                return null;
            }
        }

        public Brush backgroundColorLabel
        {
            get
            {
                return (Brush)GetValue(backgroundColorLabelProperty);
            }
            set
            {
                SetValue(backgroundColorLabelProperty, value);
            }
        }

        public Brush backgroundColor
        {
            get
            {
                // With a wallpaper shown, the alpha of 220 lets it show faintly through the
                // colored known-folder tiles; otherwise they are opaque (255).
                byte dw = (byte)(MainWindow.instance.displayWallpaper ? 220 : 255);
                // Only the personal "My" paths get their own colors here. The public counterparts
                // fall through to the generic theme brushes, and each call for a known folder
                // allocates a fresh brush.
                if (_fsfolder.fullname == FSNavigator.pathMyDocuments)
                    return new SolidColorBrush(Color.FromArgb(dw, 80, 140, 0));
                if (_fsfolder.fullname == FSNavigator.pathMyPictures)
                    return new SolidColorBrush(Color.FromArgb(dw, 150, 25, 65));
                if (_fsfolder.fullname == FSNavigator.pathMyMusic)
                    return new SolidColorBrush(Color.FromArgb(dw, 0, 84, 128));
                if (_fsfolder.fullname == FSNavigator.pathMyVideos)
                    return new SolidColorBrush(Color.FromArgb(dw, 170, 64, 0));
                if (_fsfolder.fullname == FSNavigator.pathMyDownloads)
                    return new SolidColorBrush(Color.FromArgb(dw, 220, 170, 0));
                if (_fsfolder.fullname == FSNavigator.pathPersonalFolders)
                    return new SolidColorBrush(Color.FromArgb(dw, 0, 70, 80));
                if (_fsfolder.fullname == FSNavigator.pathSharedFolders)
                    return new SolidColorBrush(Color.FromArgb(dw, 110, 0, 0));

                if (MainWindow.instance.isWhite.HasValue && MainWindow.instance.isWhite.Value)
                {
                    if (MainWindow.instance.displayWallpaper)
                        return fbW2;
                    return fbW;
                }

                if (MainWindow.instance.displayWallpaper)
                    return fb2;
                return fb;
            }
        }

        /// <summary>
        /// A single Random is shared by all instances; each read of beginTime returns a new delay
        /// from 0 to 3499 ms, because Next excludes its upper bound.
        /// </summary>
        static Random r = new Random();
        public TimeSpan beginTime
        {
            get
            {
                return new TimeSpan(0, 0, 0, 0, r.Next(0, 3500));
            }
        }

        public static readonly DependencyProperty descriptionProperty = DependencyProperty.Register("description", typeof(string), typeof(FolderViewModel), null);

        public string description
        {
            get
            {
                return (string)GetValue(descriptionProperty);
            }
            set
            {
                SetValue(descriptionProperty, value);
            }
        }

        public static readonly DependencyProperty img1Property = DependencyProperty.Register("img1", typeof(ImageSource), typeof(FolderViewModel), null);

        public ImageSource img1
        {
            get
            {
                return (ImageSource)GetValue(img1Property);
            }
            set
            {
                SetValue(img1Property, value);
            }
        }

        public static readonly DependencyProperty img2Property = DependencyProperty.Register("img2", typeof(ImageSource), typeof(FolderViewModel), null);

        public ImageSource img2
        {
            get
            {
                return (ImageSource)GetValue(img2Property);
            }
            set
            {
                SetValue(img2Property, value);
            }
        }

        public static readonly DependencyProperty img3Property = DependencyProperty.Register("img3", typeof(ImageSource), typeof(FolderViewModel), null);

        public ImageSource img3
        {
            get
            {
                return (ImageSource)GetValue(img3Property);
            }
            set
            {
                SetValue(img3Property, value);
            }
        }


        public static readonly DependencyProperty iconOpacityProperty = DependencyProperty.Register("iconOpacity", typeof(double), typeof(FolderViewModel), new PropertyMetadata(1.0));

        public double iconOpacity
        {
            get
            {
                return (double)GetValue(iconOpacityProperty);
            }
            set
            {
                SetValue(iconOpacityProperty, value);
            }
        }

        /// <summary>
        /// A folder with zero subfolders and zero files shows the localized "EMPTY" text, and -1
        /// shows "---". Anything else, including the -2 "not counted" marker, clears the
        /// description.
        /// </summary>
        public void updateDescription()
        {
            if (subFolders == 0 && subFiles == 0)
            {
                description = UI.getText("EMPTY");
            }
            else if (subFolders == -1)
            {
                description = "---";
            }
            else
            {
                description = null;
            }
        }
        /// <summary>
        /// Raised only for FName, from the Fsfolder setter.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
    }

}
