/*
 * Wraps an FSFile as a bindable tile model: assigning FsFile resets the display state, then queues
 * the item on the background info, icon or thumbnail loaders depending on its kind and extension.
 * It also picks fill and border brushes by extension and fills the size line from the main
 * window's view mode and sort order. Nearly all displayed values are dependency properties, so
 * bound views see changes made after the setter returns. GetAnimDuration chooses a short fade only
 * when no picture is present or cached for the file. Everything except the tile size reads the
 * wrapped file, so FsFile must be assigned first.
 */
using System;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WPFExplorer
{
  public class FileViewModel : DependencyObject
  {
    /// <summary>
    /// Null until FsFile is assigned; fullname, the colour getters and GetAnimDuration dereference
    /// it and would throw before then.
    /// </summary>
    private FSFile _fsfile;

    /// <summary>
    /// Read from MainWindow on each access rather than stored, so every tile reports the current
    /// shared tile size.
    /// </summary>
    public int vWidth
    {
      get
      {
        return MainWindow.TileWidth;
      }
    }

    public int vHeight
    {
      get
      {
        return MainWindow.TileHeight;
      }
    }


    public String fullname
    {
      get
      {
        return _fsfile.fullname;
      }
    }

    /// <summary>
    /// Registered with null metadata, so FName defaults to null until FsFile copies the file's name
    /// in.
    /// </summary>
    public static readonly DependencyProperty FNameProperty =
        DependencyProperty.Register("FName", typeof(String), typeof(FileViewModel), null);

    public String FName
    {
      get { return (String)GetValue(FNameProperty); }
      set { SetValue(FNameProperty, value); }
    }

    public static readonly DependencyProperty DescriptionProperty =
       DependencyProperty.Register("Description", typeof(String), typeof(FileViewModel), null);

    public String Description
    {
      get { return (String)GetValue(DescriptionProperty); }
      set { SetValue(DescriptionProperty, value); }
    }

    public FSFile FsFile
    {
      get
      {
        return _fsfile;
      }
      set
      {
        // The previous file's image and icon are cleared before any loader is queued, so a view
        // model reassigned to another file does not keep showing the old picture.
        _fsfile = value;
        FName = _fsfile.FName;
        Description = null;

        backgroundImage = null;
        icon = null;
        // Music only gets the info loader; images skip this whole chain and receive only the
        // thumbnail request further down.
        if (_fsfile.IsMusic)
        {
          BackgroundInfoLoader.AddItem(this);
        }
        else if (!_fsfile.IsImage)
        {
          if (_fsfile.IsVideo)
          {
            // A video gets the shared static icon from application resources; FindResource throws
            // if the key is missing.
            icon = (BitmapImage)Application.Current.FindResource("videoIcon");
          }
          else if (_fsfile.ext.ToLower() == ".exe" || _fsfile.ext.ToLower() == ".lnk" || _fsfile.ext.ToLower() == ".ico")
          {
            // Executables, shortcuts and icon files queue both the icon and the info loaders, just
            // as the general branch below does.
            BackgroundIconLoader.AddImage(this);
            BackgroundInfoLoader.AddItem(this);
          }
          else
          {
            BackgroundIconLoader.AddImage(this);
            BackgroundInfoLoader.AddItem(this);
          }
        }

        // Brushes are computed once here from the extension and are not recomputed unless FsFile
        // is assigned again.
        borderColor = GetBorderColor;
        backgroundColor = GetBackgroundColor;
        ImgSize = new Size(0, 0);

        // Uses the current culture's short date and long time formats, so the exact text varies
        // with system settings.
        DateModifiedDescription = FsFile.DateModified.ToShortDateString() + " " + FsFile.DateModified.ToLongTimeString();

        // In tile view (listView false) sorted by date, the size line shows the sort date instead
        // of the size; for example, a DateCreated sort shows the creation timestamp. List view or
        // any other sort falls through to the size text.
        if (!MainWindow.instance.listView && MainWindow.instance.currentSort == SortType.DateModified)
        {
          SizeDescription = FsFile.DateModified.ToShortDateString() + " " + FsFile.DateModified.ToLongTimeString();
        }
        else if (!MainWindow.instance.listView && MainWindow.instance.currentSort == SortType.DateCreated)
        {
          SizeDescription = FsFile.DateCreated.ToShortDateString() + " " + FsFile.DateCreated.ToLongTimeString();
        }
        else if (_fsfile.ext.ToLower() != ".lnk")
        {
          // Shortcuts get no size text; every other file gets the formatted byte size.
          SizeDescription = GetSizeDescription;
        }
        else
        {
          SizeDescription = null;
        }

        // backgroundImage was cleared at the top of this setter, so this queues a thumbnail
        // request unless a loader call above already supplied an image.
        if (_fsfile.IsImageOrVideo && backgroundImage == null)
        {
          // load thumbnail
          BackgroundThumbnailLoader.AddImage(this);
        }

        // Resets the animation flag for the newly assigned file.
        Animate = false;
      }
    }

    public static readonly DependencyProperty AnimateProperty =
      DependencyProperty.Register("Animate", typeof(bool), typeof(FileViewModel), new PropertyMetadata(false));

    public bool Animate
    {
      get
      {
        return (bool)GetValue(AnimateProperty);
      }
      set
      {
        SetValue(AnimateProperty, value);
      }
    }

    /// <summary>
    /// Returns a 200 ms fade only when the tile has neither image nor icon and the file is not in
    /// the image cache; otherwise the duration is zero, so cached or already loaded content appears
    /// without a fade.
    /// </summary>
    public Duration GetAnimDuration
    {
      get
      {
        if (backgroundImage == null && icon == null && !ImageCacheManager.isCached(_fsfile.fullname))
        {
          return new Duration(new TimeSpan(0, 0, 0, 0, 200));
        }
        return new Duration(new TimeSpan(0));
      }
    }

    /// <summary>
    /// Default fill for any extension not matched below: mostly opaque (alpha 225) dark blue-green.
    /// </summary>
    private Color bgColor = Color.FromArgb(225, 25, 65, 85);
    /// <summary>
    /// Checks run top to bottom and the first match wins; each compare lowercases the extension, so
    /// ".JPG" matches ".jpg". Gradients use the (start, end, angle) constructor, with 75 or 0
    /// degrees.
    /// </summary>
    public Brush GetBackgroundColor
    {
      get
      {
        // the imageOrVideo colors are faded out, to make them stand back a little

        if (_fsfile.IsImageOrVideo)
        {
          // Video and JPEG-family files share the darkest fill; other image types get lighter
          // greys or the magenta fallback below.
          if (_fsfile.IsVideo)
          {
            // Video and the JPEG family share the darkest fill; PNG and GIF get progressively
            // lighter greys.
            return new SolidColorBrush(Color.FromArgb(200, 30, 30, 30));
          }
          if (_fsfile.ext.ToLower() == ".jpg" || _fsfile.ext.ToLower() == ".jpeg" || _fsfile.ext.ToLower() == ".heif" || _fsfile.ext.ToLower() == ".heic")
          {
            return new SolidColorBrush(Color.FromArgb(200, 30, 30, 30));
          }
          if (_fsfile.ext.ToLower() == ".png")
          {
            return new SolidColorBrush(Color.FromArgb(200, 64, 64, 64));
          }
          if (_fsfile.ext.ToLower() == ".gif")
          {
            return new SolidColorBrush(Color.FromArgb(200, 128, 128, 128));
          }
          // Any other image or video type ends here with the magenta fill.
          return new SolidColorBrush(Color.FromArgb(200, 133, 0, 65));
        }
        if (_fsfile.ext.ToLower() == ".exe")
        {
          return new LinearGradientBrush(Color.FromArgb(255, 220, 170, 0), Color.FromArgb(255, 255, 150, 0), 75);
        }
        if (_fsfile.ext.ToLower() == ".lnk")
        {
          return new LinearGradientBrush(Color.FromArgb(255, 220, 170, 0), Color.FromArgb(255, 255, 150, 0), 75);
        }
        if (_fsfile.ext.ToLower() == ".zip")
        {
          return new LinearGradientBrush(Color.FromArgb(225, 90, 50, 110), Color.FromArgb(225, 120, 50, 110), 0);
        }
        if (_fsfile.IsMusic)
        {
          return new SolidColorBrush(Color.FromArgb(255, 0, 84, 128));
        }
        if (_fsfile.ext.ToLower() == ".txt" || _fsfile.ext.ToLower() == ".rtf" || _fsfile.ext.ToLower() == ".log" || _fsfile.ext.ToLower() == ".xml"
          || _fsfile.ext.ToLower() == ".xaml" || _fsfile.ext.ToLower() == ".ini" || _fsfile.ext.ToLower() == ".inf" || _fsfile.ext.ToLower() == ".conf"
          || _fsfile.ext.ToLower() == ".config" || _fsfile.ext.ToLower() == ".lang" || _fsfile.ext.ToLower() == ".html"
          || _fsfile.ext.ToLower() == ".htm" || _fsfile.ext.ToLower() == ".dtd")
        {
          return new LinearGradientBrush(Color.FromArgb(225, 66, 105, 165), Color.FromArgb(225, 81, 130, 186), 0);
        }
        if (_fsfile.ext.ToLower() == ".doc" || _fsfile.ext.ToLower() == ".docx")
        {
          return new LinearGradientBrush(Color.FromArgb(225, 36, 80, 195), Color.FromArgb(225, 51, 110, 225), 0);
        }
        if (_fsfile.ext.ToLower() == ".xls" || _fsfile.ext.ToLower() == ".xlsx")
        {
          return new LinearGradientBrush(Color.FromArgb(225, 57, 130, 90), Color.FromArgb(225, 70, 160, 111), 0);
        }
        if (_fsfile.ext.ToLower() == ".ppt" || _fsfile.ext.ToLower() == ".pptx" || _fsfile.ext.ToLower() == ".pps")
        {
          return new LinearGradientBrush(Color.FromArgb(225, 220, 97, 65), Color.FromArgb(225, 227, 120, 80), 0);
        }
        if (_fsfile.ext.ToLower() == ".pdf")
        {
          return new SolidColorBrush(Color.FromArgb(225, 128, 0, 0));
        }
        if (_fsfile.ext.ToLower() == ".ico")
        {
          return new SolidColorBrush(Color.FromArgb(225, 180, 180, 180));
        }
        if (_fsfile.ext.ToLower() == ".js")
        {
          return new LinearGradientBrush(Color.FromArgb(255, 50, 130, 0), Color.FromArgb(255, 50, 160, 0), 75);
        }
        if (_fsfile.ext.ToLower() == ".asp" || _fsfile.ext.ToLower() == ".aspx" || _fsfile.ext.ToLower() == ".php"
          || _fsfile.ext.ToLower() == ".cs" || _fsfile.ext.ToLower() == ".vb" || _fsfile.ext.ToLower() == ".java"
          || _fsfile.ext.ToLower() == ".c" || _fsfile.ext.ToLower() == ".cpp" || _fsfile.ext.ToLower() == ".h")
        {
          return new LinearGradientBrush(Color.FromArgb(255, 180, 180, 0), Color.FromArgb(255, 140, 140, 0), 75);
        }
        if (_fsfile.ext.ToLower() == ".sln" || _fsfile.ext.ToLower() == ".csproj" || _fsfile.ext.ToLower() == ".vbproj" || _fsfile.ext.ToLower() == ".vcxproj")
        {
          return new LinearGradientBrush(Color.FromArgb(255, 150, 150, 0), Color.FromArgb(255, 90, 90, 0), 75);
        }
        if (_fsfile.ext.ToLower() == ".css")
        {
          return new LinearGradientBrush(Color.FromArgb(225, 66, 105, 140), Color.FromArgb(225, 81, 130, 160), 0);
        }
        // Only reached after every named type above failed to match, so an .exe keeps its own
        // gradient even if this check would also flag it.
        if (FSFile.extIsDangerousFileType(_fsfile.ext.ToLower()))
        {
          return new LinearGradientBrush(Color.FromArgb(255, 190, 120, 0), Color.FromArgb(255, 180, 80, 0), 75);
        }

        return new SolidColorBrush(bgColor);
      }
    }

    /// <summary>
    /// Covers fewer extensions than the fill: text formats beyond .log and .xml, code files and
    /// .css all get the default border.
    /// </summary>
    public SolidColorBrush GetBorderColor
    {
      get
      {
        // the imageOrVideo colors have no border
        if (_fsfile.IsImageOrVideo)
        {
          // Alpha 0 makes the border fully transparent for images and videos while still supplying
          // a brush.
          return new SolidColorBrush(Color.FromArgb(0, 133, 25, 65));
        }

        if (_fsfile.ext.ToLower() == ".exe")
        {
          // Non-image borders use alpha 128, roughly half transparent, tinted to match the fill.
          return new SolidColorBrush(Color.FromArgb(128, 220, 170, 0));
        }
        if (_fsfile.ext.ToLower() == ".lnk")
        {
          return new SolidColorBrush(Color.FromArgb(128, 220, 170, 0));
        }
        if (_fsfile.ext.ToLower() == ".zip")
        {
          return new SolidColorBrush(Color.FromArgb(128, 100, 50, 100));
        }
        if (_fsfile.IsMusic)
        {
          return new SolidColorBrush(Color.FromArgb(128, 0, 84, 128));
        }
        if (_fsfile.ext.ToLower() == ".doc" || _fsfile.ext.ToLower() == ".docx"
          || _fsfile.ext.ToLower() == ".txt" || _fsfile.ext.ToLower() == ".rtf"
          || _fsfile.ext.ToLower() == ".log" || _fsfile.ext.ToLower() == ".xml")
        {
          return new SolidColorBrush(Color.FromArgb(128, 0, 60, 128));
        }
        if (_fsfile.ext.ToLower() == ".xls" || _fsfile.ext.ToLower() == ".xlsx")
        {
          return new SolidColorBrush(Color.FromArgb(128, 60, 120, 0));
        }
        if (_fsfile.ext.ToLower() == ".ppt" || _fsfile.ext.ToLower() == ".pptx" || _fsfile.ext.ToLower() == ".pps")
        {
          return new SolidColorBrush(Color.FromArgb(128, 180, 65, 0));
        }
        if (_fsfile.ext.ToLower() == ".pdf")
        {
          return new SolidColorBrush(Color.FromArgb(128, 128, 0, 0));
        }

        return new SolidColorBrush(Color.FromArgb(128, 25, 65, 100));
      }
    }



    public static readonly DependencyProperty SizeDescriptionProperty =
      DependencyProperty.Register("SizeDescription", typeof(String), typeof(FileViewModel));

    public string SizeDescription
    {
      get { return (string)GetValue(SizeDescriptionProperty); }
      set { SetValue(SizeDescriptionProperty, value); }
    }

    /// <summary>
    /// Registered under the name "DateModifiedDescription", which is the name bindings must use,
    /// not the field's name.
    /// </summary>
    public static readonly DependencyProperty DateModifiedProperty =
      DependencyProperty.Register("DateModifiedDescription", typeof(String), typeof(FileViewModel));

    public string DateModifiedDescription
    {
      get { return (string)GetValue(DateModifiedProperty); }
      set { SetValue(DateModifiedProperty, value); }

    }

    /// <summary>
    /// Private and used only by the FsFile setter; number formatting is left to
    /// FSNavigator.getSizeText.
    /// </summary>
    private String GetSizeDescription
    {
      get
      {
        return FSNavigator.getSizeText(_fsfile.size);
      }
    }

    /// <summary>
    /// Defaults to Collapsed; nothing in this class changes it.
    /// </summary>
    public static readonly DependencyProperty infoVisibilityProperty =
      DependencyProperty.Register("infoVisibility", typeof(Visibility), typeof(FileViewModel), new PropertyMetadata(Visibility.Collapsed));

    public Visibility infoVisibility
    {
      get
      {
        return (Visibility)GetValue(infoVisibilityProperty);
      }
      set
      {
        SetValue(infoVisibilityProperty, value);
      }
    }

    public static readonly DependencyProperty backgroundColorProperty =
      DependencyProperty.Register("backgroundColor", typeof(Brush), typeof(FileViewModel), new PropertyMetadata(null));

    public Brush backgroundColor
    {
      get
      {
        return (Brush)GetValue(backgroundColorProperty);
      }
      set
      {
        SetValue(backgroundColorProperty, value);
      }
    }

    public static readonly DependencyProperty borderColorProperty =
      DependencyProperty.Register("borderColor", typeof(SolidColorBrush), typeof(FileViewModel), new PropertyMetadata(null));

    public SolidColorBrush borderColor
    {
      get
      {
        return (SolidColorBrush)GetValue(borderColorProperty);
      }
      set
      {
        SetValue(borderColorProperty, value);
      }
    }

    /// <summary>
    /// The FsFile setter resets this to 0×0 for each newly assigned file.
    /// </summary>
    public static readonly DependencyProperty ImgSizeProperty =
      DependencyProperty.Register("ImgSize", typeof(Size), typeof(FileViewModel), new PropertyMetadata(new Size(0, 0)));

    public Size ImgSize
    {
      get
      {
        return (Size)GetValue(ImgSizeProperty);
      }
      set
      {
        SetValue(ImgSizeProperty, value);
      }
    }

    public static readonly DependencyProperty iconProperty =
      DependencyProperty.Register("icon", typeof(ImageSource), typeof(FileViewModel), null);

    public ImageSource icon
    {
      get
      {
        return (ImageSource)GetValue(iconProperty);
      }
      set
      {
        SetValue(iconProperty, value);
      }
    }

    /// <summary>
    /// Defaults to UniformToFill; this class never sets it.
    /// </summary>
    public static readonly DependencyProperty fillProperty =
      DependencyProperty.Register("fill", typeof(Stretch), typeof(FileViewModel), new PropertyMetadata(Stretch.UniformToFill));

    public Stretch fill
    {
      get
      {
        return (Stretch)GetValue(fillProperty);
      }
      set
      {
        SetValue(fillProperty, value);
      }
    }

    /// <summary>
    /// Cleared whenever FsFile is assigned; while it stays null, GetAnimDuration can return the
    /// non-zero fade.
    /// </summary>
    public static readonly DependencyProperty backgroundImageProperty =
     DependencyProperty.Register("backgroundImage", typeof(ImageSource), typeof(FileViewModel), null);

    public ImageSource backgroundImage
    {
      get
      {
        return (ImageSource)GetValue(backgroundImageProperty);
      }
      set
      {
        SetValue(backgroundImageProperty, value);
      }
    }
  }
}
