/*
 * Runs the main window of a tabbed file browser. Each tab pairs a TabButton, a MetroListBox and an
 * FSNavigator, all registered in tabMgr, and the current* fields point at the selected tab's set.
 * When a navigator finishes, fs_NavigationComplete recolours the chrome, rebuilds the location bar
 * and resets toolbar and selection state. LoadSettings reads the static settingsStorage, and the
 * menu handlers write it back. Background threads drive the clock, the media position and copy or
 * move jobs, and hand their UI work to the Dispatcher. Dialogs are hosted one at a time in pnlHost
 * and animated in and out by displayPanel and pnlHost_Close.
 */
using Microsoft.WindowsAPICodePack.Shell;
using NativeOp;
using SetupImmersiveExplorer;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Xml.Linq;
using WPFExplorer.Dialogs;
using WPFExplorer.FS;
using FileSystemEntry = WPFExplorer.FileSystemEntry;
using Screen = System.Windows.Forms.Screen;

namespace WPFExplorer
{
    /// <summary>
    /// Logique d'interaction pour MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds the copy or move that btnCopy_Click or btnMove_Click started while the user picks
        /// a destination; it is non-null while that choice is pending. btnCopyMoveHere_Click hands
        /// it to a worker thread and clears it, and btnCancelCopyMove_Click disposes it.
        /// refreshCopyMoveHereButton and lbFiles_TouchDown read it to adapt the UI.
        /// </summary>
        FSOperationInfo current_fsoperationinfo = null;

        /// <summary>
        /// The storyboard "vsb" from mainMediaElement's resources drives audio playback. Its first
        /// child, kept in mtl, is the MediaTimeline whose Source OpenItem sets before calling
        /// Begin. The player timer polls this storyboard's clock state and position.
        /// </summary>
        Storyboard mpsb;
        MediaTimeline mtl = null;
        /// <summary>
        /// Music file most recently started by OpenItem; mainMediaElement_MediaOpened reads its
        /// shell properties to build the track description.
        /// </summary>
        FSFile filePlaying = null;
        /// <summary>
        /// Polling thread created by startPlayerTimer. MediaOpened stops any previous one before
        /// starting a new one, so this field keeps at most one instance.
        /// </summary>
        Thread threadPlayerTimer = null;

        /// <summary>
        /// Tab button whose list box and navigator are current; lbTabButtons_SelectionChanged
        /// updates it together with currentTabLbFiles and currentTabFS.
        /// </summary>
        TabButton currentTab = null;
        /// <summary>
        /// List box that most recently became hidden; M_IsVisibleChanged compares against it so
        /// that the layout is refreshed only on a real tab switch.
        /// </summary>
        MetroListBox lastLB = null;
        /// <summary>
        /// Counts new-tab clicks without a premium licence. btnNewTab_Click shows the purchase
        /// message from the second click on, and nagscreendisplayed limits it to once per run.
        /// </summary>
        int newtabclicked = 0;
        bool nagscreendisplayed;

        /// <summary>
        /// Monitor rectangle captured by btnFullscreen_Click when it toggles out of a maximized
        /// state; it is the basis for a centred restore size of 80 percent.
        /// </summary>
        Rect oldPos;
        /// <summary>
        /// isGoingFullscreen marks the brief Normal state that btnFullscreen_Click passes through,
        /// so Window_SizeChanged skips its restore logic for that one event; fullscreen is the mode
        /// itself.
        /// </summary>
        public bool isGoingFullscreen;
        public bool fullscreen;
        /// <summary>
        /// WindowChrome removed while fullscreen so the window cannot be dragged. It is put back on
        /// exit by btnFullscreen_Click, or by Window_SizeChanged when the window is restored.
        /// </summary>
        WindowChrome savedChrome;
        /// <summary>
        /// Two-step handshake after leaving fullscreen: btnFullscreen_Click sets
        /// workaroundJustExitedFullscreen, the next maximized size change turns it into
        /// workaroundCanResize, and the size change after that restores ResizeMode.CanResize.
        /// </summary>
        bool workaroundJustExitedFullscreen = false;
        bool workaroundCanResize = false;

        /// <summary>
        /// Taskbar identity last applied through TaskbarIcon.SetWindowInfo; checkWindowInfo,
        /// ApplyWindowInfo and PrepareFolderPin compare against it to avoid repeating the same
        /// call.
        /// </summary>
        string currentWindowId;

        /// <summary>
        /// isWhite is the light theme currently applied to icons and resources, and stays null
        /// until SetBackgroundColor first gets past its guards. previousWhite is the last value
        /// requested and is used to ignore repeated requests.
        /// </summary>
        public bool? isWhite;
        public bool? previousWhite;

        /// <summary>
        /// List box, navigator and UIFSNavigator of the selected tab; most handlers act through
        /// these fields rather than looking the tab up again.
        /// </summary>
        internal MetroListBox currentTabLbFiles = null;
        public FSNavigator currentTabFS;
        public UIFSNavigator uiFSNavigator;
        /// <summary>
        /// Alpha of the top and bottom colour bands. LoadSettings replaces it with the stored value
        /// (default 195); 192 only applies before the settings are read.
        /// </summary>
        public byte TopBottomOpacity = 192;

        /// <summary>
        /// Set by Window_KeyDown when a key goes down while a dialog is hosted in pnlHost, so that
        /// Window_KeyUp swallows the matching release.
        /// </summary>
        public bool ignoreKeyUp;

        /// <summary>
        /// Sort key and direction. The sort menu handlers flip or reset them and save both as
        /// strings, which LoadSettings reads back.
        /// </summary>
        public SortType currentSort = SortType.Name;
        public SortDirection currentSortDirection = SortDirection.Ascending;
        /// <summary>
        /// Cycled by btnHiddenFilesSwitch and btnHiddenProtectedFilesSwitch. It is never written to
        /// settings, so each run starts with None.
        /// </summary>
        public HiddenFilesVisibility currentHiddenFilesVisibility = HiddenFilesVisibility.None;

        /// <summary>
        /// Set by the arrow, Back and Escape keys. fs_NavigationComplete then selects the first
        /// item that isn't a Separator and clears the flag, so keyboard users land on an entry
        /// after navigating.
        /// </summary>
        bool keyboardnavigated;
        public bool displayWallpaper;
        /// <summary>
        /// Clipboard path accepted by ShowPathOptionsPopup and consumed by mnuPastePath_Click,
        /// which clears it afterwards.
        /// </summary>
        string pasteText;

        /// <summary>
        /// Manual choice between list and tiles; the listView getter uses it only when
        /// listViewAutomatic is false.
        /// </summary>
        public bool _listView;

        public bool displayLocalDrives;
        public bool displayCommonFolders;
        

        /// <summary>
        /// tabMgr maps each tab button to its list box, navigator and TabInfo. tabReady is false
        /// from NewTab until that tab's list box has loaded. Tabs requested in the meantime wait in
        /// queuedTabs as paths (null for an empty tab) and are created one per load.
        /// </summary>
        public TabManager tabMgr = new TabManager();
        bool tabReady = true;
        ArrayList queuedTabs = new ArrayList();
        /// <summary>
        /// Minimum window size in device-independent pixels, enforced by Window_SizeChanged and
        /// tbResize_DragDelta.
        /// </summary>
        int minWidth = 500;
        int minHeight = 300;
        /// <summary>
        /// Holds "Auto", "White" or another stored value; ApplyColors refreshes it from the
        /// "BackgroundColor" setting each time it runs.
        /// </summary>
        string BackgroundColorStyle = "Auto";
        /// <summary>
        /// Cache for isFirstStartSinceUpdate; it stays null until the first call computes it.
        /// </summary>
        private bool? _isFirstStartSinceUpdate = null;
        private bool _ToolbarVisible = false;
        /// <summary>
        /// While true, the ToolbarVisible setter refuses to hide the toolbar; btnShowToolbar_Click
        /// toggles it.
        /// </summary>
        private bool ToolbarAlwaysVisible = false;
        private bool _ImageLabelsVisible = false;
        /// <summary>
        /// Folder of user-pinned taskbar shortcuts under the roaming application data folder. The
        /// taskbar identity code checks for shortcut files here to decide which identity to apply.
        /// </summary>
        readonly string taskbarFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar\";
        /// <summary>
        /// Set by a touch on a file list and cleared after the next left-button release. While it
        /// is set, the mouse-down that follows the touch does not clear the selection, and
        /// selection mode does not open items.
        /// </summary>
        bool touched = false;
        private bool _isInSelectionMode;

        /// <summary>
        /// Time and window position of the last click in selection mode; a second click within 450
        /// ms at the same position opens the item.
        /// </summary>
        private DateTime lastClick = DateTime.Now;
        private Point lastClickPos;
        /// <summary>
        /// Whether the open in progress came from touch; with the default "AskTouch" setting,
        /// OpenItem asks for confirmation only in that case.
        /// </summary>
        private bool lastOpenOperationTouch;
        /// <summary>
        /// When set, pnlHost_Close refreshes the current folder as a dialog closes, but only while
        /// no wallpaper is shown.
        /// </summary>
        public bool doRefresh;
        bool isNavigatingToSelected;
        /// <summary>
        /// Tile zoom step from 0 to 5; CalcTileSize turns it into tile dimensions.
        /// </summary>
        int TileZoomLevel = 0;
        /// <summary>
        /// True until the first SetBackgroundColor call, which applies the colours directly instead
        /// of animating them from the XAML defaults.
        /// </summary>
        bool skipBackgroundColorAnim = true;

        /// <summary>
        /// Cleared by MainWindow_Closed.
        /// </summary>
        public bool running = true;
        public bool useNativeViewerAudio = true;
        public bool useNativeViewerPictures = true;
        public bool useNativeViewerVideos = true;
        /// <summary>
        /// Settings store shared by the whole program. entries is a string dictionary, and Save
        /// writes it out. Several handlers change entries without saving, so those changes are
        /// written only at the next Save, at the latest in Window_Closed.
        /// </summary>
        public static SettingsStorage settingsStorage = new SettingsStorage();
        public static bool isAnimating = false;
        public static bool lightMode = false;
        /// <summary>
        /// Alpha of the middle band. It is -1 until LoadSettings reads it, and SetBackgroundColor
        /// does nothing while it is -1.
        /// </summary>
        public int MiddleOpacity = -1;

        /// <summary>
        /// Static tile size shared by all tabs. CalcTileSize sets it in tile mode, and
        /// refreshlistview sets it for list rows.
        /// </summary>
        public static int TileWidth = 160;
        public static int TileHeight = 120;
        public bool blurEffect = true;
        private bool animateWallpaper = true;
        public bool listViewAutomatic = true;
        bool keyDown = false;
        public bool useExifThumbnails = true;
        /// <summary>
        /// UI scale factor computed in MainWindow_Loaded, not dots per inch: at 144 DPI, M11 of the
        /// device transform is 96/144, so dpi becomes 1.5. A value of -1 means it has not been
        /// computed yet.
        /// </summary>
        public double dpi = -1;

        /// <summary>
        /// Version stored before this run, loaded by isFirstStartSinceUpdate ("unknown" if none).
        /// The checks for the "1.5" prefix use it to remove files left by earlier versions.
        /// </summary>
        public string lastStartVersion = "";
        /// <summary>
        /// False until setLeftPanelState first runs. That first call wires the storyboard Completed
        /// handlers and hides a hidden panel without animation.
        /// </summary>
        bool leftPanelInitialized = false;
        /// <summary>
        /// _verticalScrolling is the user's preference; _cachedverticalScrolling is the effective
        /// orientation the verticalScrolling getter last pushed to the panel.
        /// </summary>
        bool _verticalScrolling = true;

        public bool _cachedverticalScrolling = true;
        /// <summary>
        /// Holds "Full", "Partial" or "Hidden". LefPanelStateOriginal holds "Full" only while
        /// Window_SizeChanged has narrowed the panel to Partial for a small window, so that
        /// widening the window can restore it.
        /// </summary>
        string LeftPanelState = "Full";
        string LefPanelStateOriginal = "";

        /// <summary>
        /// Brushes and close-button images shared by all tab buttons; UpdateTabWidth picks the
        /// black set for the light theme.
        /// </summary>
        private static Brush brushBlack = new SolidColorBrush(Colors.Black);
        private static Brush brushWhite = new SolidColorBrush(Colors.White);
        private static BitmapImage imgCloseWhite = new BitmapImage(new Uri(@"images/close.png", UriKind.Relative));
        private static BitmapImage imgCloseBlack = new BitmapImage(new Uri(@"images/close_b.png", UriKind.Relative));

        /// <summary>
        /// Gives the process an explicit AppUserModelID, which the taskbar uses to group its
        /// windows. MainWindow_Loaded calls it only where taskbar pinning is supported.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "SetCurrentProcessExplicitAppUserModelID")]
        private static extern int SetCurrentProcessExplicitAppUserModelID([MarshalAs(UnmanagedType.LPWStr)] string name);

        /// <summary>
        /// The single main window, reached through MainWindow.instance by code here and elsewhere.
        /// </summary>
        public static MainWindow instance = null;
        public MainWindow()
        {
            // Assigned first, so that anything reached during construction through
            // MainWindow.instance already finds this window.
            instance = this;
            // Settings load before anything else, because the version check and LoadSettings below
            // both read settingsStorage.
            settingsStorage.Load();

            LicensingInfo.loadKey();

            UI.init();

            // For a language file whose name starts with "zh", the four font resources are
            // replaced before InitializeComponent, so the XAML picks up the replacement families.
            if(UI.loadedLanguageFile.StartsWith("zh"))
            {
                Application.Current.Resources["defaultFont"] = new FontFamily("Microsoft YaHei UI");
                Application.Current.Resources["defaultFontLight"] = new FontFamily("Microsoft YaHei UI Light");
                Application.Current.Resources["defaultFontSemilight"] = new FontFamily("Microsoft YaHei UI Light");
                Application.Current.Resources["defaultFontSemibold"] = new FontFamily("Microsoft YaHei UI");
            }

            InitializeComponent();
            // After an update from a build whose stored version doesn't start with "1.5", every
            // setting except the start count is wiped, the new version is written back, and the
            // stored master.jpg wallpaper is deleted. isFirstStartSinceUpdate has already saved
            // the new version, so this runs once per update.
            if (isFirstStartSinceUpdate() && !lastStartVersion.StartsWith("1.5"))
            {
                int nbStart = 1;
                if (settingsStorage.entries.Keys.Contains("NbStart"))
                {
                    nbStart = Int32.Parse(settingsStorage.entries["NbStart"]);
                }
                settingsStorage.entries.Clear();
                string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                settingsStorage.entries["Version"] = version;
                settingsStorage.entries["NbStart"] = nbStart.ToString();
                settingsStorage.Save();
                string wpath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\wallpaper\" + "master.jpg";
                if (isFirstStartSinceUpdate() && !lastStartVersion.StartsWith("1.5") && File.Exists(wpath))
                {
                    File.Delete(wpath);
                }
            }
            // Setup switches: "/testmode" kills the process at once, and "/FirstStart" runs
            // SetupUtils.Install and closes the window. Both return before any handler or tab is
            // set up.
            if (App.args.Length > 0)
            {
                string param1 = App.args[0];
                if (param1 == "/testmode")
                {
                    Process.GetCurrentProcess().Kill();
                    return;
                }
                else if (param1 == "/FirstStart")
                {
                    SetupUtils.Install();
                    this.Close();
                    return;
                }
            }

            
            // On an unsupported system the constructor stops here, so Loaded is never wired and no
            // tab is created.
            if (!VersionCheck.OSCheck())
            {
                return;
            }
            Loaded += MainWindow_Loaded;
            // Registering the styles under the control types makes them the implicit style of
            // every RadioButton and CheckBox in the application. Add throws if a style is already
            // registered under that key.
            Style s = Application.Current.Resources["MetroRadioButton"] as Style;
            Application.Current.Resources.Add(typeof (RadioButton), s);
            Style s2 = Application.Current.Resources["MetroCheckBox"] as Style;
            Application.Current.Resources.Add(typeof (CheckBox), s2);
            // Init builds the first tab and loads the settings; the favourites store is created
            // and loaded after it.
            Init();
            FSNavigator.favoriteFolders = new FavoriteFolders();
            FSNavigator.favoriteFolders.Load();
        }

        private void Init()
        {
            // Any exception that escapes a UI event reaches Current_DispatcherUnhandledException,
            // which ends the process.
            Application.Current.DispatcherUnhandledException += Current_DispatcherUnhandledException;
            StateChanged += MainWindow_StateChanged;
            ToolbarVisible = false;
            // uiFSNavigator is the navigator object defined in the window's XAML resources;
            // FSNavigator.mp gives the navigators a reference back to this window.
            uiFSNavigator = Resources["nav"] as UIFSNavigator;

            FSNavigator.mp = this;

            Closed += MainWindow_Closed;
            // Runs as a background thread so that its endless loop doesn't keep the process alive
            // once the window closes.
            new Thread(UpdateClock) { IsBackground = true }.Start();


            ApplyTranslation();

            // LoadSettings sets LeftPanelState, and setLeftPanelState applies it without animation
            // because this is its first call.
            LoadSettings();
            setLeftPanelState();

            // Dark-theme default for metro1; SetBackgroundColor swaps in metroblack for the light
            // theme.
            Resources["metro1"] = Application.Current.Resources["metrowhite"];

            mainMediaElement.MediaOpened += mainMediaElement_MediaOpened;
            mainMediaElement.MediaFailed += mainMediaElement_MediaFailed;

            // The media buttons stay disabled until a track opens and mainMediaElement_MediaOpened
            // enables Pause.
            mpsb = mainMediaElement.Resources["vsb"] as Storyboard;
            mtl = mpsb.Children[0] as MediaTimeline;
            btnMediaNext.IsEnabled = false;
            btnMediaPrevious.IsEnabled = false;
            btnMediaPause.IsEnabled = false;
            btnMediaPlay.IsEnabled = false;
            // The first tab navigates once its list box loads, or when MainWindow_Loaded navigates
            // it.
            FirstTab();
        }

        /// <summary>
        /// Multiple selection is allowed only in selection mode and outside the computer view.
        /// Leaving selection mode also hides the selection indicator.
        /// </summary>
        private void RefreshCanMultiSelect()
        {
            if (IsInSelectionMode)
            {
                if (canMultiSelect())
                {
                    currentTabLbFiles.SelectionMode = SelectionMode.Multiple;
                }
                else
                {
                    currentTabLbFiles.SelectionMode = SelectionMode.Single;
                }
            }
            else
            {
                DisplaySelectionIndicator = false;
                if (currentTabLbFiles != null)
                {
                    currentTabLbFiles.SelectionMode = SelectionMode.Single;
                }
            }
        }

        /// <summary>
        /// The setter ignores values that don't change, and refuses to hide the toolbar while
        /// ToolbarAlwaysVisible is set. The field is updated before ApplyColors runs, because
        /// ApplyColors reads ToolbarVisible to choose the bottom opacity and the toolbar
        /// background; a storyboard then animates the change.
        /// </summary>
        private bool ToolbarVisible
        {
            get { return _ToolbarVisible; }
            set
            {
                if (_ToolbarVisible == value)
                {
                    return;
                }
                if (!value && ToolbarAlwaysVisible)
                {
                    return;
                }
                _ToolbarVisible = value;
                if (_ToolbarVisible)
                {
                    pnlEdit.Visibility = Visibility.Visible;
                }
                else
                {
                    pnlEdit.Visibility = Visibility.Collapsed;
                }
                ApplyColors();
                RefreshCanMultiSelect();

                if (_ToolbarVisible)
                {
                    ((Storyboard)imgEditMode.Resources["sbShowToolbar"]).Begin();
                }
                else
                {
                    ((Storyboard)imgEditMode.Resources["sbHideToolbar"]).Begin();
                }
            }
        }

        /// <summary>
        /// Turning labels off hides them only in Pictures-style folders; turning them on always
        /// shows them. The value is stored even when no panel exists yet.
        /// </summary>
        bool ImageLabelsVisible
        {
            get { return _ImageLabelsVisible; }
            set
            {
                _ImageLabelsVisible = value;
                if (currentTabLbFiles.panel == null)
                {
                    return;
                }
                if (!_ImageLabelsVisible)
                {
                    if (currentTabLbFiles.panel != null)
                    {
                        bool lbshow = true;
                        if (currentTabFS.currentFolderStyle == FolderStyle.Pictures)
                        {
                            lbshow = false;
                        }
                        currentTabLbFiles.panel.switchLabels(lbshow);
                    }
                }
                else
                {
                    currentTabLbFiles.panel.switchLabels(true);
                }
            }
        }

        /// <summary>
        /// Labels come from UI.getText by key, except the two zoom buttons, whose text is fixed
        /// English.
        /// </summary>
        private void ApplyTranslation()
        {
            btnCancelCopyMove.Content = UI.getText("CANCEL");
            btnChangeView.Content = UI.getText("CHANGEVIEW");
            btnTilesZoomIn.Content = "Zoom In";
            btnTilesZoomOut.Content = "Zoom Out";
            btnCopy.Content = UI.getText("COPY");
            btnDelete.Content = UI.getText("DELETE");
            btnFolderSize.Content = UI.getText("FOLDERSIZE");
            btnHiddenFiles.Content = UI.getText("HIDDENFILES");
            btnMove.Content = UI.getText("MOVE");
            btnNewFolder.Content = UI.getText("NEWFOLDER");
            btnOpen.Content = UI.getText("OPEN");
            btnProperties.Content = UI.getText("PROPERTIES");
            btnRename.Content = UI.getText("RENAME");
            btnBrowse.Content = UI.getText("BROWSE");
            btnSelect.Content = UI.getText("SELECT");
            btnSelectionMenu.Content = UI.getText("SELECTION") + " ...";
            btnSort.Content = UI.getText("SORT");
            btnStartSlideShow.Content = UI.getText("STARTSLIDESHOW");
            btnPersonalize.Content = UI.getText("PERSONALIZATION");
            btnAdvanced.Content = UI.getText("ADVANCED");
            btnPinFolder.Content = UI.getText("PIN");
            btnPinFolder2.Content = UI.getText("PIN");
            btnUnpinFolder.Content = UI.getText("UNPIN");
        }

        /// <summary>
        /// Wakes at the start of each minute: at 10:41:23 it sleeps (60 - 23) * 1000 = 37000 ms.
        /// Invoke blocks until the UI thread has run the update, which writes the clock only in
        /// fullscreen. The loop never exits.
        /// </summary>
        private void UpdateClock()
        {
            while (true)
            {
                DateTime time = DateTime.Now;
                Dispatcher.Invoke(new Action(() =>
                {
                    if (fullscreen)
                    {
                        tbTime.Text = time.ToShortTimeString();
                    }
                }));
                Thread.Sleep((60 - time.Second) * 1000);
            }
        }

        /// <summary>
        /// Passing null arguments makes Window_SizeChanged skip its minimum-size and left-panel
        /// branches, which need the new size, while borders, buttons and the clock are still
        /// updated.
        /// </summary>
        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
            Window_SizeChanged(null, null);
        }


        public void LoadSettings()
        {
            // A missing key falls back to the default given in each call. Init calls this at
            // start-up, and SetApplicationWallpaper calls it again after storing a new wallpaper.
            LeftPanelState = settingsStorage.GetValueOrDefault("LeftPanelState", "Full");

            displayLocalDrives = settingsStorage.GetValueOrDefaultAsBool("DisplayLocalDrives", true);
            displayCommonFolders = settingsStorage.GetValueOrDefaultAsBool("DisplayCommonFolders", true);

            lightMode = settingsStorage.GetValueOrDefaultAsBool("LightMode", false);
            // Both setters only store the preference; their getters work out the effective mode
            // from the current folder.
            verticalScrolling = settingsStorage.GetValueOrDefaultAsBool("VerticalScrolling", true);
            listViewAutomatic = settingsStorage.GetValueOrDefaultAsBool("ListViewAutomatic", true);
            listView = settingsStorage.GetValueOrDefaultAsBool("ListView", false);
            useExifThumbnails = settingsStorage.GetValueOrDefaultAsBool("UseExifThumbnails", false);

            string sort = settingsStorage.GetValueOrDefault("CurrentSort", "Name");
            string direction = settingsStorage.GetValueOrDefault("CurrentSortDirection", "Ascending");

            // An unknown sort name leaves currentSort unchanged, and any direction other than
            // "Descending" keeps the current direction.
            if (sort == "Name")
            {
                currentSort = SortType.Name;
            }
            else if (sort == "Size")
            {
                currentSort = SortType.Size;
            }
            else if (sort == "DateModified")
            {
                currentSort = SortType.DateModified;
            }
            else if (sort == "DateCreated")
            {
                currentSort = SortType.DateCreated;
            }
            else if (sort == "Type")
            {
                currentSort = SortType.Type;
            }

            if (direction == "Descending")
            {
                currentSortDirection = SortDirection.Descending;
            }

            // With a null sender, btnTilesZoomIn_Click changes no zoom level and only enables or
            // disables the zoom buttons: level 0 disables zoom-out and level 5 disables zoom-in. A
            // stored level that isn't a number makes Int32.Parse throw.
            TileZoomLevel = Int32.Parse(settingsStorage.GetValueOrDefault("TileZoomLevel", "0"));
            btnTilesZoomIn_Click(null, null);

            // Recomputes the tile size for the loaded zoom level; it goes no further until a tab's
            // panel exists.
            RefreshLbFilesPanel();

            // Defaults to true; when it is false, the toolbar's current state is left as it is.
            ToolbarAlwaysVisible = settingsStorage.GetValueOrDefaultAsBool("ToolbarAlwaysVisible", true);
            if (ToolbarAlwaysVisible)
            {
                ToolbarVisible = true;
            }
            // When the stored wallpaper flag differs from the field, the stored opacities are
            // reset to 150 and 195 before they are read. When the field says no wallpaper, this
            // reset happens only while TopBottomOpacity is non-zero.
            if (displayWallpaper != settingsStorage.GetValueOrDefaultAsBool("DisplayWallpaper", true))
            {
                if (displayWallpaper)
                {
                    settingsStorage.entries["MiddleOpacity"] = "150";
                    settingsStorage.entries["TopBottomOpacity"] = "195";
                }
                else
                {
                    if (TopBottomOpacity != 0)
                    {
                        settingsStorage.entries["MiddleOpacity"] = "150";
                        settingsStorage.entries["TopBottomOpacity"] = "195";
                    }
                }
            }
            // Both values are cast to byte. Once this has run, MiddleOpacity is no longer -1, so
            // SetBackgroundColor starts doing work.
            MiddleOpacity = (byte)Int32.Parse(settingsStorage.GetValueOrDefault("MiddleOpacity", "150"));
            TopBottomOpacity = (byte)Int32.Parse(settingsStorage.GetValueOrDefault("TopBottomOpacity", "195"));
            displayWallpaper = settingsStorage.GetValueOrDefaultAsBool("DisplayWallpaper", true);
            blurEffect = settingsStorage.GetValueOrDefaultAsBool("BlurEffect", true);
            animateWallpaper = settingsStorage.GetValueOrDefaultAsBool("AnimateWallpaper", false);
            useNativeViewerAudio = settingsStorage.GetValueOrDefaultAsBool("UseNativeViewerAudio", true);
            useNativeViewerPictures = settingsStorage.GetValueOrDefaultAsBool("UseNativeViewerPictures", true);
            useNativeViewerVideos = settingsStorage.GetValueOrDefaultAsBool("UseNativeViewerVideos", true);
            string wallpaperType = settingsStorage.GetValueOrDefault("WallpaperType", "Custom");
            // The wallpaper source depends on its type. "Bing" is handled by
            // Utils.setBingWallpaper. "Desktop" uses the system wallpaper and turns the wallpaper
            // off for this run if that file is missing. "Custom" uses master.jpg, which
            // SetWallpaper creates if needed. Any exception is swallowed and the previous image
            // stays.
            if (displayWallpaper)
            {
                try
                {
                    string wallpaperFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\wallpaper\";
                    if (!Directory.Exists(wallpaperFolder))
                    {
                        // The folder must exist before SetWallpaper or BlurImage write files into
                        // it.
                        Directory.CreateDirectory(wallpaperFolder);
                    }
                    if (wallpaperType == "Bing")
                    {
                        Utils.setBingWallpaper();
                    }
                    else if (wallpaperType == "Desktop")
                    {
                        string wallPath = Utils.GetWindowsWallpaper();
                        if (File.Exists(wallPath))
                        {
                            SetWallpaper(wallPath);
                        }
                        else
                        {
                            displayWallpaper = false;
                        }
                    }
                    else if (wallpaperType == "Custom")
                    {
                        string wallPath = wallpaperFolder + "master.jpg";
                        SetWallpaper(wallPath);
                    }
                }
                catch (Exception)
                {
                }
            }
            else
            {
                // Clearing the brush's image source removes the wallpaper from view.
                imgBrushWallpaper.ImageSource = null;
            }
        }

        /// <summary>
        /// Shows the error text, then kills the process. Killing the process skips Window_Closed,
        /// so settings changed since the last Save are not written.
        /// </summary>
        void Current_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            System.Windows.MessageBox.Show(Utils.errorMsg + "\r\n\r\n" + e.Exception.Message);
            Process.GetCurrentProcess().Kill();
        }

        private void MainWindow_Closed(object sender, EventArgs e)
        {
            running = false;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            PresentationSource source = PresentationSource.FromVisual(instance);

            // M11 of TransformFromDevice is 96 divided by the screen DPI, so its inverse is the
            // scale factor, for example 1.25 at 120 DPI.
            Matrix m = source.CompositionTarget.TransformFromDevice;
            dpi = 1 / m.M11;
            if (TaskbarHelper.TaskbarPinning.isOSSupported())
            {
                SetCurrentProcessExplicitAppUserModelID("ImmersiveExplorerExt");
            }
            // Start location: "/open:" followed by a known folder name opens that folder, and an
            // unknown name keeps the computer view. Any other first argument has its quotes
            // removed and opens as a folder; if it is a file, its folder opens and the file is
            // selected and opened.
            string startFolder = FSNavigator.MyComputer;
            string startFileName = null;
            if (App.args.Length > 0)
            {
                string param1 = App.args[0];
                if (param1.StartsWith("/open:"))
                {
                    string opentype = param1.Substring(param1.IndexOf(':') + 1);
                    if (opentype == "Documents")
                    {
                        startFolder = FSNavigator.pathMyDocuments;
                    }
                    else if (opentype == "Pictures")
                    {
                        startFolder = FSNavigator.pathMyPictures;
                    }
                    else if (opentype == "Music")
                    {
                        startFolder = FSNavigator.pathMyMusic;
                    }
                    else if (opentype == "Videos")
                    {
                        startFolder = FSNavigator.pathMyVideos;
                    }
                    else if (opentype == "Downloads")
                    {
                        startFolder = FSNavigator.pathMyDownloads;
                    }
                }
                else
                {
                    param1 = param1.Trim(new[] { '"' });
                    if (Directory.Exists(param1))
                    {
                        startFolder = param1;
                    }
                    else if (File.Exists(param1))
                    {
                        FileInfo fileInfo = new FileInfo(param1);
                        startFolder = fileInfo.DirectoryName;
                        startFileName = fileInfo.Name;
                    }
                }
            }
            currentTabFS.NavigateTo(startFolder);
            if (startFileName != null)
            {
                // The scan sees Items as they are right after NavigateTo returns. If no FSFile has
                // that name, SelectedItem becomes null and OpenItem opens nothing.
                object selected = null;
                foreach (object listBoxItem in currentTabLbFiles.Items)
                {
                    if (listBoxItem is FSFile && ((FSFile)listBoxItem).FName == startFileName)
                    {
                        selected = listBoxItem;
                        break;
                    }
                }
                currentTabLbFiles.SelectedItem = selected;
                OpenItem(false);
            }

            // The background loaders start only after the first navigation has been requested.
            BackgroundFolderPreviewLoader.Start();
            BackgroundThumbnailLoader.Start();
            BackgroundImageLoader.Start();
            BackgroundIconLoader.Start();
            BackgroundInfoLoader.Start();

            VersionCheck.check(this);
        }

        /// <summary>
        /// Filling means the timeline reached its end and is holding, so only Play is offered;
        /// Active means playing, so only Pause is. Any other state leaves the buttons as they are.
        /// </summary>
        private void MediaTimeline_Changed_1(object sender, EventArgs e)
        {
            Storyboard sb = mainMediaElement.Resources["vsb"] as Storyboard;
            if (sb == null)
            {
                return;
            }
            if (sb.GetCurrentState() == ClockState.Filling)
            {
                btnMediaPlay.IsEnabled = true;
                btnMediaPause.IsEnabled = false;
            }
            else if (sb.GetCurrentState() == ClockState.Active)
            {
                btnMediaPlay.IsEnabled = false;
                btnMediaPause.IsEnabled = true;
            }
        }

        /// <summary>
        /// Play resumes a paused storyboard or, once it has ended (Filling), restarts it from the
        /// beginning. Pause acts only while the storyboard is Active.
        /// </summary>
        private void btnMediaControl_Click(object sender, RoutedEventArgs e)
        {
            Storyboard sb = mainMediaElement.Resources["vsb"] as Storyboard;
            if (sender == btnMediaPlay)
            {
                if (sb.GetIsPaused())
                {
                    sb.Resume();
                    tbMediaLine1.Text = UI.getText("PLAYING");
                }
                else if (sb.GetCurrentState() == ClockState.Filling)
                {
                    sb.Begin();
                    tbMediaLine1.Text = UI.getText("PLAYING");
                }
            }
            else if (sender == btnMediaPause && sb.GetCurrentState() == ClockState.Active)
            {
                sb.Pause();
                tbMediaLine1.Text = UI.getText("PAUSED");
            }
        }

        /// <summary>
        /// A playback error disables both buttons, shows the error text and clears the description
        /// line.
        /// </summary>
        private void mainMediaElement_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            btnMediaPlay.IsEnabled = false;
            btnMediaPause.IsEnabled = false;
            tbMediaLine1.Text = UI.getText("ERROR");
            tbMediaLine2.Text = "";
        }

        private void mainMediaElement_MediaOpened(object sender, RoutedEventArgs e)
        {
            btnMediaPlay.IsEnabled = false;
            btnMediaPause.IsEnabled = true;
            tbMediaLine1.Text = UI.getText("PLAYING");
            spMediaDesc.Visibility = Visibility.Visible;
            try
            {
                string description = null;
                // Title and album artist come from shell properties. The description defaults to
                // the file name without extension and becomes artist, a line break, then title
                // only when both are non-empty. Any failure while reading leaves the second line
                // unchanged.
                var shellfile = ShellObject.FromParsingName(filePlaying.fullname);
                string title = (string)shellfile.Properties.GetProperty(shellfile.Properties.System.Title.PropertyKey).ValueAsObject;
                string artist = (string)shellfile.Properties.GetProperty(shellfile.Properties.System.Music.AlbumArtist.PropertyKey).ValueAsObject;
                shellfile.Dispose();
                description = Path.GetFileNameWithoutExtension(filePlaying.FName);
                if (title != null && artist != null && title.Length > 0 && artist.Length > 0)
                {
                    description = artist + "\n" + title;
                }
                tbMediaLine2.Text = description;
            }
            catch (Exception)
            {
            }
            // The previous polling thread is stopped, so only one timer updates the display.
            if (threadPlayerTimer != null)
            {
                threadPlayerTimer.Abort();
                threadPlayerTimer = null;
            }
            startPlayerTimer();
        }

        private void startPlayerTimer()
        {
            threadPlayerTimer = new Thread(() =>
            {
                try
                {
                    bool loop = true;
                    while (loop)
                    {
                        // Each pass runs on the UI thread through the blocking Invoke, so a loop =
                        // false set inside the callback is seen by the next while test.
                        Dispatcher.Invoke(new Action(() =>
                        {
                            if (mainMediaElement.Clock != null && mpsb.GetCurrentState() == ClockState.Active)
                            {
                                // The position is shown only when the duration is known, for
                                // example " (01:05/03:42)" at 65 seconds into a 222-second track.
                                if (mainMediaElement.NaturalDuration.HasTimeSpan)
                                {
                                    if (mpsb.GetIsPaused())
                                    {
                                        btnMediaPlay.IsEnabled = true;
                                        btnMediaPause.IsEnabled = false;
                                    }
                                    else
                                    {
                                        btnMediaPlay.IsEnabled = false;
                                        btnMediaPause.IsEnabled = true;
                                        tbMediaLine3.Text = " (" + ((TimeSpan)mpsb.GetCurrentTime()).ToString(@"mm\:ss") + "/" + mainMediaElement.NaturalDuration.TimeSpan.ToString(@"mm\:ss") + ")";
                                    }
                                }
                            }
                            else
                            {
                                // A clock that exists but isn't Active means playback has ended:
                                // the media is closed and polling stops.
                                btnMediaPlay.IsEnabled = true;
                                btnMediaPause.IsEnabled = false;
                                tbMediaLine1.Text = UI.getText("ENDED");
                                mainMediaElement.Close();
                                loop = false;
                            }
                            // No clock means nothing is loaded, so the placeholder time is shown
                            // and polling stops.
                            if (mainMediaElement.Clock == null)
                            {
                                loop = false;
                                tbMediaLine3.Text = " (--:--)";
                            }
                        }));
                        Thread.Sleep(200);
                    }
                }
                catch (Exception)
                {
                }
            });
            // Lowest-priority background thread polling every 200 ms; an exception ends it
            // silently.
            threadPlayerTimer.Priority = ThreadPriority.Lowest;
            threadPlayerTimer.IsBackground = true;
            threadPlayerTimer.Start();
        }

        private void FirstTab()
        {
            NewTab();
        }

        private void CloseCurrentTab()
        {
            TabButton tb = lbTabButtons.SelectedItem as TabButton;
            CloseTab(tb);
        }
        /// <summary>
        /// Wraps around: with three tabs, index 2 moves to 0.
        /// </summary>
        private void SwitchToNextTab()
        {
            if (lbTabButtons.SelectedIndex < lbTabButtons.Items.Count - 1)
            {
                lbTabButtons.SelectedIndex++;
            }
            else
            {
                lbTabButtons.SelectedIndex = 0;
            }
        }

        private void CloseTab(TabButton b)
        {
            // Closing the last tab closes the whole window.
            if (lbTabButtons.Items.Count == 1)
            {
                btnExit_Click(null, null);
                return;
            }
            // The old index is kept so that the tab moving into the closed tab's place gets
            // selected, or the new last tab if the closed one was last: with three tabs, closing
            // index 2 selects index 1.
            int previousSelectedIndex = lbTabButtons.SelectedIndex;
            lbTabButtons.ItemContainerGenerator.ContainerFromItem(b);
            // Removing the selected button raises SelectionChanged with nothing selected. That
            // handler still saves state for the closing tab, which tabMgr forgets only in the last
            // line of this method.
            lbTabButtons.Items.Remove(b);
            // The list box is looked up before DeleteTab removes the mapping.
            MetroListBox mlb = tabMgr.GetListBox(b);
            if (lbTabButtons.Items.Count > previousSelectedIndex)
            {
                lbTabButtons.SelectedIndex = previousSelectedIndex;
            }
            else
            {
                lbTabButtons.SelectedIndex = lbTabButtons.Items.Count - 1;
            }
            gridLbFiles.Children.Remove(mlb);
            tabMgr.DeleteTab(b);
        }
        private void UpdateTabWidth()
        {
            int nb = lbTabButtons.Items.Count;
            double width = lbTabButtons.MaxWidth;
            // Each tab gets MaxWidth divided by the tab count, minus 1, kept within 100 to 220.
            // With MaxWidth 800, three tabs give 265, capped at 220; ten tabs give 79, raised to
            // 100.
            int w = (int)(width / nb) - 1;
            if (w < 0 || w > 220)
            {
                w = 220;
            }
            if (w < 100)
            {
                w = 100;
            }
            BitmapImage img = imgCloseWhite;
            if (isWhite.HasValue && isWhite.Value)
            {
                img = imgCloseBlack;
            }
            foreach (TabButton t in lbTabButtons.Items)
            {
                t.TabWidth = w;
                t.ImgCloseBtn = img;
                if (isWhite.HasValue && isWhite.Value)
                {
                    t.ForegroundColor = brushBlack;
                }
                else
                {
                    t.ForegroundColor = brushWhite;
                }
            }
            // When the tabs don't fit, for example 10 × 100 = 1000 > 800, the tab scroll bar
            // appears.
            if ((w * nb) > width)
            {
                sbTabs.Visibility = Visibility.Visible;
            }
            else
            {
                sbTabs.Visibility = Visibility.Collapsed;
            }
        }
        private void NewTab(string path = null)
        {
            // While the previous tab is still loading, the path is queued and tabListBoxLoaded
            // creates the tab later.
            if (!tabReady)
            {
                queuedTabs.Add(path);
                return;
            }
            tabReady = false;
            TabButton tb = new TabButton();
            MetroListBox mlb = new MetroListBox();
            // Each tab owns its own list box and navigator, and every navigator reports completion
            // to fs_NavigationComplete.
            FSNavigator fsnav = new FSNavigator();
            fsnav.NavigationComplete += fs_NavigationComplete;
            tabMgr.AddTab(tb, mlb, fsnav);

            mlb.PreviewMouseLeftButtonDown += lbFiles_PreviewMouseLeftButtonDown;
            mlb.PreviewKeyDown += lbFiles_KeyDown;
            mlb.TouchDown += lbFiles_TouchDown;
            mlb.MouseUp += lbFiles_MouseUp;
            mlb.MouseLeftButtonUp += lbFiles_MouseLeftButtonUp;
            mlb.MouseRightButtonUp += lbFiles_MouseRightButtonUp;
            mlb.SelectionChanged += lbFiles_SelectionChanged;

            gridLbFiles.Children.Add(mlb);
            mlb.Loaded += tabListBoxLoaded;
            mlb.IsVisibleChanged += M_IsVisibleChanged;

            // Navigation waits for tabListBoxLoaded; a null path there means the computer view.
            fsnav.pathToLoadOnceReady = path;

            lbTabButtons.Items.Add(tb);
            // Selecting the new button runs lbTabButtons_SelectionChanged, which makes this tab
            // current.
            lbTabButtons.SelectedItem = tb;
            UpdateTabWidth();
        }

        private void M_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender == currentTabLbFiles && ((bool)e.NewValue))
            {
                // focus change updates the lastLB so calling refresh multiple time without the test below would reassign the TranslateTransforms
                if (lastLB != sender)
                {
                    RefreshLbFilesControl();
                    lbTabButtons.ScrollIntoView(currentTab);
                }
            }
            // Every list box that becomes hidden is recorded, and the test above refreshes a newly
            // shown list box only if it isn't that one.
            if (!((bool)e.NewValue))
            {
                lastLB = (MetroListBox)sender;
            }
        }

        /// <summary>
        /// The order matters. RefreshLbFilesPanel resets TileWidth to the tile size, and
        /// refreshlistview then replaces it with the row width when in list view. Only after that
        /// are the panel and the list box remeasured and laid out synchronously.
        /// </summary>
        public void RefreshLbFilesControl()
        {
            RefreshLbFilesPanel();
            refreshlistview();
            if (currentTabLbFiles.panel != null)
            {
                currentTabLbFiles.panel.refreshScrollingOrientation();
                currentTabFS.updatePanel();
            }
            if (currentTabLbFiles.panel != null)
            {
                currentTabLbFiles.panel.InvalidateMeasure();
                currentTabLbFiles.panel.InvalidateArrange();
                currentTabLbFiles.panel.InvalidateVisual();
                currentTabLbFiles.panel.UpdateLayout();
            }
            currentTabLbFiles.InvalidateMeasure();
            currentTabLbFiles.InvalidateArrange();
            currentTabLbFiles.InvalidateVisual();
            currentTabLbFiles.UpdateLayout();
        }

        private void tabListBoxLoaded(object sender, EventArgs e)
        {
            // Every tab's list box refreshes its layout when it loads.
            RefreshLbFilesControl();
            FSNavigator fsNav = tabMgr.GetFS(sender as MetroListBox);
            // Only the current tab navigates here. For any other tab the method returns before
            // tabReady is set back to true.
            if (fsNav != currentTabFS)
            {
                return;
            }

            // it's important to navigate only when lb is loaded or column widths will be broken
            if (fsNav.CurrentPath == null)
            {
                if (fsNav.pathToLoadOnceReady != null)
                {
                    fsNav.NavigateTo(fsNav.pathToLoadOnceReady);
                    fsNav.pathToLoadOnceReady = null;
                }
                else
                {
                    fsNav.NavigateTo(FSNavigator.MyComputer);
                }
            }
            // The next queued tab is created now, and its own load takes the one after it off the
            // queue, so queued tabs open one at a time.
            tabReady = true;
            if (queuedTabs.Count > 0)
            {
                string qp = (queuedTabs[0] as string);
                queuedTabs.RemoveAt(0);
                NewTab(qp);
            }
        }

        public void SetCurrentTabTitle(string title)
        {
            currentTab.TabTitle = title;
        }

        private void btnNewTab_Click(object sender, RoutedEventArgs e)
        {
            NewTab();
            // Without a premium licence, the purchase message appears from the second new-tab
            // click on, once per run.
            if (!LicensingInfo.isPremium() && !nagscreendisplayed)
            {
                newtabclicked++;
                if (newtabclicked < 2) return;
                string url = SettingsPanel.getPremiumUrl();
                nagscreendisplayed = true;
                MetroMessageBox ms = new MetroMessageBox(MainWindow.instance);
                ms.show("Get Immersive Explorer Premium", "If you like Immersive Explorer, please consider purchasing a copy of Immersive Explorer Premium to unlock new features!", null, null, url);
            }
        }

        private void lbTabButtons_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Saves the outgoing tab's selection mode and, if its list has items, its scroll
            // offset before switching.
            if (currentTab != null)
            {
                tabMgr.GetTabInfo(currentTab).isInSelectionMode = IsInSelectionMode;
                if (currentTabLbFiles.Items.Count > 0)
                {
                    tabMgr.GetTabInfo(currentTab).scrollOffset = currentTabLbFiles.scrollViewer.VerticalOffset;
                }
            }
            TabButton tb = (sender as ListBox).SelectedItem as TabButton;
            // Removing the selected tab leaves nothing selected; CloseTab then sets a new index,
            // which runs this handler again.
            if (tb == null)
            {
                return;
            }
            MetroListBox tabMlb = tabMgr.GetListBox(tb);

            // Only the current tab's list box is visible; the others stay collapsed in
            // gridLbFiles.
            if (currentTabLbFiles != null)
            {
                currentTabLbFiles.Visibility = Visibility.Collapsed;
            }
            currentTabLbFiles = tabMlb;
            currentTab = tb;
            currentTabFS = tabMgr.GetFS(tb);
            ApplyColors();
            currentTabFS.updateUIFSNav();

            if (currentTabLbFiles.panel != null)
            {
                currentTabLbFiles.panel.Duration = new TimeSpan(0);
            }
            currentTabLbFiles.Visibility = Visibility.Visible;

            // A tab that hasn't navigated yet has no path; fs_NavigationComplete sets its location
            // bar and status later.
            if (currentTabFS.CurrentPath != null)
            {
                SetLocationBar();
                updateToolbarButtonsState();
                refreshBtnViewType();
                tbStatus.Text = getStatusText();
                IsInSelectionMode = tabMgr.GetTabInfo(currentTab).isInSelectionMode;

                currentTabFS.LoadLeftPanel(currentTabFS.CurrentPath);
                currentTabLbFiles.Margin = new Thickness(0, 0, 0, 1);
            }

            UpdateTabWidth();
            refreshCopyMoveHereButton();
            TabInfo ti = tabMgr.GetTabInfo(currentTab);
            if (currentTab != null)
            {
                double offset = tabMgr.GetTabInfo(currentTab).scrollOffset;
                // An offset of -1 means no scroll position was saved.
                if (offset != -1)
                {
                    currentTabLbFiles.scrollViewer.ScrollToVerticalOffset(offset);
                }
            }
            // Set on tabs flagged by tabMgr.MarkAllTabsRefresh after a view-mode change, so each
            // one rebuilds its list the first time it is shown again.
            if (ti.mustRefresh)
            {
                ti.mustRefresh = false;
                ReinitTabListBox();
            }
        }

        private void btnCloseTab_Click(object sender, RoutedEventArgs e)
        {
            // The close button sits inside the tab button's template, so its TabButton is found
            // through the DataContext of the templated ContentPresenter.
            TabButton tb = ((sender as Button).TemplatedParent as ContentPresenter).DataContext as TabButton;
            CloseTab(tb);
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void Window_LocationChanged(object sender, EventArgs e)
        {
        }

        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
        }

        private void Window_MouseUp(object sender, MouseButtonEventArgs e)
        {
        }

        private void refreshlistview()
        {
            // Before the list box is measured its width is 0, and no row width can be worked out.
            if (instance.currentTabLbFiles.ActualWidth == 0)
            {
                return;
            }

            // In list view a row spans the list width minus 30: at 930 pixels, TileWidth becomes
            // 900, TileHeight 38 and the panel slot 904 × 42. The values are reapplied only when
            // the width has changed; in tile mode nothing happens here.
            if (instance.listView && TileWidth != (int)instance.currentTabLbFiles.ActualWidth - 30)
            {
                TileWidth = (int)instance.currentTabLbFiles.ActualWidth - 30;
                TileHeight = 38;
                instance.currentTabLbFiles.panel.itemWidth = TileWidth + 4;
                instance.currentTabLbFiles.panel.itemHeight = TileHeight + 4;
                currentTabLbFiles.panel.InvalidateVisual();
            }
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            refreshlistview();
            if (WindowState == WindowState.Normal)
            {
                // The minimum size applies only when real event arguments are passed;
                // MainWindow_StateChanged passes null.
                if (e != null)
                {
                    if (e.NewSize.Width < minWidth)
                    {
                        Width = minWidth;
                    }
                    if (e.NewSize.Height < minHeight)
                    {
                        Height = minHeight;
                    }
                }
                // The brief Normal state that btnFullscreen_Click passes through while
                // re-maximizing is consumed here without restoring anything.
                if (isGoingFullscreen)
                {
                    isGoingFullscreen = false;
                }
                else
                {
                    // Restoring the window out of fullscreen puts back the chrome, border style
                    // and resize mode, and sets a fixed size of 1024 × 600.
                    if (savedChrome != null && !fullscreen)
                    {
                        // restore chrome behavior for window movement before going into fullscreen
                        WindowChrome.SetWindowChrome(this, savedChrome);
                        savedChrome = null;

                        // restore style and resize mode
                        WindowStyle = WindowStyle.SingleBorderWindow;
                        ResizeMode = ResizeMode.CanResize;

                        Width = 1024;
                        Height = 600;
                    }

                    // Second step of the fullscreen exit handshake: resizing is allowed again
                    // unless fullscreen has been re-entered.
                    if (workaroundCanResize)
                    {
                        if (!fullscreen)
                        {
                            ResizeMode = ResizeMode.CanResize;
                        }

                        workaroundCanResize = false;
                    }
                    ((btnRestoreDown.Content as Border).Child as Image).Source = instance.Resources["imgMaximize"] as BitmapImage;
                    // A normal window gets a 2-pixel border and the resize grip.
                    mainBorder.BorderThickness = new Thickness(2);

                    mainBorder.Padding = new Thickness(0);
                    tbResize.Visibility = Visibility.Visible;
                }
            }
            else // Maximized
            {
                if (workaroundCanResize)
                {
                    ResizeMode = ResizeMode.CanResize;
                    workaroundCanResize = false;
                }
                ((btnRestoreDown.Content as Border).Child as Image).Source = instance.Resources["imgRestoreDown"] as BitmapImage;
                // When maximized, the padding is twice the system resize border (a 4-pixel border
                // gives 8), or zero in fullscreen. Right after leaving fullscreen the padding is
                // left alone and the handshake moves to its second step.
                if (!workaroundJustExitedFullscreen)
                {
                    Thickness th = SystemParameters.WindowResizeBorderThickness;
                    if (fullscreen)
                    {
                        th = new Thickness(0);
                    }
                    mainBorder.Padding = new Thickness((th.Bottom*2));
                }
                else
                {
                    workaroundJustExitedFullscreen = false;
                    workaroundCanResize = true;
                }
                mainBorder.BorderThickness = new Thickness(0);
                tbResize.Visibility = Visibility.Collapsed;
            }

            // The clock shows only in fullscreen; the clock thread keeps it current from then on.
            if (fullscreen)
            {
                tbTime.Text = DateTime.Now.ToShortTimeString();
                tbTime.Visibility = Visibility.Visible;

                mainBorder.BorderThickness = new Thickness(0);
            }
            else
            {
                tbTime.Text = "";
                tbTime.Visibility = Visibility.Collapsed;
            }

            if (e != null)
            {
                // Below 805 pixels, a Full left panel shrinks to Partial and remembers that it was
                // Full. At 805 pixels or more it goes back to Full only if this branch did the
                // shrinking. btnLeftPanel_Click clears that memory when the user picks a state.
                if (e.NewSize.Width < 805)
                {
                    if (LeftPanelState == "Full")
                    {
                        LefPanelStateOriginal = "Full";
                        LeftPanelState = "Partial";
                        setLeftPanelState();
                    }
                }
                else
                {
                    if (LeftPanelState == "Partial" && LefPanelStateOriginal == "Full")
                    {
                        LefPanelStateOriginal = "";
                        LeftPanelState = "Full";
                        setLeftPanelState();
                    }
                }
            }
            refreshToolbarButtonsVisibility();
            // The tab strip gets the window width minus 480 pixels, or minus 510 in fullscreen: a
            // 1280-pixel window leaves 800 for tabs.
            lbTabButtons.MaxWidth = ActualWidth - (fullscreen ? 510 : 480);
            UpdateTabWidth();
        }

        private void btnFullscreen_Click(object sender, RoutedEventArgs e)
        {
            // From a maximized window the button toggles fullscreen; from any other state it
            // always enters fullscreen.
            if (WindowState == WindowState.Maximized)
            {
                fullscreen = !fullscreen;
            }
            else
            {
                fullscreen = true;
            }
            if (fullscreen)
            {
                // Entering fullscreen removes the chrome, limits resizing and saves the chrome for
                // later.
                WindowChrome chrome = WindowChrome.GetWindowChrome(this);
                if (chrome != null)
                {
                    // Remove resize mode - this forces window to stay maximized even when "snapped" using windows key + up key
                    WindowStyle = WindowStyle.None;
                    ResizeMode = ResizeMode.CanMinimize;

                    // remove chrome behavior for window movement
                    WindowChrome.SetWindowChrome(this, null);
                    savedChrome = chrome;
                }
            }
            else
            {
                // Leaving fullscreen restores the chrome and border style, but resizing stays
                // limited until the Window_SizeChanged handshake restores it.
                if (savedChrome != null)
                {
                    WindowChrome.SetWindowChrome(this, savedChrome);
                    savedChrome = null;
                    WindowStyle = WindowStyle.SingleBorderWindow;
                    ResizeMode = ResizeMode.CanMinimize;
                    workaroundJustExitedFullscreen = true;
                }
            }

            bool needsResize = false;
            // An already maximized window needs a fresh maximize to apply the new style. The
            // normal bounds are set to the whole monitor and kept in oldPos, then the state drops
            // to Normal (flagged by isGoingFullscreen) and returns to Maximized.
            if (WindowState == WindowState.Maximized)
            {
                WindowInteropHelper helper = new WindowInteropHelper(this);
                IntPtr hmon = Interop.MonitorFromWindow(helper.Handle, Interop.MONITOR_DEFAULTTONEAREST);
                if (hmon != IntPtr.Zero)
                {
                    MONITORINFO info = new MONITORINFO();
                    info.init();
                    Interop.GetMonitorInfo(hmon, ref info);
                    RectStruct desktop = info.Monitor;
                    Left = desktop.Left;
                    Top = desktop.Top;
                    Width = Math.Abs(desktop.Right - desktop.Left) - 1;
                    Width = Math.Abs(desktop.Right - desktop.Left);
                    Height = Math.Abs(desktop.Bottom - desktop.Top);
                    oldPos = new Rect(Left, Top, Width, Height);
                }
                isGoingFullscreen = true;
                needsResize = true;
                WindowState = WindowState.Normal;
            }

            WindowState = WindowState.Maximized;

            // The restore bounds then become 80 percent of the monitor, centred: a 1920 × 1080
            // monitor at 0,0 gives Left 192, Top 108 and a size of 1536 × 864.
            if (needsResize)
            {
                Left = oldPos.Left + oldPos.Width*0.1;
                Top = oldPos.Top + oldPos.Height*0.1;
                Width = oldPos.Width*0.8;
                Height = oldPos.Height*0.8;
                needsResize = false;
            }
        }

        /// <summary>
        /// Each axis changes only if its new size stays at or above the minimum. A drag that would
        /// go below the minimum is ignored rather than clamped: a width of 510 dragged by -20 stays
        /// 510.
        /// </summary>
        private void tbResize_DragDelta(object sender, DragDeltaEventArgs e)
        {
            double newWidth = this.Width + e.HorizontalChange;
            double newHeight = this.Height + e.VerticalChange;
            if (newWidth >= minWidth)
            {
                this.Width = newWidth;
            }
            if (newHeight >= minHeight)
            {
                this.Height = newHeight;
            }
        }

        public void ApplyColors()
        {
            // There is nothing to colour before the first tab exists.
            if (currentTabFS == null) return;
            if (settingsStorage.entries.ContainsKey("BackgroundColor"))
            {
                BackgroundColorStyle = settingsStorage.entries["BackgroundColor"];
            }

            // Pictures-style folders switch the accent colour to a fixed blue.
            if (currentTabFS.currentFolderStyle == FolderStyle.Pictures)
            {
                Application.Current.Resources["AccentColor"] = ColorConverter.ConvertFromString("#FF3E8EE5");
            }
            uiFSNavigator.BackgroundColor = backgroundColor;
            // Under "Auto" the background is light only in Documents-style folders; otherwise it
            // is light exactly when the style is "White".
            if (BackgroundColorStyle == "Auto")
            {
                if (currentTabFS.currentFolderStyle == FolderStyle.Documents)
                {
                    SetBackgroundColor(true);
                }
                else
                {
                    SetBackgroundColor(false);
                }
            }
            else
            {
                SetBackgroundColor(BackgroundColorStyle == "White");
            }
            // A clone of the current value lets the opacity be changed without touching the brush
            // that bottomColor returned, which may be a shared resource.
            uiFSNavigator.BottomColor = bottomColor.CloneCurrentValue();
            // Bottom band opacity: 0.3 over a wallpaper; without one, 0.7 while the toolbar is
            // hidden and 1 while it is shown.
            if (!displayWallpaper)
            {
                if (!ToolbarVisible)
                {
                    uiFSNavigator.BottomColor.Opacity = 0.7;
                }
                else
                {
                    uiFSNavigator.BottomColor.Opacity = 1;
                }
            }
            else
            {
                uiFSNavigator.BottomColor.Opacity = 0.3;
            }

            spBottomParent.Background = mainScreenTop.Background;
            // With the toolbar hidden, the bottom area shares the top background. With the toolbar
            // shown, its background is the bottom colour at 0.4 opacity, or transparent over a
            // wallpaper.
            if (!ToolbarVisible)
            {
                MainScreenBottom.Background = mainScreenTop.Background;
            }
            else
            {
                if (!displayWallpaper)
                {
                    brdrBackgroundToolbar.Background = bottomColor.CloneCurrentValue();
                    brdrBackgroundToolbar.Background.Opacity = 0.4;
                }
                else
                {
                    brdrBackgroundToolbar.Background = new SolidColorBrush(Colors.Transparent);
                }
            }

            if (isWhite.HasValue && isWhite.Value)
            {
                tbStatus.Foreground = new SolidColorBrush(Colors.Black);
            }
            else
            {
                tbStatus.Foreground = new SolidColorBrush(Colors.White);
            }
        }



        /// <summary>
        /// Matches the folder itself or anything below it; appending a backslash stops "…\Music2"
        /// from matching "…\Music". A match counts only if a pinned shortcut for that folder
        /// exists, and SetWindowInfo runs only when the identity changes. Returns true when it
        /// applied that identity or already had it.
        /// </summary>
        private bool checkWindowInfo(string currentPath, string commonFolderPath, string name)
        {
            if (currentPath == commonFolderPath || currentPath.StartsWith(commonFolderPath + @"\"))
            {
                if (File.Exists(taskbarFolder + @"Immersive Explorer - " + name + ".lnk"))
                {
                    if (currentWindowId != name)
                    {
                        TaskbarHelper.TaskbarIcon.SetWindowInfo(instance, name, name);
                        currentWindowId = name;
                    }
                    return true;
                }
            }
            return false;
        }

        private void ApplyWindowInfo()
        {
            try
            {
                string cpath = currentTabFS.CurrentPath;
                // The first pinned known folder that contains the path wins.
                if (checkWindowInfo(cpath, FSNavigator.pathMyDocuments, "Documents")) return;
                if (checkWindowInfo(cpath, FSNavigator.pathMyPictures, "Pictures")) return;
                if (checkWindowInfo(cpath, FSNavigator.pathMyMusic, "Music")) return;
                if (checkWindowInfo(cpath, FSNavigator.pathMyVideos, "Videos")) return;
                if (checkWindowInfo(cpath, FSNavigator.pathMyDownloads, "Downloads")) return;

                string prog = "\"" + Assembly.GetExecutingAssembly().Location + "\"";
                // Together, these two blocks make a path outside the pinned known folders always
                // end with the generic identity. The first block handles an existing identity or a
                // pinned generic shortcut, and the second handles the very first call. Exceptions,
                // such as a null path reaching StartsWith, are swallowed.
                if (currentWindowId != null || File.Exists(taskbarFolder + @"Immersive Explorer.lnk"))
                {
                    if (currentWindowId != "ImmersiveExplorer")
                    {
                        TaskbarHelper.TaskbarIcon.SetWindowInfo(instance, "ImmersiveExplorer", "Immersive Explorer", prog, prog);
                        currentWindowId = "ImmersiveExplorer";
                    }
                }
                if (currentWindowId == null)
                {
                    TaskbarHelper.TaskbarIcon.SetWindowInfo(instance, "ImmersiveExplorer", "Immersive Explorer", prog, prog);
                    currentWindowId = "ImmersiveExplorer";
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Light grey-pink (190, 180, 180) for the "White" style, or for Documents folders under
        /// "Auto"; near black (20, 20, 20) for Pictures folders; dark grey (50, 50, 50) otherwise.
        /// Every read creates a new brush.
        /// </summary>
        public SolidColorBrush backgroundColor
        {
            get
            {
                if ((BackgroundColorStyle == "Auto" && currentTabFS.currentFolderStyle == FolderStyle.Documents)
                    || BackgroundColorStyle == "White")
                {
                    return new SolidColorBrush(Color.FromArgb(255, 190, 180, 180));
                }
                if (currentTabFS.currentFolderStyle == FolderStyle.Pictures)
                {
                    return new SolidColorBrush(Color.FromArgb(255, 20, 20, 20));
                }
                return new SolidColorBrush(Color.FromArgb(255, 50, 50, 50));
            }
        }

        public Brush bottomColor
        {
            get
            {
                Brush bgbrush = null;
                // Over a wallpaper the colour is translucent white (alpha 192) on the light theme,
                // and otherwise black with alpha TopBottomOpacity + 35, which is 230 for the
                // default 195.
                if (displayWallpaper)
                {
                    if (isWhite.HasValue && isWhite.Value)
                    {
                        return new SolidColorBrush(Color.FromArgb(192, 255, 255, 255));
                    }
                    return new SolidColorBrush(Color.FromArgb((byte)(TopBottomOpacity + 35), 0, 0, 0));
                }
                // Without a wallpaper the colour follows the location, and the branches are tested
                // in order, so a folder styled as Documents gets green even inside the Videos
                // path. The path tests append a backslash, so the folder and its subfolders match
                // but a sibling sharing its prefix doesn't.
                if (currentTabFS.CurrentPath == FSNavigator.MyComputer)
                {
                    bgbrush = Resources["znText"] as LinearGradientBrush;
                }
                else
                {
                    if (currentTabFS.currentFolderStyle == FolderStyle.Documents)
                    {
                        bgbrush = new SolidColorBrush(Color.FromArgb(160, 60, 160, 0));
                    }
                    else if ((currentTabFS.CurrentPath + "\\").StartsWith(FSNavigator.pathMyVideos + "\\"))
                    {
                        bgbrush = new LinearGradientBrush(Color.FromArgb(200, 170, 64, 0), Color.FromArgb(200, 230, 140, 45), 0);
                    }
                    else if (currentTabFS.currentFolderStyle == FolderStyle.Pictures)
                    {
                        if (displayWallpaper)
                        {
                            bgbrush = new SolidColorBrush(Color.FromArgb((byte)(TopBottomOpacity + 35), 0, 0, 0));
                        }
                        else if (isWhite.HasValue && isWhite.Value)
                        {
                            // On the light theme, Pictures folders get an almost transparent band
                            // (alpha 40); on the dark theme the alpha is 220.
                            bgbrush = new SolidColorBrush(Color.FromArgb(40, 40, 40, 40));
                        }
                        else
                        {
                            bgbrush = new SolidColorBrush(Color.FromArgb(220, 40, 40, 40));
                        }
                    }
                    else if (currentTabFS.currentFolderStyle == FolderStyle.Music)
                    {
                        bgbrush = new LinearGradientBrush(Color.FromArgb(210, 0, 84, 128), Color.FromArgb(210, 0, 120, 200), 0);
                    }
                    else if ((currentTabFS.CurrentPath + "\\").StartsWith(FSNavigator.pathMyDownloads + "\\"))
                    {
                        bgbrush = new LinearGradientBrush(Color.FromArgb(210, 255, 180, 0), Color.FromArgb(210, 250, 160, 20), 0);
                    }
                    else
                    {
                        bgbrush = Resources["znText"] as LinearGradientBrush;
                    }
                }
                return bgbrush;
            }
        }

        public void SetBackgroundColor(bool white)
        {
            // Until LoadSettings has read the opacities there is nothing to apply.
            if (MiddleOpacity == -1)
            {
                return;
            }
            // A repeated request for the same shade returns at once.
            if (previousWhite != null && white == previousWhite)
            {
                return;
            }
            previousWhite = white;
            if (white)
            {
                // The first call sets the five colour stops directly; later changes animate
                // through storyboards.
                if (skipBackgroundColorAnim)
                {
                    cc.Color = Color.FromArgb(160, 255, 255, 255);
                    cc2.Color = Color.FromArgb(170, 255, 255, 255);
                    cc22.Color = Color.FromArgb(170, 255, 255, 255);
                    cc3.Color = Color.FromArgb(170, 255, 255, 255);
                    cc4.Color = Color.FromArgb(18, 255, 255, 255);
                }
                else
                {
                    (gridCenter.Resources["animToWhite"] as Storyboard).Begin();
                }
            }
            else
            {
                if (skipBackgroundColorAnim)
                {
                    cc.Color = Color.FromArgb((byte)MiddleOpacity, 0, 0, 0);
                    cc2.Color = Color.FromArgb(TopBottomOpacity, 0, 0, 0);
                    // cc22 takes the larger of the two alphas: 150 and 195 give 195.
                    cc22.Color = Color.FromArgb((byte)Math.Max(MiddleOpacity, TopBottomOpacity), 0, 0, 0);
                    cc3.Color = Color.FromArgb(TopBottomOpacity, 0, 0, 0);
                    cc4.Color = Color.FromArgb(32, 0, 0, 0);
                }
                else
                {
                    // The animToBlack targets are rewritten on every call because the opacities
                    // can change between calls.
                    Storyboard s = gridCenter.Resources["animToBlack"] as Storyboard;
                    (s.Children[0] as ColorAnimation).To = Color.FromArgb((byte)MiddleOpacity, 0, 0, 0);
                    (s.Children[1] as ColorAnimation).To = Color.FromArgb(TopBottomOpacity, 0, 0, 0);
                    (s.Children[2] as ColorAnimation).To = Color.FromArgb((byte)Math.Max(MiddleOpacity, TopBottomOpacity), 0, 0, 0);
                    (s.Children[3] as ColorAnimation).To = Color.FromArgb(TopBottomOpacity, 0, 0, 0);
                    (s.Children[4] as ColorAnimation).To = Color.FromArgb(32, 0, 0, 0);

                    s.Begin();
                }
            }
            skipBackgroundColorAnim = false;
            // Icons and resources are swapped only when the theme actually changes.
            if (isWhite.HasValue && white == isWhite)
            {
                return;
            }

            isWhite = white;

            try
            {
                // The light theme loads the plain and "_b" images with black text; the dark theme
                // loads the "w"-prefixed and plain images with white text. Any failure while
                // loading them is swallowed.
                if (white)
                {
                    separator4.Stroke = separator3.Stroke = separator2.Stroke = separator1.Stroke = new SolidColorBrush(Colors.Black);
                    btnBrowse.icon = new BitmapImage(new Uri(@"images/browse.png", UriKind.Relative));
                    btnSelect.icon = new BitmapImage(new Uri(@"images/selectmode.png", UriKind.Relative));
                    btnSelectionMenu.icon = new BitmapImage(new Uri(@"images/select.png", UriKind.Relative));
                    btnOpenNewTab.icon = new BitmapImage(new Uri(@"images/opennewtab.png", UriKind.Relative));
                    btnOpen.icon = new BitmapImage(new Uri(@"images/open.png", UriKind.Relative));
                    btnProperties.icon = new BitmapImage(new Uri(@"images/properties.png", UriKind.Relative));
                    btnRename.icon = new BitmapImage(new Uri(@"images/rename.png", UriKind.Relative));
                    btnDelete.icon = new BitmapImage(new Uri(@"images/delete.png", UriKind.Relative));
                    btnCopy.icon = new BitmapImage(new Uri(@"images/copy.png", UriKind.Relative));
                    btnMove.icon = new BitmapImage(new Uri(@"images/move.png", UriKind.Relative));
                    btnSort.icon = new BitmapImage(new Uri(@"images/sort.png", UriKind.Relative));
                    btnPersonalize.icon = new BitmapImage(new Uri(@"images/personalize.png", UriKind.Relative));
                    btnNewFolder.icon = new BitmapImage(new Uri(@"images/newfolder.png", UriKind.Relative));
                    btnSort.icon = new BitmapImage(new Uri(@"images/sort.png", UriKind.Relative));
                    btnHiddenFiles.icon = new BitmapImage(new Uri(@"images/hidden.png", UriKind.Relative));
                    btnFolderSize.icon = new BitmapImage(new Uri(@"images/editmode.png", UriKind.Relative));
                    btnChangeView.icon = new BitmapImage(new Uri(@"images/view.png", UriKind.Relative));
                    btnAutoView.icon = new BitmapImage(new Uri(@"images/autoview.png", UriKind.Relative));
                    btnTileView.icon = new BitmapImage(new Uri(@"images/tileview.png", UriKind.Relative));
                    btnListView.icon = new BitmapImage(new Uri(@"images/listview.png", UriKind.Relative));
                    btnTilesZoomIn.icon = new BitmapImage(new Uri(@"images/zoomin.png", UriKind.Relative));
                    btnTilesZoomOut.icon = new BitmapImage(new Uri(@"images/zoomout.png", UriKind.Relative));
                    btnAdvanced.icon = new BitmapImage(new Uri(@"images/advanced.png", UriKind.Relative));
                    btnPinFolder.icon = new BitmapImage(new Uri(@"images/pin.png", UriKind.Relative));
                    btnPinFolder2.icon = new BitmapImage(new Uri(@"images/pin.png", UriKind.Relative));
                    btnUnpinFolder.icon = new BitmapImage(new Uri(@"images/unpin.png", UriKind.Relative));
                    imgEditMode.Source = new BitmapImage(new Uri(@"images/editmode.png", UriKind.Relative));

                    Resources["foregroundColor"] = new SolidColorBrush(Colors.Black);
                    Resources["SelectedColor"] = new SolidColorBrush(Color.FromArgb(255, 75, 75, 75));
                    Resources["imgArrow"] = new BitmapImage(new Uri(@"images/arrow_b.png", UriKind.Relative));
                    Resources["imgParentFolder"] = new BitmapImage(new Uri(@"images/parentfolder_b.png", UriKind.Relative));
                    Resources["imgNewTab"] = new BitmapImage(new Uri(@"images/newtab_b.png", UriKind.Relative));
                    Resources["imgComputer"] = new BitmapImage(new Uri(@"images/computer_b.png", UriKind.Relative));
                    Resources["imgLeftPanel"] = new BitmapImage(new Uri(@"images/menu_b.png", UriKind.Relative));
                    Resources["imgPathOptions"] = new BitmapImage(new Uri(@"images/downarrow.png", UriKind.Relative));
                    Resources["imgPlay"] = new BitmapImage(new Uri(@"images/play_b.png", UriKind.Relative));
                    Resources["imgPause"] = new BitmapImage(new Uri(@"images/pause_b.png", UriKind.Relative));
                    Resources["imgNext"] = new BitmapImage(new Uri(@"images/next_b.png", UriKind.Relative));
                    Resources["imgFullscreen"] = new BitmapImage(new Uri(@"images/fullscreen_b.png", UriKind.Relative));
                    Resources["imgClose"] = new BitmapImage(new Uri(@"images/close_b.png", UriKind.Relative));
                    Resources["imgMaximize"] = new BitmapImage(new Uri(@"images/maximize_b.png", UriKind.Relative));
                    Resources["imgRestoreDown"] = new BitmapImage(new Uri(@"images/restore_b.png", UriKind.Relative));
                    Resources["imgMinimize"] = new BitmapImage(new Uri(@"images/minimize_b.png", UriKind.Relative));
                    Resources["imgSettings"] = new BitmapImage(new Uri(@"images/settings_b.png", UriKind.Relative));

                    Resources["metro1"] = Application.Current.Resources["metroblack"];
                }
                else
                {
                    separator4.Stroke = separator3.Stroke = separator2.Stroke = separator1.Stroke = new SolidColorBrush(Colors.White);
                    btnBrowse.icon = new BitmapImage(new Uri(@"images/wbrowse.png", UriKind.Relative));
                    btnSelect.icon = new BitmapImage(new Uri(@"images/wselectmode.png", UriKind.Relative));
                    btnSelectionMenu.icon = new BitmapImage(new Uri(@"images/wselect.png", UriKind.Relative));
                    btnOpenNewTab.icon = new BitmapImage(new Uri(@"images/wopennewtab.png", UriKind.Relative));
                    btnOpen.icon = new BitmapImage(new Uri(@"images/wopen.png", UriKind.Relative));
                    btnProperties.icon = new BitmapImage(new Uri(@"images/wproperties.png", UriKind.Relative));
                    btnRename.icon = new BitmapImage(new Uri(@"images/wrename.png", UriKind.Relative));
                    btnDelete.icon = new BitmapImage(new Uri(@"images/wdelete.png", UriKind.Relative));
                    btnCopy.icon = new BitmapImage(new Uri(@"images/wcopy.png", UriKind.Relative));
                    btnMove.icon = new BitmapImage(new Uri(@"images/wmove.png", UriKind.Relative));
                    btnSort.icon = new BitmapImage(new Uri(@"images/wsort.png", UriKind.Relative));
                    btnPersonalize.icon = new BitmapImage(new Uri(@"images/wpersonalize.png", UriKind.Relative));
                    btnNewFolder.icon = new BitmapImage(new Uri(@"images/wnewfolder.png", UriKind.Relative));
                    btnSort.icon = new BitmapImage(new Uri(@"images/wsort.png", UriKind.Relative));
                    btnHiddenFiles.icon = new BitmapImage(new Uri(@"images/whidden.png", UriKind.Relative));
                    btnFolderSize.icon = new BitmapImage(new Uri(@"images/weditmode.png", UriKind.Relative));
                    btnChangeView.icon = new BitmapImage(new Uri(@"images/wview.png", UriKind.Relative));
                    btnAutoView.icon = new BitmapImage(new Uri(@"images/wautoview.png", UriKind.Relative));
                    btnTileView.icon = new BitmapImage(new Uri(@"images/wtileview.png", UriKind.Relative));
                    btnListView.icon = new BitmapImage(new Uri(@"images/wlistview.png", UriKind.Relative));
                    btnTilesZoomIn.icon = new BitmapImage(new Uri(@"images/wzoomin.png", UriKind.Relative));
                    btnTilesZoomOut.icon = new BitmapImage(new Uri(@"images/wzoomout.png", UriKind.Relative));
                    btnAdvanced.icon = new BitmapImage(new Uri(@"images/wadvanced.png", UriKind.Relative));
                    btnPinFolder.icon = new BitmapImage(new Uri(@"images/wpin.png", UriKind.Relative));
                    btnPinFolder2.icon = new BitmapImage(new Uri(@"images/wpin.png", UriKind.Relative));
                    btnUnpinFolder.icon = new BitmapImage(new Uri(@"images/wunpin.png", UriKind.Relative));
                    imgEditMode.Source = new BitmapImage(new Uri(@"images/weditmode.png", UriKind.Relative));

                    Resources["foregroundColor"] = new SolidColorBrush(Colors.White);
                    Resources["SelectedColor"] = new SolidColorBrush(Color.FromArgb(255, 200, 200, 200));
                    Resources["imgArrow"] = new BitmapImage(new Uri(@"images/arrow.png", UriKind.Relative));
                    Resources["imgParentFolder"] = new BitmapImage(new Uri(@"images/parentfolder.png", UriKind.Relative));
                    Resources["imgNewTab"] = new BitmapImage(new Uri(@"images/newtab.png", UriKind.Relative));
                    Resources["imgComputer"] = new BitmapImage(new Uri(@"images/computer.png", UriKind.Relative));
                    Resources["imgLeftPanel"] = new BitmapImage(new Uri(@"images/menu.png", UriKind.Relative));
                    Resources["imgPathOptions"] = new BitmapImage(new Uri(@"images/wdownarrow.png", UriKind.Relative));
                    Resources["imgPlay"] = new BitmapImage(new Uri(@"images/play.png", UriKind.Relative));
                    Resources["imgPause"] = new BitmapImage(new Uri(@"images/pause.png", UriKind.Relative));
                    Resources["imgNext"] = new BitmapImage(new Uri(@"images/next.png", UriKind.Relative));
                    Resources["imgFullscreen"] = new BitmapImage(new Uri(@"images/fullscreen.png", UriKind.Relative));
                    Resources["imgClose"] = new BitmapImage(new Uri(@"images/close.png", UriKind.Relative));
                    Resources["imgMaximize"] = new BitmapImage(new Uri(@"images/maximize.png", UriKind.Relative));
                    Resources["imgRestoreDown"] = new BitmapImage(new Uri(@"images/restore.png", UriKind.Relative));
                    Resources["imgMinimize"] = new BitmapImage(new Uri(@"images/minimize.png", UriKind.Relative));
                    Resources["imgSettings"] = new BitmapImage(new Uri(@"images/settings.png", UriKind.Relative));

                    Resources["metro1"] = Application.Current.Resources["metrowhite"];
                }
                UpdateTabWidth();
            }
            catch (Exception)
            {
            }
            // The restore button image comes from the resources just replaced, so it is set again
            // to match the current window state.
            if (WindowState == WindowState.Maximized)
            {
                ((btnRestoreDown.Content as Border).Child as Image).Source = instance.Resources["imgRestoreDown"] as BitmapImage;
            }
            else
            {
                ((btnRestoreDown.Content as Border).Child as Image).Source = instance.Resources["imgMaximize"] as BitmapImage;
            }
        }

        public void SetWallpaper(string wallpaperPath)
        {
            string lastWallpaperPath = settingsStorage.GetValueOrDefault("LastWallpaperPath", "");

            if (wallpaperPath == "")
            {
                wallpaperPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\wallpaper\" + "master.jpg";
            }
            // A missing wallpaper file is recreated from the embedded image, and setting
            // lastWallpaperPath to null forces a new blurred copy below. OnLoad and Freeze decode
            // the resource fully before it is encoded as JPEG.
            if (!File.Exists(wallpaperPath))
            {
                lastWallpaperPath = null;
                BitmapImage bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(@"pack://application:,,,/img100.jpg");
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();
                JpegBitmapEncoder jpgEncoder = new JpegBitmapEncoder();
                jpgEncoder.Frames.Add(BitmapFrame.Create(bmp));
                var filestream = File.Create(wallpaperPath);
                jpgEncoder.Save(filestream);
                filestream.Close();
            }
            string blurWallPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\wallpaper\" + "master_blur.jpg";
            // After an update from a version before "1.5", the blurred copy is deleted so that it
            // gets rebuilt.
            if (isFirstStartSinceUpdate() && !lastStartVersion.StartsWith("1.5") && File.Exists(blurWallPath))
            {
                File.Delete(blurWallPath);
            }
            // The blurred copy is rebuilt when the wallpaper path changed or the copy is missing;
            // otherwise the existing copy is reused.
            if (wallpaperPath != lastWallpaperPath || !File.Exists(blurWallPath))
            {
                settingsStorage.entries["LastWallpaperPath"] = wallpaperPath;
                if (File.Exists(wallpaperPath))
                {
                    BlurImage(wallpaperPath);
                }
                else
                {
                    return;
                }
            }
            // With the blur effect on, the blurred copy is shown instead of the original.
            if (blurEffect)
            {
                wallpaperPath = blurWallPath;
            }

            BitmapImage wallpaperImage = new BitmapImage();
            wallpaperImage.BeginInit();
            FileStream file = null;
            if (File.Exists(wallpaperPath))
            {
                file = File.OpenRead(wallpaperPath);
                wallpaperImage.StreamSource = file;
            }
            else
            {
                return;
            }
            // OnLoad decodes the image during EndInit, so the stream can be closed immediately
            // without keeping the file open; Freeze makes the image usable from any thread.
            wallpaperImage.CacheOption = BitmapCacheOption.OnLoad;
            try
            {
                wallpaperImage.EndInit();
                wallpaperImage.Freeze();
            }
            finally
            {
                if (file != null)
                {
                    file.Close();
                }
            }
            imgBrushWallpaper.ImageSource = wallpaperImage;
            if (animateWallpaper)
            {
                ((Storyboard)img2.Resources["animChange2"]).Begin();
            }
            // Recolours the window and refreshes the current folder against the new background.
            ApplyColors();
            currentTabFS.refresh();
        }

        private void BlurImage(string path)
        {
            string blurWallPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\wallpaper\" + "master_blur.jpg";
            settingsStorage.entries["LastWallpaperPath"] = path;
            var bitmap = new BitmapImage(new Uri(path));
            // The copy is at most 800 pixels wide and keeps the original aspect ratio. A 1920 ×
            // 1080 image gives a ratio of 1.777…, a width of 800 and a height of (int)(800 /
            // 1.777…) = 450. Narrower images keep their own width.
            double ratio = (double)bitmap.PixelWidth / (double)bitmap.PixelHeight;
            var w = bitmap.PixelWidth;
            if (w > 800)
            {
                w = 800;
            }
            int h = (int)(w / ratio);
            // Rendered at 96 DPI with a 128-pixel quality blur and saved as a quality-100 JPEG,
            // overwriting master_blur.jpg.
            var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Default);
            var dv = new DrawingVisual();
            BlurEffect be = new BlurEffect();
            be.Radius = 128;
            be.RenderingBias = RenderingBias.Quality;
            dv.Effect = be;

            var dc = dv.RenderOpen();
            dc.DrawImage(bitmap, new Rect(0, 0, rtb.Width, rtb.Height));
            dc.Close();
            rtb.Render(dv);
            JpegBitmapEncoder jpgEncoder = new JpegBitmapEncoder();
            jpgEncoder.QualityLevel = 100;
            jpgEncoder.Frames.Add(BitmapFrame.Create(rtb));
            var filestream = File.Create(blurWallPath);
            jpgEncoder.Save(filestream);
            filestream.Close();
        }

        private void SetApplicationWallpaper()
        {
            string filepath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\wallpaper\";

            FSFile fsFile = currentTabLbFiles.SelectedItem as FSFile;
            if (fsFile.IsImage)
            {
                if (!Directory.Exists(filepath))
                {
                    Directory.CreateDirectory(filepath);
                }
                // The image is resized into master.jpg and blurred here. BlurImage records that
                // path, so when LoadSettings calls SetWallpaper with the same path, the blurred
                // copy is reused instead of being made again.
                ImageResizerUtils.Resize(fsFile.fullname, filepath + "master.jpg");
                BlurImage(filepath + "master.jpg");
                // Forces a custom wallpaper to be shown, saves the settings, reapplies all of them
                // and then offers the opacity popup.
                if (!displayWallpaper)
                {
                    settingsStorage.entries["DisplayWallpaper"] = "true";
                }
                settingsStorage.entries["WallpaperType"] = "Custom";
                settingsStorage.Save();
                LoadSettings();
                OpenChangeOpacityPopup();
            }
        }

        /// <summary>
        /// lastStartVersion is filled in only after isFirstStartSinceUpdate has run.
        /// </summary>
        public bool isFirstStart()
        {
            return lastStartVersion == "FirstStart";
        }

        /// <summary>
        /// Compares the stored version with the assembly version once and caches the result. A
        /// mismatch, including a missing "Version" entry ("unknown"), writes and saves the new
        /// version at once, so the next launch sees no update. lastStartVersion keeps the old value
        /// for the "1.5" checks.
        /// </summary>
        public bool isFirstStartSinceUpdate()
        {
            if (_isFirstStartSinceUpdate == null)
            {
                string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                lastStartVersion = settingsStorage.GetValueOrDefault("Version", "unknown");
                if (lastStartVersion == version)
                {
                    _isFirstStartSinceUpdate = false;
                }
                else
                {
                    settingsStorage.entries["Version"] = version;
                    settingsStorage.Save();
                    _isFirstStartSinceUpdate = true;
                }
            }
            return (bool) _isFirstStartSinceUpdate;
        }

        public bool listView
        {
            get
            {
                // The computer view, and a tab with no path yet, always use tiles.
                if (currentTabFS.CurrentPath == null || currentTabFS.CurrentPath == FSNavigator.MyComputer)
                {
                    return false;
                }
                // Automatic mode uses a list for Documents and Music folders and tiles for
                // Pictures folders. Any other folder gets a list from three files upward, so a
                // folder with two files shows tiles.
                if (listViewAutomatic)
                {
                    if (currentTabFS.currentFolderStyle == FolderStyle.Documents)
                    {
                        return true;
                    }
                    if (currentTabFS.currentFolderStyle == FolderStyle.Pictures)
                    {
                        return false;
                    }
                    if (currentTabFS.currentFolderStyle == FolderStyle.Music)
                    {
                        return true;
                    }
                    if (currentTabFS.TotalFiles < 3)
                    {
                        return false;
                    }
                    return true;
                }
                return _listView;
            }
            set
            {
                _listView = value;
            }
        }

        /// <summary>
        /// The Tag holds the path that B_Click navigates to.
        /// </summary>
        private Button CreateLocationBarButton(object content, string tag)
        {
            Button b = new Button();
            b.Click += B_Click;
            b.Content = content;
            b.Tag = tag;
            b.Style = Application.Current.Resources["locationBarButton"] as Style;
            b.Margin = new Thickness(2, 4, 2, 4);
            b.Padding = new Thickness(4, 3, 4, 3);
            return b;
        }

        /// <summary>
        /// Takes the theme's foreground at creation time; SetLocationBar creates new separators on
        /// each navigation.
        /// </summary>
        private TextBlock CreateLocationBarSeparator()
        {
            TextBlock t = new TextBlock();
            t.Text = ">";
            t.Margin = new Thickness(2, 4, 2, 4);
            t.Padding = new Thickness(2, 3, 2, 3);
            t.Foreground = Resources["foregroundColor"] as Brush;
            t.FontSize = 14;
            return t;
        }

        public void SetLocationBar()
        {
            string title = null;
            if (currentTabFS.CurrentPath == FSNavigator.MyComputer)
            {
                spFullPath.Children.Clear();
                Button b = CreateLocationBarButton(UI.getText("MYCOMPUTER"), FSNavigator.MyComputer);
                title = b.Content as string;
                spFullPath.Children.Add(b);
            }
            else
            {
                // One button per path segment, each carrying the path up to and including that
                // segment, each followed by a separator. The tab title becomes the last segment.
                string[] parts = currentTabFS.CurrentPath.TrimEnd('\\').Split('\\');
                spFullPath.Children.Clear();
                string path = "";
                int start = 0;
                if ((currentTabFS.CurrentPath.TrimEnd('\\') + "\\").StartsWith(FSNavigator.pathPersonalFolders + "\\"))
                {
                    string userName = FSNavigator.UserName;
                    path = FSNavigator.pathPersonalFolders + "\\";
                    start = FSNavigator.pathPersonalFolders.Split('\\').Length;
                    spFullPath.Children.Add(CreateLocationBarButton(userName, path));
                    spFullPath.Children.Add(CreateLocationBarSeparator());
                    title = userName;
                }
                for (int i = start; i < parts.Length; i++)
                {
                    path = path + parts[i].TrimEnd('\\') + "\\";
                    spFullPath.Children.Add(CreateLocationBarButton(parts[i], path));
                    spFullPath.Children.Add(CreateLocationBarSeparator());
                    title = parts[i];
                }
            }
            SetCurrentTabTitle(title);
        }

        private void B_Click(object sender, RoutedEventArgs e)
        {
            string path = (sender as Button).Tag as string;
            currentTabFS.NavigateTo(path);
        }

        /// <summary>
        /// The computer view disables folder-only commands and offers unpin instead of pin.
        /// </summary>
        private void updateToolbarButtonsState()
        {
            if (currentTabFS.CurrentPath == FSNavigator.MyComputer)
            {
                btnAdvanced.IsEnabled = false;
                btnNewFolder.IsEnabled = false;
                btnSelect.IsEnabled = true;
                btnSelectionMenu.IsEnabled = false;
                btnFolderSize.IsEnabled = false;
                btnHiddenFiles.IsEnabled = false;
                btnSort.IsEnabled = false;
                btnChangeView.IsEnabled = true;
                btnUnpinFolder.Visibility = Visibility.Visible;
                btnPinFolder.Visibility = Visibility.Collapsed;
                btnPinFolder2.Visibility = Visibility.Collapsed;
            }
            else
            {
                btnAdvanced.IsEnabled = true;
                btnNewFolder.IsEnabled = true;
                btnSelect.IsEnabled = true;
                btnSelectionMenu.IsEnabled = true;
                btnFolderSize.IsEnabled = true;
                btnHiddenFiles.IsEnabled = true;
                btnSort.IsEnabled = true;
                btnChangeView.IsEnabled = true;
                btnUnpinFolder.Visibility = Visibility.Collapsed;
                btnPinFolder.Visibility = Visibility.Visible;
                btnPinFolder2.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Takes no arguments and always updates the current tab's UI, whichever navigator raised
        /// the event.
        /// </summary>
        private void fs_NavigationComplete()
        {
            // Labels are hidden in Pictures folders while the toolbar is hidden, and are switched
            // only when the panel currently shows the other state.
            bool showLabels = true;
            if (currentTabFS.currentFolderStyle == FolderStyle.Pictures && !ToolbarVisible)
            {
                showLabels = false;
            }
            if (showLabels != (currentTabLbFiles.panel.descVisibility == Visibility.Visible))
            {
                currentTabLbFiles.panel.switchLabels(showLabels);
            }
            ApplyColors();
            ApplyWindowInfo();
            // Every navigation leaves selection mode and hides the toolbar; the setter ignores the
            // hide while the toolbar is set to always visible.
            IsInSelectionMode = false;
            tbStatus.Text = getStatusText();
            SetLocationBar();
            updateToolbarButtonsState();
            ToolbarVisible = false;
            // After keyboard navigation, the first entry that isn't a Separator is selected.
            if (keyboardnavigated)
            {
                for (int i = 0; i < currentTabLbFiles.Items.Count; i++)
                {
                    if (!(currentTabLbFiles.Items[i] is Separator))
                    {
                        currentTabLbFiles.SelectedItem = currentTabLbFiles.Items[i];
                        break;
                    }
                }
                keyboardnavigated = false;
            }
            refreshCopyMoveHereButton();
            refreshBtnViewType();
        }

        /// <summary>
        /// While a copy or move is pending, the "here" button is enabled only in a folder that
        /// exists and is neither the source nor the computer view. Each later check overrides the
        /// earlier one.
        /// </summary>
        public void refreshCopyMoveHereButton()
        {
            if (current_fsoperationinfo != null)
            {
                if (current_fsoperationinfo.sourceLocation == currentTabFS.CurrentPath)
                {
                    btnCopyMoveHere.IsEnabled = false;
                }
                else
                {
                    btnCopyMoveHere.IsEnabled = true;
                }
                if (currentTabFS.CurrentPath == FSNavigator.MyComputer)
                {
                    btnCopyMoveHere.IsEnabled = false;
                }
                else if (!Directory.Exists(currentTabFS.CurrentPath))
                {
                    btnCopyMoveHere.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Closing raises Window_Closed, which saves the settings.
        /// </summary>
        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public override void OnApplyTemplate()
        {
            // Installs Interop.WindowProc as a hook on the window's message handling, through the
            // HwndSource for its handle.
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook(Interop.WindowProc);
            base.OnApplyTemplate();
        }

        private void btnRestoreDown_Click(object sender, RoutedEventArgs e)
        {
            // Clearing fullscreen first makes Window_SizeChanged treat the next state as an
            // ordinary maximize or restore.
            fullscreen = false;
            if (WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
            }
            else
            {
                WindowState = WindowState.Maximized;
            }
        }

        private void btnMinimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void lbFiles_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Right-clicking a selection opens the toolbar in selection mode.
            if (currentTabLbFiles != null && currentTabLbFiles.SelectedItems.Count > 0)
            {
                ToolbarVisible = true;
                IsInSelectionMode = true;
            }
        }

        private void lbFiles_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A touch is followed by promoted mouse events, and those must not clear the selection
            // the touch is making.
            if (touched)
            {
                return;
            }
            Point p = e.GetPosition(currentTabLbFiles);
            // A press clears the selection and hides the toolbar, unless it lands within 20 pixels
            // of the scroll bar edge (the right edge for vertical scrolling, the bottom for
            // horizontal), so dragging the scroll bar keeps the selection. Because this runs in
            // the preview phase, the selection is cleared before the list box selects the pressed
            // item.
            if (verticalScrolling)
            {
                if (p.X < currentTabLbFiles.ActualWidth - 20)
                {
                    currentTabLbFiles.SelectedItem = null;
                    ToolbarVisible = false;
                }
            }
            else if (p.Y < currentTabLbFiles.ActualHeight - 20)
            {
                currentTabLbFiles.SelectedItem = null;
                ToolbarVisible = false;
            }
            if (currentTabLbFiles.SelectedItems.Count == 0)
            {
                DisplaySelectionIndicator = false;
            }
        }

        private void lbFiles_TouchDown(object sender, TouchEventArgs e)
        {
            // Touches are ignored while a copy or move is waiting for a destination.
            if (current_fsoperationinfo != null)
            {
                return;
            }
            touched = true;
        }

        public bool IsInSelectionMode
        {
            get { return _isInSelectionMode; }
            set
            {
                if (_isInSelectionMode != value)
                {
                    // Leaving selection mode while the navigator needs a refresh only refreshes
                    // and returns, leaving the mode and the rest of the setter untouched.
                    if (currentTabFS.mustRefresh && !value)
                    {
                        currentTabFS.refresh();
                        return;
                    }
                    // The field changes before the selection is cleared, so the nested set to
                    // false from mnuClearSelection_Click sees no change and skips this block.
                    _isInSelectionMode = value;
                    btnSelect.IsEnabled = !_isInSelectionMode;
                    btnBrowse.IsEnabled = _isInSelectionMode;
                    if (!_isInSelectionMode)
                    {
                        mnuClearSelection_Click();
                    }
                    RefreshCanMultiSelect();
                }
                // These updates run on every set, even when the value didn't change.
                if (btnBrowse.IsEnabled)
                {
                    btnSelect.Visibility = Visibility.Collapsed;
                    btnBrowse.Visibility = Visibility.Visible;
                    pnlBrowsing.Visibility = Visibility.Collapsed;
                    pnlSelecting.Visibility = Visibility.Visible;
                }
                else
                {
                    btnSelect.Visibility = Visibility.Visible;
                    btnBrowse.Visibility = Visibility.Collapsed;
                    pnlBrowsing.Visibility = Visibility.Visible;
                    pnlSelecting.Visibility = Visibility.Collapsed;
                }
                ImageLabelsVisible = value;
                DisplaySelectionIndicator = value;
                tbStatus.Text = getStatusText();
            }
        }

        private void lbFiles_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            keyboardnavigated = false;
            try
            {
                // Recorded before opening, so OpenItem can decide whether to ask for confirmation.
                lastOpenOperationTouch = touched;
                if (IsInSelectionMode)
                {
                    // In selection mode a click opens the item only on a second release within 450
                    // ms at the same window position, and a touch never opens it. Any other
                    // release records the click, shows the indicator and returns.
                    if (touched || !(DateTime.Now - lastClick < TimeSpan.FromMilliseconds(450)) || lastClickPos != e.GetPosition(this))
                    {
                        lastClickPos = e.GetPosition(this);
                        lastClick = DateTime.Now;
                        DisplaySelectionIndicator = true;
                        touched = false;
                        return;
                    }
                }
                object item = currentTabLbFiles.SelectedItem;
                if (item != null)
                {
                    ListBoxItem container = currentTabLbFiles.ItemContainerGenerator.ContainerFromItem(item) as ListBoxItem;
                    if (container == null)
                    {
                        return;
                    }
                    DependencyObject source = e.OriginalSource as DependencyObject;
                    if (source == null)
                    {
                        return;
                    }
                    // The item opens only if the button was released inside its container: when
                    // the container is the common ancestor, the source lies within it. A click on
                    // empty space already cleared the selection on press, so nothing opens.
                    if (container.FindCommonVisualAncestor(source) == container)
                    {
                        OpenItem(false);
                    }
                }
                lastOpenOperationTouch = false;
                touched = false;
            }
            catch (Exception)
            {
            }
        }

        public void OpenItem(bool skipViewer)
        {
            var item = currentTabLbFiles.SelectedItem;
            ToolbarVisible = false;
            // Folders and drives open in the current tab; files go through the steps below.
            if (item is FSFolder)
            {
                currentTabFS.NavigateTo((item as FSFolder).fullname);
            }
            else if (item is FSDrive)
            {
                currentTabFS.NavigateTo((item as FSDrive).fullname);
            }
            else if (item is FSFile)
            {
                var f = (FSFile)item;
                // Each media type whose built-in viewer is switched off inverts skipViewer. With
                // pictures set to open outside, a click (false) opens the associated program,
                // while the Open button (true) still shows the built-in viewer.
                if (f.IsImage && !useNativeViewerPictures)
                {
                    skipViewer = !skipViewer;
                }
                if (f.IsVideo && !useNativeViewerVideos)
                {
                    skipViewer = !skipViewer;
                }
                if (f.IsMusic && !useNativeViewerAudio)
                {
                    skipViewer = !skipViewer;
                }
                // The viewer is inserted just below spWindowControls in mainContainer, which keeps
                // the window buttons on top, and is removed on Close.
                if (f.IsImageOrVideo && !skipViewer)
                {
                    PictureViewer viewer = new PictureViewer();
                    viewer.Close += () =>
                    {
                        mainContainer.Children.Remove(viewer);
                    };
                    int index = mainContainer.Children.IndexOf(spWindowControls);
                    mainContainer.Children.Insert(index, viewer);
                    return;
                }
                else if (f.IsMusic && !skipViewer)
                {
                    // Music plays in the built-in player; the timeline's source is replaced and
                    // the storyboard restarted.
                    mainMediaElement.LoadedBehavior = MediaState.Manual;
                    mainMediaElement.UnloadedBehavior = MediaState.Close;
                    filePlaying = f;
                    Storyboard sb = mainMediaElement.Resources["vsb"] as Storyboard;
                    mtl.Source = new Uri(f.fullname);
                    sb.Begin();
                    return;
                }
                else if (skipViewer && ((f.IsMusic && !useNativeViewerAudio) || (f.IsImage && !useNativeViewerPictures) || (f.IsVideo && !useNativeViewerVideos)))
                {
                    /* Open in associated program */

                    try
                    {
                        // Media types with inverted viewer handling go to the associated program
                        // through the shell, with the file's folder as working directory when that
                        // folder exists.
                        ProcessStartInfo pri = new ProcessStartInfo(f.fullname);
                        pri.UseShellExecute = true;
                        if (Directory.Exists(Path.GetDirectoryName(f.fullname)))
                        {
                            pri.WorkingDirectory = Path.GetDirectoryName(f.fullname);
                        }
                        Process.Start(pri);
                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show("Unable to open \"" + f.fullname + "\"\r\n" + ex.Message, "",  MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }
                    return;
                }
                // .exe and .lnk files are passed to the launch dialog as programs.
                bool isuiprogram = false;
                if (f.ext.ToLower() == ".exe" || f.ext.ToLower() == ".lnk")
                {
                    isuiprogram = true;
                }
                string target = null;
                // A shortcut's target is read from its shell link property, and a target that is a
                // folder opens in this tab instead of launching anything. A failed lookup leaves
                // target null.
                if (f.ext.ToLower() == ".lnk")
                {
                    try
                    {
                        var shellLink = ShellObject.FromParsingName(f.fullname);
                        target = (string)shellLink.Properties.GetProperty(shellLink.Properties.System.Link.TargetParsingPath.PropertyKey).ValueAsObject;
                        shellLink.Dispose();
                    }
                    catch (Exception)
                    {
                    }
                    if (Directory.Exists(target))
                    {
                        currentTabFS.NavigateTo(target);
                        return;
                    }
                }
                Action onCancel = pnlHost_Close;
                Action actionOpenWith = () =>
                {
                    try
                    {
                        Utils.OpenWith(f);
                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show("Unable to open \"" + f.fullname + "\"\r\n" + ex.Message, "", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }
                };
                Action actionOpen = () =>
                {
                    try
                    {
                        ProcessStartInfo pri = new ProcessStartInfo(f.fullname);
                        pri.UseShellExecute = true;
                        if (Directory.Exists(Path.GetDirectoryName(f.fullname)))
                        {
                            pri.WorkingDirectory = Path.GetDirectoryName(f.fullname);
                        }
                        Process.Start(pri);
                    }
                    catch (Exception ex)
                    {
                        // Native error 1155 falls back to the open-with dialog; other failures
                        // show a message.
                        Win32Exception w32ex = ex as Win32Exception;
                        if (w32ex != null && w32ex.NativeErrorCode == 1155)
                        {
                            Utils.OpenWith(f);
                        }
                        else
                        {
                            System.Windows.MessageBox.Show("Unable to open \"" + f.fullname + "\"\r\n" + ex.Message, "", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        }
                    }
                };
                // "AlwaysAsk" always shows the launch dialog, and the default "AskTouch" shows it
                // only for touch. Without a dialog, a true skipViewer (the Open button) goes to
                // open-with and a click opens the file directly.
                string openConfirmPreference = settingsStorage.GetValueOrDefault("OpenConfirm", "AskTouch");
                if (openConfirmPreference == "AlwaysAsk" || ((openConfirmPreference == "AskTouch" && lastOpenOperationTouch)))
                {
                    LaunchDialog ucLaunch = new LaunchDialog(isuiprogram);
                    pnlHost.Child = ucLaunch;

                    ucLaunch.tbTitle.Text = UI.getText("FILEOPENING").ToUpper();
                    ucLaunch.tbMsg.Text = UI.getText("FILEOPENINGCONFIRMATION").Replace("%filename%", f.FName);
                    try
                    {
                        // Executables show their file description and icon.
                        if (f.ext.ToLower() == ".exe")
                        {
                            var shellfile = Microsoft.WindowsAPICodePack.Shell.ShellObject.FromParsingName(f.fullname);
                            string description = (string)shellfile.Properties.GetProperty(shellfile.Properties.System.FileDescription.Description.PropertyKey).ValueAsObject;
                            shellfile.Dispose();
                            ucLaunch.tbDesc1.Text = description;
                            ImageSource src = BgProcess.requestThumbnail(f.fullname, false);
                            ucLaunch.appIcon.Source = src;
                        }
                        else if (f.ext.ToLower() == ".lnk")
                        {
                            // A shortcut whose target exists, or whose target isn't drive-rooted
                            // (second character not ':'), shows that target: as raw text when it
                            // isn't drive-rooted, otherwise with its icon, name and folder. A
                            // missing drive-rooted target gets an explanation and only the close
                            // button.
                            bool isopenable = File.Exists(target);
                            bool isrelative = (target[1] != ':');
                            if (isopenable || isrelative)
                            {
                                ucLaunch.tbMsg.Text = UI.getText("OPENSHORTCUT").Replace("%shortcutname%", f.NameWithoutExt);
                                if (isrelative)
                                {
                                    ucLaunch.tbHeaderDesc.Text = UI.getText("TARGET") + " :";
                                    ucLaunch.tbDesc1.Text = target;
                                }
                                else
                                {
                                    try
                                    {
                                        ImageSource src = BgProcess.requestThumbnail(target, false);
                                        ucLaunch.appIcon.Source = src;
                                    }
                                    catch (Exception)
                                    {
                                    }
                                    FileInfo fileInfo = new FileInfo(target);
                                    ucLaunch.tbHeaderDesc.Text = UI.getText("TARGET") + " :";
                                    ucLaunch.tbDesc1.Text = fileInfo.Name;
                                    ucLaunch.tbDesc2.Visibility = Visibility.Visible;
                                    ucLaunch.tbDesc2.Text = "(" + UI.getText("IN") + " " + fileInfo.DirectoryName.TrimEnd('\\') + "\\)";
                                }
                            }
                            else
                            {
                                ucLaunch.tbMsg.Text = "The shortcut \"" + f.NameWithoutExt + "\" cannot be opened because its target does not exist :";
                                ucLaunch.tbHeaderDesc.Visibility = Visibility.Collapsed;
                                ucLaunch.appIcon.Visibility = Visibility.Collapsed;
                                ucLaunch.tbDesc1.Text = target;
                                ucLaunch.btnOpen.Visibility = Visibility.Collapsed;
                                ucLaunch.btnClose.IsDefault = true;
                            }
                        }
                        else if (f.ext == "")
                        {
                            ucLaunch.spDetails.Visibility = Visibility.Collapsed;
                            ucLaunch.btnOpenWith.Visibility = Visibility.Collapsed;
                        }
                        else
                        {
                            // Other files show the associated program's name and icon. "Unknown"
                            // hides the icon, and when the handler is the system OpenWith.exe, the
                            // separate open-with button is hidden.
                            ucLaunch.tbDesc1.Text = FS.InteropFS.AssocQueryString(FS.InteropFS.AssocStr.FriendlyAppName, f.ext.ToLower());
                            string appPath = FS.InteropFS.AssocQueryString(FS.InteropFS.AssocStr.Executable, f.ext.ToLower());
                            if (appPath != "Unknown")
                            {
                                ImageSource src = BgProcess.requestThumbnail(appPath, false);
                                ucLaunch.appIcon.Source = src;
                            }
                            else
                            {
                                ucLaunch.appIcon.Visibility = Visibility.Collapsed;
                            }
                            if (appPath == Environment.GetFolderPath(Environment.SpecialFolder.System) + @"\OpenWith.exe")
                            {
                                ucLaunch.btnOpenWith.Visibility = Visibility.Collapsed;
                            }
                        }
                    }
                    catch (Exception)
                    {

                    }
                    // The dialog's buttons map to the same actions as the path without a dialog.
                    ucLaunch.Close += onCancel;
                    ucLaunch.OpenWith += actionOpenWith;
                    ucLaunch.Open += actionOpen;
                    displayPanel();
                }
                else if (skipViewer)
                {
                    actionOpenWith.Invoke();
                }
                else
                {
                    actionOpen.Invoke();
                }


            }
        }

        private void btnUp_Click(object sender, RoutedEventArgs e)
        {
            currentTabFS.NavigateUp();
        }

        private void btnPrevious_Click(object sender, RoutedEventArgs e)
        {
            currentTabFS.NavigateBack();
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            currentTabFS.NavigateForward();
        }

        private void btnComputer_Click(object sender, RoutedEventArgs e)
        {
            currentTabFS.NavigateTo(FSNavigator.MyComputer);
        }

        private void btnPathOptions_Click(object sender, RoutedEventArgs e)
        {
            ShowPathOptionsPopup();
        }

        /// <summary>
        /// The mouse back and forward buttons step through history when they can.
        /// </summary>
        private void lbFiles_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.XButton1)
            {
                if(uiFSNavigator.CanGoBack)
                {
                    currentTabFS.NavigateBack();
                }
            }
            else if (e.ChangedButton == MouseButton.XButton2)
            {
                if (uiFSNavigator.CanGoForward)
                {
                    currentTabFS.NavigateForward();
                }
            }
            e.Handled = true;
        }

        private void ShowPathOptionsPopup()
        {
            string copyPathEntry = null;

            // The computer view has no path to copy.
            if (currentTabFS.CurrentPath != FSNavigator.MyComputer)
            {
                copyPathEntry = UI.getText("COPYPATH").Replace("%path%", currentTabFS.CurrentPath);
            }

            string pastePathEntry = null;
            pasteText = null;
            // Clipboard text becomes a "go to" entry when, after trimming and removing surrounding
            // quotes, it has at most 260 characters and starts with a word character and a colon:
            // "\"D:\Projects\"" becomes D:\Projects.
            if (Clipboard.ContainsText())
            {
                string path = Clipboard.GetText();
                path = path.Trim();
                if (path.StartsWith("\"") && path.EndsWith("\""))
                {
                    path = path.Trim(new char[] { '"' });
                }

                if ((path.Length <= 260) && Regex.IsMatch(path, @"^\w:"))
                {
                    pastePathEntry = UI.getText("GOTOPATH").Replace("%path%", path);
                    pasteText = path;
                }
            }

            // The menu is shown first and filled afterwards.
            MetroMenu menu = new MetroMenu(this);
            menu.show(spFullPath, true);
            if (copyPathEntry != null)
            {
                menu.AddItem(copyPathEntry, mnuCopyPath_Click);
            }
            if (pastePathEntry != null)
            {
                menu.AddItem(pastePathEntry, mnuPastePath_Click);
            }
            menu.AddItem(UI.getText("EDITLOCATION"), mnuEditLocation);
            menu.AddItem(UI.getText("REFRESH"), mnuRefresh);
        }

        private void mnuRefresh()
        {
            currentTabFS.refresh();
        }
        private void mnuEditLocation()
        {
            PopupDialogs.ShowEditLocation(this);
        }

        private void mnuCopyPath_Click()
        {
            Utils.copyToClipboard(currentTabFS.CurrentPath);
        }

        /// <summary>
        /// Navigates only to a folder that exists; a file path or stale text does nothing.
        /// </summary>
        private void mnuPastePath_Click()
        {
            if (Directory.Exists(pasteText))
            {
                currentTabFS.NavigateTo(pasteText);
            }
            pasteText = null;
        }

        /// <summary>
        /// The Completed handler is removed before it is added, so the focus handler runs once per
        /// show.
        /// </summary>
        public void displayPanel()
        {
            // Callers call this before setting pnlHost.Child. The focus step in sbPnl_Completed
            // runs when the storyboard ends, by which time the child is in place.
            pnlHost.Visibility = Visibility.Visible;
            (pnlHost.Resources["sbPnl"] as Storyboard).Completed -= sbPnl_Completed;
            (pnlHost.Resources["sbPnl"] as Storyboard).Completed += sbPnl_Completed;
            (pnlHost.Resources["sbPnl"] as Storyboard).Begin();
        }

        /// <summary>
        /// Focuses the hosted dialog; the create-folder and rename dialogs also focus their default
        /// field. Errors, such as having no child, are ignored.
        /// </summary>
        private void sbPnl_Completed(object sender, EventArgs e)
        {
            try
            {
                pnlHost.Child.Focus();

                if (pnlHost.Child is CreateFolderDialog)
                {
                    (pnlHost.Child as CreateFolderDialog).focusDefault();
                }
                else if (pnlHost.Child is RenameDialog)
                {
                    (pnlHost.Child as RenameDialog).focusDefault();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A single selected file gets the in-app properties panel bound to it; a single folder or
        /// drive gets the native properties dialog. Any other selection does nothing.
        /// </summary>
        private void btnProperties_Click(object sender, RoutedEventArgs e)
        {
            if (currentTabLbFiles.SelectedItems.Count == 1 && currentTabLbFiles.SelectedItems[0] is FSFile)
            {
                FileProperties ucp = new FileProperties();
                FSFile file = (currentTabLbFiles.SelectedItems[0] as FSFile);
                if (file != null)
                {
                    displayPanel();
                    ucp.Close += pnlHost_Close;
                    ucp.DataContext = file;
                    pnlHost.Child = ucp;
                }
            }
            else if (currentTabLbFiles.SelectedItems.Count == 1 && currentTabLbFiles.SelectedItems[0] is FSFolder)
            {
                WPFExplorer.Dialogs.NativePropertiesDialog.Open((currentTabLbFiles.SelectedItems[0] as FSFolder).fullname);
            }
            else if (currentTabLbFiles.SelectedItems.Count == 1 && currentTabLbFiles.SelectedItems[0] is FSDrive)
            {
                WPFExplorer.Dialogs.NativePropertiesDialog.Open((currentTabLbFiles.SelectedItems[0] as FSDrive).FName);
            }
        }

        public void pnlHost_Close()
        {
            //apply color is used to get a white background when open a dialog from other part than the toolbar
            ApplyColors();

            if (btnSettings.Visibility != Visibility.Visible)
            {
                btnSettings.Visibility = Visibility.Visible;
            }
            (pnlHost.Resources["sbPnlOut"] as Storyboard).Completed -= pnlHostClose_Completed;
            (pnlHost.Resources["sbPnlOut"] as Storyboard).Completed += pnlHostClose_Completed;
            (pnlHost.Resources["sbPnlOut"] as Storyboard).Begin();
            // When the out animation ends, pnlHostClose_Completed collapses the host and drops its
            // child. A requested refresh runs only without a wallpaper, and the request is then
            // cleared.
            if (!displayWallpaper && doRefresh)
            {
                doRefresh = false;
                currentTabFS.refresh();
            }
        }

        private void pnlHostClose_Completed(object sender, EventArgs e)
        {
            pnlHost.Visibility = Visibility.Collapsed;
            pnlHost.Child = null;
        }

        /// <summary>
        /// The dialog creates folders through the current tab's navigator.
        /// </summary>
        private void btnNewFolder_Click(object sender, RoutedEventArgs e)
        {
            CreateFolderDialog ucfg = new CreateFolderDialog();
            displayPanel();
            ucfg.Close += pnlHost_Close;
            pnlHost.Child = ucfg;
            ucfg.fs = currentTabFS;
            ucfg.Focus();
        }

        /// <summary>
        /// Multiple selection is offered everywhere except the computer view.
        /// </summary>
        private bool canMultiSelect()
        {
            if (currentTabFS.CurrentPath == FSNavigator.MyComputer)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Opens the current folder through the shell's default folder handler, maximized; does
        /// nothing in the computer view and ignores failures.
        /// </summary>
        private void OpenClassicExplorer()
        {
            try
            {
                string p = currentTabFS.CurrentPath;
                if (p == FSNavigator.MyComputer)
                {
                    return;
                }
                Process.Start(new ProcessStartInfo(p)
                {
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Maximized
                });
            }
            catch (Exception)
            {
            }
        }

        private void OpenCommandPrompt()
        {
            OpenCommandPrompt(false);
        }

        private void OpenCommandPromptElevated()
        {
            OpenCommandPrompt(true);
        }

        private void OpenCommandPrompt(bool elevated)
        {
            try
            {
                string p = currentTabFS.CurrentPath;
                if (p == FSNavigator.MyComputer)
                {
                    return;
                }
                string prog = Environment.GetFolderPath(Environment.SpecialFolder.System) + @"\cmd.exe";
                // For D:\Data the arguments are /K "cd /d "D:\Data"": /K keeps the prompt open,
                // and /d also switches the drive.
                string target = "/K \"cd /d \"" + p + "\"\"";
                ProcessStartInfo pri = new ProcessStartInfo(prog, target);
                pri.UseShellExecute = true;
                // The runas verb asks for elevation; if the prompt is refused, the exception is
                // ignored like any other failure.
                if (elevated)
                {
                    pri.Verb = "runas";
                }
                Process.Start(pri);
            }
            catch (Exception)
            {
            }
        }

        private void lbFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (currentTabLbFiles.SelectedItems.Count > 0)
            {
                // Scrolls the first newly added item into view. Its index is raised by one unless
                // the list starts with a Separator, so an item at index 4 in such a list leads to
                // ScrollToItem(5).
                if (e.AddedItems.Count > 0)
                {
                    var item = e.AddedItems[0];
                    for (int i = 0; i < currentTabLbFiles.Items.Count; i++)
                    {
                        if (currentTabLbFiles.Items[i] == item)
                        {
                            if (!(currentTabLbFiles.Items[0] is Separator))
                            {
                                i++;
                            }
                            currentTabLbFiles.ScrollToItem(i);
                            break;
                        }
                    }
                }
                // Several selected items disable the single-item commands. One item enables them,
                // with resize only for an image and unpin only in the computer view.
                if (currentTabLbFiles.SelectedItems.Count > 1)
                {
                    btnOpen.IsEnabled = false;
                    btnResize.IsEnabled = false;
                    btnProperties.IsEnabled = false;
                    btnRename.IsEnabled = false;
                    btnUnpinFolder.IsEnabled = false;
                }
                else
                {
                    FSFile fsFile = currentTabLbFiles.SelectedItems[0] as FSFile;
                    if (fsFile != null && fsFile.IsImage)
                    {
                        btnResize.IsEnabled = true;
                    }
                    else
                    {
                        btnResize.IsEnabled = false;
                    }
                    btnOpen.IsEnabled = true;
                    btnProperties.IsEnabled = true;
                    btnRename.IsEnabled = true;
                    if (currentTabFS.CurrentPath == FSNavigator.MyComputer)
                    {
                        btnUnpinFolder.IsEnabled = true;
                    }
                }
                btnDelete.IsEnabled = true;
                btnCopy.IsEnabled = true;
                btnMove.IsEnabled = true;
            }
            else
            {
                // An empty selection disables every item command and leaves selection mode.
                btnOpen.IsEnabled = false;
                btnResize.IsEnabled = false;
                btnProperties.IsEnabled = false;
                btnRename.IsEnabled = false;
                btnDelete.IsEnabled = false;
                btnCopy.IsEnabled = false;
                btnMove.IsEnabled = false;
                btnUnpinFolder.IsEnabled = false;
                IsInSelectionMode = false;
            }
            // In the computer view, delete, rename, copy and move stay disabled whatever is
            // selected.
            if (currentTabFS.CurrentPath == FSNavigator.MyComputer)
            {
                btnDelete.IsEnabled = false;
                btnRename.IsEnabled = false;
                btnCopy.IsEnabled = false;
                btnMove.IsEnabled = false;
            }

            if (currentTabLbFiles.SelectedItems.Count > 1)
            {
                DisplaySelectionIndicator = true;
            }

            tbStatus.Text = getStatusText();
        }

        public string getStatusText()
        {
            // A TotalFolders of -1 means the counts aren't available, so only a selection count
            // can be shown.
            if (currentTabFS.TotalFolders == -1)
            {
                if (currentTabLbFiles.SelectedItems.Count > 0 && IsInSelectionMode)
                {
                    return UI.getText("ITEMSSELECTED").Replace("%nbitems%", currentTabLbFiles.SelectedItems.Count.ToString());
                }
                return "";
            }

            string result = "%folders% folder(s)  |  %files% file(s) (%filesize%)";
            result = result.Replace("%files%", currentTabFS.TotalFiles.ToString())
                .Replace("%filesize%", FSNavigator.getSizeText(currentTabFS.TotalFileSize))
                .Replace("%folders%", currentTabFS.TotalFolders.ToString());

            // The selected size is summed only when every selected item is a file. Any folder sets
            // the total to -1, and the size is then left out of the selection text.
            if (currentTabLbFiles.SelectedItems.Count > 0 && IsInSelectionMode)
            {
                long totalSize = 0;
                for (int i = 0; i < currentTabLbFiles.SelectedItems.Count; i++)
                {
                    FSFile fsfile = currentTabLbFiles.SelectedItems[i] as FSFile;
                    if (fsfile != null)
                    {
                        totalSize += fsfile.size;
                    }
                    else
                    {
                        totalSize = -1;
                        break;
                    }
                }
                result = result + " | " + UI.getText("ITEMSSELECTED").Replace("%nbitems%", currentTabLbFiles.SelectedItems.Count.ToString()) + (totalSize == -1 ? "" : " (" + FSNavigator.getSizeText(totalSize) + ")");
            }
            return result;
        }

        /// <summary>
        /// Kept in the application resource "SelectorVisibility" rather than a field, so every
        /// element reading that resource sees the same value.
        /// </summary>
        public bool DisplaySelectionIndicator
        {
            get
            {
                return (Visibility)Application.Current.Resources["SelectorVisibility"] == Visibility.Visible;
            }
            set
            {
                if (value)
                {
                    Application.Current.Resources["SelectorVisibility"] = Visibility.Visible;
                }
                else
                {
                    Application.Current.Resources["SelectorVisibility"] = Visibility.Collapsed;
                }
            }
        }

        #region "Operations"

        public void deleteSelectedItems(bool permanent)
        {
            if (currentTabLbFiles.SelectedItems.Count >= 1)
            {
                // The selection becomes shell items run through one FileOperation, with the
                // permanent flag passed to DeleteItems. An error is shown in a message box, and
                // the operation info is disposed and the folder refreshed either way.
                FSOperationInfo fsoperationinfo = new FSOperationInfo(FSOperationType.Delete);
                try
                {
                    setSelectionToFSOperation(fsoperationinfo);
                    using (FileOperation fo = new FileOperation())
                    {
                        fo.DeleteItems(fsoperationinfo.opItems, permanent);
                        fo.PerformOperations();
                    }
                }
                catch (Exception ex)
                {
                    MetroMessageBox msg = new MetroMessageBox(this);
                    msg.show("Error", ex.Message, null);
                }
                fsoperationinfo.Dispose();

                currentTabFS.refresh();
            }
        }
        /// <summary>
        /// One shell item per selected entry, created from each entry's full path.
        /// </summary>
        private void setSelectionToFSOperation(FSOperationInfo fsoperationinfo)
        {
            IList sel = currentTabLbFiles.SelectedItems;
            fsoperationinfo.opItems = new EnumShellItems(sel.Count);
            foreach (object o in sel)
            {
                var t = NativeOp.FileOperation.CreateShellItemObject((o as FileSystemEntry).fullname);
                fsoperationinfo.opItems.addItem(t);
            }
        }

        private void btnCopy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MainScreenBottom.Background = mainScreenTop.Background;

                // Starts picking a destination: the toolbar gives way to the copy bar, and the
                // source folder and items are captured now, so navigating elsewhere doesn't change
                // what gets copied.
                current_fsoperationinfo = new FSOperationInfo(FSOperationType.Copy);
                btnCopyMoveHere.Content = UI.getText("COPYBTN");
                spTools.Visibility = Visibility.Collapsed;
                spCopyMove.Visibility = Visibility.Visible;
                current_fsoperationinfo.sourceLocation = currentTabFS.CurrentPath;
                IList sel = MainWindow.instance.currentTabLbFiles.SelectedItems;
                tbCopyMoveMsg.Text = UI.getText("COPYMSG").Replace("%nbitems%", sel.Count.ToString());
                // An empty selection throws so that the catch runs, which shows the error, cancels
                // the pending operation and refreshes.
                if (sel.Count >= 1)
                {
                    setSelectionToFSOperation(current_fsoperationinfo);
                    refreshCopyMoveHereButton();
                }
                else
                {
                    throw new Exception();
                }
                // Leaving selection mode clears the selection, which is why the items were
                // captured first.
                MainWindow.instance.IsInSelectionMode = false;
            }
            catch (Exception ex)
            {
                MetroMessageBox msg = new MetroMessageBox(this);
                msg.show("Error", ex.Message, null);
                btnCancelCopyMove_Click(null, null);
                currentTabFS.refresh();
            }
        }

        /// <summary>
        /// Same flow as btnCopy_Click, with a move operation and move labels.
        /// </summary>
        private void btnMove_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MainScreenBottom.Background = mainScreenTop.Background;

                current_fsoperationinfo = new FSOperationInfo(FSOperationType.Move);
                btnCopyMoveHere.Content = UI.getText("MOVEBTN");
                spTools.Visibility = Visibility.Collapsed;
                spCopyMove.Visibility = Visibility.Visible;
                current_fsoperationinfo.sourceLocation = currentTabFS.CurrentPath;
                IList sel = MainWindow.instance.currentTabLbFiles.SelectedItems;
                tbCopyMoveMsg.Text = UI.getText("MOVEMSG").Replace("%nbitems%", sel.Count.ToString());
                if (sel.Count >= 1)
                {
                    setSelectionToFSOperation(current_fsoperationinfo);
                    refreshCopyMoveHereButton();
                }
                else
                {
                    throw new Exception();
                }
                MainWindow.instance.IsInSelectionMode = false;
            }
            catch (Exception ex)
            {
                MetroMessageBox msg = new MetroMessageBox(this);
                msg.show("Error", ex.Message, null);
                btnCancelCopyMove_Click(null, null);
                currentTabFS.refresh();
            }
        }

        /// <summary>
        /// Disposes the pending operation; ApplyColors restores the bottom background that starting
        /// the copy or move changed.
        /// </summary>
        private void btnCancelCopyMove_Click(object sender, RoutedEventArgs e)
        {
            spTools.Visibility = Visibility.Visible;
            spCopyMove.Visibility = Visibility.Collapsed;
            current_fsoperationinfo.Dispose();
            current_fsoperationinfo = null;
            ApplyColors();
        }

        private void btnCopyMoveHere_Click(object sender, RoutedEventArgs e)
        {
            // The target is the current folder. Clearing the field right away ends the pending
            // state, so another copy or move can start while this one runs.
            current_fsoperationinfo.destination = currentTabFS.CurrentPath;
            FSOperationInfo opinfo = current_fsoperationinfo;
            current_fsoperationinfo = null;
            // The shell file operation runs on a new STA thread. It is a foreground thread, so the
            // process stays alive until the operation finishes.
            Thread th = new Thread(() =>
                {
                    FileOperation fo = new FileOperation();
                    if (opinfo.Operation == FSOperationType.Copy)
                    {
                        fo.CopyItems(opinfo.opItems, opinfo.destination);
                    }
                    else if (opinfo.Operation == FSOperationType.Move)
                    {
                        fo.MoveItems(opinfo.opItems, opinfo.destination);
                    }
                    // The copy bar is hidden before the operation runs.
                    Dispatcher.Invoke(new Action(() =>
                    {
                        spTools.Visibility = Visibility.Visible;
                        spCopyMove.Visibility = Visibility.Collapsed;
                    }));
                    try
                    {
                        fo.PerformOperations();
                    }
                    catch (ExternalException ex)
                    {
                        // One specific ExternalException error code is not reported; every other
                        // failure is shown in a message box.
                        if (ex.ErrorCode != -2144927744)
                        {
                            System.Windows.MessageBox.Show(ex.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show(ex.Message);
                    }
                    opinfo.Dispose();
                    fo.Dispose();
                    // Afterwards the current tab refreshes if it shows the destination, or the
                    // source of a move.
                    if (MainWindow.instance.IsVisible)
                    {
                        Dispatcher.Invoke(new Action(() =>
                        {
                            try
                            {
                                if (currentTabFS.CurrentPath == opinfo.destination)
                                {
                                    currentTabFS.refresh();
                                }
                                if (currentTabFS.CurrentPath == opinfo.sourceLocation && opinfo.Operation == FSOperationType.Move)
                                {
                                    currentTabFS.refresh();
                                }
                            }
                            catch (Exception ex)
                            {
                                System.Windows.MessageBox.Show(ex.Message);
                            }
                        }));
                    }
                });
            th.SetApartmentState(ApartmentState.STA);
            th.IsBackground = false;
            th.Start();
        }

        #endregion

        /// <summary>
        /// The Select and Browse buttons share this handler.
        /// </summary>
        private void btnSelect_Click(object sender, RoutedEventArgs e)
        {
            if (sender == btnBrowse)
            {
                IsInSelectionMode = false;
            }
            else
            {
                IsInSelectionMode = true;
            }
        }

        private void btnSelectionMenu_Click(object sender, RoutedEventArgs e)
        {
            MetroMenu pop = new MetroMenu(this);
            pop.show(btnSelectionMenu, false);
            pop.AddItem(UI.getText("SELECTALL"), mnuSelectAll_Click);
            pop.AddItem(UI.getText("SELECTNONE"), mnuClearSelection_Click);
        }

        private void mnuSelectAll_Click()
        {
            // A two-item list whose second item is a ListBoxItem holding a TextBlock has nothing
            // to select.
            if (currentTabLbFiles.Items.Count == 2)
            {
                ListBoxItem t = currentTabLbFiles.Items[1] as ListBoxItem;
                if (t != null)
                {
                    if (t.Content is TextBlock)
                    {
                        return;
                    }
                }
            }
            // Multiple mode is forced before SelectAll. Then the first Separator within the first
            // SelectedItems.Count positions is deselected again.
            currentTabLbFiles.SelectionMode = SelectionMode.Multiple;
            currentTabLbFiles.SelectAll();
            for (int i = 0; i < currentTabLbFiles.SelectedItems.Count; i++)
            {
                if (currentTabLbFiles.Items[i] is Separator)
                {
                    Separator separatorInstance = (Separator)currentTabLbFiles.Items[i];
                    currentTabLbFiles.SelectedItems.Remove(separatorInstance);
                    break;
                }
            }
            IsInSelectionMode = true;
        }
        private void mnuClearSelection_Click()
        {
            currentTabLbFiles.UnselectAll();
            IsInSelectionMode = false;
        }

        /// <summary>
        /// Dialogs are hosted one at a time in pnlHost, and pnlHost_Close animates them out.
        /// </summary>
        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            DeleteDialog ucDelete = new DeleteDialog();
            displayPanel();
            ucDelete.Close += pnlHost_Close;
            pnlHost.Child = ucDelete;
        }

        private void btnRename_Click(object sender, RoutedEventArgs e)
        {
            RenameDialog ucRen = new RenameDialog();
            displayPanel();
            ucRen.Close += pnlHost_Close;
            pnlHost.Child = ucRen;
        }

        private void btnSettings_Click(object sender, RoutedEventArgs e)
        {
            SettingsPanel ucSet = new SettingsPanel();
            displayPanel();
            ucSet.Close += pnlHost_Close;
            pnlHost.Child = ucSet;

            // Settings open over the light background; pnlHost_Close restores the folder's colours
            // through ApplyColors.
            SetBackgroundColor(true);
        }

        /// <summary>
        /// Only clears the one-shot flags set by Window_KeyDown.
        /// </summary>
        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            if (pnlHost.Child != null) return;
            if (mainScreen.Visibility == Visibility.Collapsed) return;

            if (ignoreKeyUp)
            {
                ignoreKeyUp = false;
                return;
            }
            if(keyDown)
            {
                keyDown = false;
                return;
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Writes every entry changed only in memory, such as the zoom level, the left panel
            // state and the toolbar preference.
            settingsStorage.Save();
        }

        private void btnOpen_Click(object sender, RoutedEventArgs e)
        {
            // Passes true, which OpenItem combines with the viewer preferences; with the default
            // settings a picture then skips the built-in viewer and goes down the launch path.
            OpenItem(true);
        }

        private void btnPersonalize_Click(object sender, RoutedEventArgs e)
        {
            MetroMenu m = new MetroMenu(this);
            // The wallpaper entry is offered only when a single image is selected.
            if (currentTabLbFiles.SelectedItems.Count == 1)
            {
                FSFile fsFile = currentTabLbFiles.SelectedItem as FSFile;
                if (fsFile != null)
                {
                    if (fsFile.IsImage)
                    {
                        m.AddItem(UI.getText("SETASAPPWALLPAPER"), SetApplicationWallpaper);
                    }
                }

            }
            m.AddItem(UI.getText("SETBACKGROUNDOPACITY"), OpenChangeOpacityPopup);
            m.AddItem(UI.getText("OPENBACKGROUNDWALLPAPERSETTINGS"), OpenPersonalizeSettingsPanel);
            m.show(btnPersonalize, false, true);
        }

        private void OpenPersonalizeSettingsPanel()
        {
            SettingsPanel ucSet = new SettingsPanel();
            displayPanel();
            ucSet.Close += pnlHost_Close;
            // Opens the settings panel on the page at index 2.
            ucSet.lbSettings.SelectedIndex = 2;
            pnlHost.Child = ucSet;

            SetBackgroundColor(true);
        }

        private void OpenChangeOpacityPopup()
        {
            PopupDialogs.OpenChangeOpacityPopup(this);
        }

        private void btnAdvanced_Click(object sender, RoutedEventArgs e)
        {
            MetroMenu m = new MetroMenu(this);
            // Copy path is offered only when exactly one item is selected.
            if (currentTabLbFiles.SelectedItems.Count == 1)
            {
                m.AddItem(UI.getText("COPYSELECTEDITEMPATH"), CopySelectedItemPath);
            }
            m.AddItem(UI.getText("OPENWINDOWSEXPLORER"), OpenClassicExplorer);
            m.AddItem(UI.getText("OPENCMDPROMPT"), OpenCommandPrompt);
            m.AddItem(UI.getText("OPENCMDPROMPTADMIN"), OpenCommandPromptElevated);
            m.show(btnAdvanced, false, true);
        }

        private void CopySelectedItemPath()
        {
            if (currentTabLbFiles.SelectedItems.Count == 1)
            {
                FileSystemEntry f = currentTabLbFiles.SelectedItem as FileSystemEntry;
                // The path is copied wrapped in double quotes.
                Utils.copyToClipboard("\"" + f.fullname + "\"");
            }

        }

        private void btnSort_Click(object sender, RoutedEventArgs e)
        {
            MetroMenu p = new MetroMenu(this);
            p.AddItem(UI.getText("SORTBYNAME"), btnSortName, currentSort == SortType.Name);
            p.AddItem(UI.getText("SORTBYSIZE"), btnSortSize, currentSort == SortType.Size);
            p.AddItem(UI.getText("SORTBYTYPE"), btnSortType, currentSort == SortType.Type);
            p.AddItem(UI.getText("SORTBYDATECREATED"), btnSortDateCreated, currentSort == SortType.DateCreated);
            p.AddItem(UI.getText("SORTBYDATEMODIFIED"), btnSortDateModified, currentSort == SortType.DateModified);
            p.show(btnSort, false);
        }

        /// <summary>
        /// Picking the active key flips the direction; picking another key switches to it in
        /// ascending order. The folder is refreshed, then key and direction are saved. The four
        /// other sort handlers follow the same pattern.
        /// </summary>
        private void btnSortName()
        {
            if (currentSort == SortType.Name)
            {
                if (currentSortDirection == SortDirection.Ascending)
                {
                    currentSortDirection = SortDirection.Descending;
                }
                else
                {
                    currentSortDirection = SortDirection.Ascending;
                }
            }
            else
            {
                currentSortDirection = SortDirection.Ascending;
                currentSort = SortType.Name;
            }
            currentTabFS.refresh();

            settingsStorage.entries["CurrentSort"] = "Name";
            settingsStorage.entries["CurrentSortDirection"] = currentSortDirection == SortDirection.Ascending ? "Ascending" : "Descending";
            settingsStorage.Save();
        }

        /// <summary>
        /// Same toggle as btnSortName, for size.
        /// </summary>
        private void btnSortSize()
        {
            if (currentSort == SortType.Size)
            {
                if (currentSortDirection == SortDirection.Ascending)
                {
                    currentSortDirection = SortDirection.Descending;
                }
                else
                {
                    currentSortDirection = SortDirection.Ascending;
                }
            }
            else
            {
                currentSortDirection = SortDirection.Ascending;
                currentSort = SortType.Size;
            }
            currentTabFS.refresh();

            settingsStorage.entries["CurrentSort"] = "Size";
            settingsStorage.entries["CurrentSortDirection"] = currentSortDirection == SortDirection.Ascending ? "Ascending" : "Descending";
            settingsStorage.Save();
        }


        /// <summary>
        /// Same toggle as btnSortName, for type.
        /// </summary>
        private void btnSortType()
        {
            if (currentSort == SortType.Type)
            {
                if (currentSortDirection == SortDirection.Ascending)
                {
                    currentSortDirection = SortDirection.Descending;
                }
                else
                {
                    currentSortDirection = SortDirection.Ascending;
                }
            }
            else
            {
                currentSortDirection = SortDirection.Ascending;
                currentSort = SortType.Type;
            }
            currentTabFS.refresh();

            settingsStorage.entries["CurrentSort"] = "Type";
            settingsStorage.entries["CurrentSortDirection"] = currentSortDirection == SortDirection.Ascending ? "Ascending" : "Descending";
            settingsStorage.Save();
        }

        /// <summary>
        /// Same toggle as btnSortName, for date modified.
        /// </summary>
        private void btnSortDateModified()
        {
            if (currentSort == SortType.DateModified)
            {
                if (currentSortDirection == SortDirection.Ascending)
                {
                    currentSortDirection = SortDirection.Descending;
                }
                else
                {
                    currentSortDirection = SortDirection.Ascending;
                }
            }
            else
            {
                currentSortDirection = SortDirection.Ascending;
                currentSort = SortType.DateModified;
            }
            currentTabFS.refresh();

            settingsStorage.entries["CurrentSort"] = "DateModified";
            settingsStorage.entries["CurrentSortDirection"] = currentSortDirection == SortDirection.Ascending ? "Ascending" : "Descending";
            settingsStorage.Save();
        }

        /// <summary>
        /// Same toggle as btnSortName, for date created.
        /// </summary>
        private void btnSortDateCreated()
        {
            if (currentSort == SortType.DateCreated)
            {
                if (currentSortDirection == SortDirection.Ascending)
                {
                    currentSortDirection = SortDirection.Descending;
                }
                else
                {
                    currentSortDirection = SortDirection.Ascending;
                }
            }
            else
            {
                currentSortDirection = SortDirection.Ascending;
                currentSort = SortType.DateCreated;
            }
            currentTabFS.refresh();

            settingsStorage.entries["CurrentSort"] = "DateCreated";
            settingsStorage.entries["CurrentSortDirection"] = currentSortDirection == SortDirection.Ascending ? "Ascending" : "Descending";
            settingsStorage.Save();
        }

        private void btnHiddenFiles_Click(object sender, RoutedEventArgs e)
        {
            MetroMenu p = new MetroMenu(this);
            p.AddItem(UI.getText("DISPLAYHIDDENITEMS"), btnHiddenFilesSwitch, (currentHiddenFilesVisibility == HiddenFilesVisibility.HiddenVisible || currentHiddenFilesVisibility == HiddenFilesVisibility.ProtectedVisible));
            p.AddItem(UI.getText("DISPLAYPROTECTEDOSITEMS"), btnHiddenProtectedFilesSwitch, (currentHiddenFilesVisibility == HiddenFilesVisibility.ProtectedVisible));
            p.show(btnHiddenFiles, false, false);
        }

        /// <summary>
        /// If hidden items are shown in either state, everything is hidden again; from None, hidden
        /// items are shown.
        /// </summary>
        private void btnHiddenFilesSwitch()
        {
            if (currentHiddenFilesVisibility == HiddenFilesVisibility.HiddenVisible || currentHiddenFilesVisibility == HiddenFilesVisibility.ProtectedVisible)
            {
                currentHiddenFilesVisibility = HiddenFilesVisibility.None;
            }
            else
            {
                currentHiddenFilesVisibility = HiddenFilesVisibility.HiddenVisible;
            }
            currentTabFS.refresh();
        }

        /// <summary>
        /// Toggles between showing protected items, which also shows hidden ones, and showing
        /// hidden items only.
        /// </summary>
        private void btnHiddenProtectedFilesSwitch()
        {
            if (currentHiddenFilesVisibility == HiddenFilesVisibility.ProtectedVisible)
            {
                currentHiddenFilesVisibility = HiddenFilesVisibility.HiddenVisible;
            }
            else
            {
                currentHiddenFilesVisibility = HiddenFilesVisibility.ProtectedVisible;
            }
            currentTabFS.refresh();
        }

        private void btnPinFolder_Click(object sender, RoutedEventArgs e)
        {
            if (sender == btnPinFolder || sender == btnPinFolder2)
            {
                // Offers pinning for the current folder or the single selected item; the home
                // entry pins or unpins depending on whether the path is already a favourite.
                string path = getPathToPin();
                if (path == null)
                {
                    return;
                }

                MetroMenu popup = new MetroMenu(this);
                popup.AddItem(UI.getText("PINTOTASKBAR"), pinToTaskbar, false);
                if (!FSNavigator.favoriteFolders.entries.ContainsKey(path))
                {
                    popup.AddItem(UI.getText("PINTOHOME"), pinToHome, false);
                }
                else
                {
                    popup.AddItem(UI.getText("UNPINFROMHOME"), unpinFromHome, false);
                }
                popup.show(sender as ToolbarButton, false);

            }
            else if (sender == btnUnpinFolder && currentTabLbFiles.SelectedItems.Count == 1)
            {
                // The unpin button removes the selected favourite; if no favourites remain, the
                // defaults are loaded back.
                FileSystemEntry f = currentTabLbFiles.SelectedItems[0] as FileSystemEntry;
                if (f != null)
                {
                    FSNavigator.favoriteFolders.entries.Remove(f.fullname);
                    if (FSNavigator.favoriteFolders.entries.Count == 0)
                    {
                        FSNavigator.favoriteFolders.LoadDefault();
                    }
                    FSNavigator.favoriteFolders.Save();
                    currentTabFS.refresh();
                }
            }
        }

        /// <summary>
        /// No selection gives the current folder, one selection gives its path, and more than one
        /// gives null.
        /// </summary>
        private string getPathToPin()
        {
            string path = null;
            if (currentTabLbFiles.SelectedItems.Count == 0)
            {
                path = currentTabFS.CurrentPath;
            }
            else if (currentTabLbFiles.SelectedItems.Count == 1)
            {
                FileSystemEntry f = currentTabLbFiles.SelectedItems[0] as FileSystemEntry;
                if (f != null)
                {
                    path = f.fullname;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
            return path;
        }

        private void unpinFromHome()
        {
            string path = getPathToPin();
            if (path == null) return;
            if (FSNavigator.favoriteFolders.entries.ContainsKey(path))
            {
                FSNavigator.favoriteFolders.entries.Remove(path);
                if (FSNavigator.favoriteFolders.entries.Count == 0)
                {
                    FSNavigator.favoriteFolders.LoadDefault();
                }
                FSNavigator.favoriteFolders.Save();
            }
        }

        private void pinToHome()
        {
            string path = getPathToPin();
            if (path == null) return;
            // Only an existing folder or file is pinned, and only once; the tab then shows the
            // computer view with the new favourite.
            DirectoryInfo dirInfo = new DirectoryInfo(path);
            FileInfo fileInfo = new FileInfo(path);
            if ((!dirInfo.Exists) && (!fileInfo.Exists))
            {
                return;
            }
            if (FSNavigator.favoriteFolders.entries.ContainsKey(path))
            {
                return;
            }
            string GUID = "";
            FSNavigator.favoriteFolders.entries.Add(path, GUID);
            FSNavigator.favoriteFolders.Save();
            currentTabFS.NavigateTo(FSNavigator.MyComputer);
        }

        private bool PrepareFolderPin(string currentPath, string commonFolderPath, string name)
        {
            // A null common folder matches any path, which makes the final "Folder" call a
            // catch-all.
            if (currentPath == commonFolderPath || currentPath.StartsWith(commonFolderPath + @"\") || commonFolderPath == null)
            {
                if (currentWindowId != name)
                {
                    currentWindowId = name;
                    DirectoryInfo dirInfo = new DirectoryInfo(currentPath);
                    // The folder name has trailing backslashes and colons trimmed, so D:\ gives D.
                    string description = "Immersive Explorer - " + dirInfo.Name.TrimEnd('\\', ':');
                    string currentAppDir = Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName;
                    // Each known folder maps to its own icon index in icons.dll next to the
                    // executable; any other folder uses the default index.
                    string linkedIconId = "107";
                    if (name == "Documents")
                    {
                        linkedIconId = "102";
                    }
                    else if (name == "Pictures")
                    {
                        linkedIconId = "103";
                    }
                    else if (name == "Music")
                    {
                        linkedIconId = "104";
                    }
                    else if (name == "Videos")
                    {
                        linkedIconId = "105";
                    }
                    else if (name == "Downloads")
                    {
                        linkedIconId = "106";
                    }
                    string iconUri = currentAppDir + @"\icons.dll,-" + linkedIconId;
                    string prog = "\"" + Assembly.GetExecutingAssembly().Location + "\" /open:" + name;
                    // Below a known folder, or anywhere for the catch-all, the command opens that
                    // exact path. The identity becomes the first 10 hex digits of the MD5 of the
                    // lower-cased path without a trailing backslash, so each folder gets a stable
                    // id of its own.
                    if (currentPath != commonFolderPath)
                    {
                        if (linkedIconId == null)
                        {
                            iconUri = null;
                        }
                        prog = "\"" + Assembly.GetExecutingAssembly().Location + "\" \"" + currentPath + "\"";
                        name = GetMD5FromString(currentPath.ToLower().TrimEnd('\\')).Substring(0, 10);
                    }
                    // Every identity built here gets the same prefix.
                    name = "ImrsvEx" + name;
                    TaskbarHelper.TaskbarIcon.SetWindowInfo(instance, name, description, prog, iconUri);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Hashes the UTF-16 bytes of the string. BitConverter gives upper-case pairs separated by
        /// dashes, which are removed, leaving 32 hex characters.
        /// </summary>
        private string GetMD5FromString(string input)
        {
            MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] inputBytes = System.Text.Encoding.Unicode.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);

            return BitConverter.ToString(hash).Replace("-", "");
        }

        /// <summary>
        /// Works only when nothing is selected. Because the catch-all always matches, some identity
        /// is always prepared and the instructions are always shown.
        /// </summary>
        private void pinToTaskbar()
        {
            if (currentTabLbFiles.SelectedItems.Count == 0)
            {
                string path = currentTabFS.CurrentPath;
                if (path == null)
                {
                    return;
                }
                if
                (
                    PrepareFolderPin(path, FSNavigator.pathMyDocuments, "Documents") ||
                    PrepareFolderPin(path, FSNavigator.pathMyPictures, "Pictures") ||
                    PrepareFolderPin(path, FSNavigator.pathMyMusic, "Music") ||
                    PrepareFolderPin(path, FSNavigator.pathMyVideos, "Videos") ||
                    PrepareFolderPin(path, FSNavigator.pathMyDownloads, "Downloads") ||
                    PrepareFolderPin(path, null, "Folder")
                )
                {
                    MetroMessageBox ms = new MetroMessageBox(this);
                    ms.show(UI.getText("PINTOTASKBAR"), "1. Right click on the Immersive Explorer icon on the Task Bar\n2. Click \"Pin to taskbar'", null);
                }
            }
        }

        /// <summary>
        /// A null action disables an entry: the zoom entries at their limits and in list view, and
        /// horizontal scrolling in list view. The check marks show the current mode.
        /// </summary>
        private void btnChangeView_Click(object sender, RoutedEventArgs e)
        {
            MetroMenu p = new MetroMenu(this);
            Action biggerTiles = btnBiggerTiles;
            Action smallerTiles = btnSmallerTiles;
            if (TileZoomLevel >= 5)
            {
                biggerTiles = null;
            }
            else if (TileZoomLevel <= 0)
            {
                smallerTiles = null;
            }
            if (listView)
            {
                biggerTiles = null;
                smallerTiles = null;
            }
            p.AddItem(UI.getText("BIGGERTILES"), biggerTiles, false);
            p.AddItem(UI.getText("SMALLERTILES"), smallerTiles, false);
            p.AddItem(UI.getText("VERTICALSCROLLING"), btnScrollVertical, verticalScrolling);
            p.AddItem(UI.getText("HORIZONTALSCROLLLING"), (listView ? null : (Action)btnScrollHorizontal), !verticalScrolling);
            p.AddItem(UI.getText("VIEWASTILES"), btnViewAsTiles, (!listViewAutomatic && !_listView));
            p.AddItem(UI.getText("VIEWASLIST"), btnViewAsList, (!listViewAutomatic && _listView));
            p.AddItem(UI.getText("AUTOMATICVIEW"), btnViewAuto, listViewAutomatic);
            p.show(btnChangeView, false);
        }

        /// <summary>
        /// Toggles automatic mode and saves it; other tabs are flagged to rebuild when they are
        /// next shown.
        /// </summary>
        private void btnViewAuto()
        {
            listViewAutomatic = !listViewAutomatic;
            settingsStorage.entries["ListViewAutomatic"] = (listViewAutomatic ? "True" : "False");
            settingsStorage.Save();
            currentTabFS.refresh();
            refreshBtnViewType();
            tabMgr.MarkAllTabsRefresh();
        }

        /// <summary>
        /// Clearing the items and reinitialising the panel before the refresh rebuilds the list for
        /// the new view mode.
        /// </summary>
        private void ReinitTabListBox()
        {
            if (currentTabLbFiles.panel != null)
            {
                currentTabLbFiles.Items.Clear();
                currentTabLbFiles.panel.Reinit();
                currentTabFS.refresh();
            }
        }

        /// <summary>
        /// Switches to manual tiles with vertical scrolling, rebuilds the current list, saves the
        /// choice and flags the other tabs.
        /// </summary>
        private void btnViewAsTiles()
        {
            listViewAutomatic = false;
            listView = false;
            verticalScrolling = true;
            currentTabLbFiles.Items.Clear();
            currentTabLbFiles.panel.Reinit();
            currentTabFS.refresh();

            settingsStorage.entries["ListView"] = "False";
            settingsStorage.entries["ListViewAutomatic"] = "False";
            settingsStorage.Save();
            refreshBtnViewType();
            tabMgr.MarkAllTabsRefresh();
        }

        /// <summary>
        /// Same as btnViewAsTiles, for list view.
        /// </summary>
        private void btnViewAsList()
        {
            listViewAutomatic = false;
            listView = true;
            verticalScrolling = true;
            currentTabLbFiles.Items.Clear();
            currentTabLbFiles.panel.Reinit();
            currentTabFS.refresh();

            settingsStorage.entries["ListView"] = "True";
            settingsStorage.entries["ListViewAutomatic"] = "False";
            settingsStorage.Save();
            refreshBtnViewType();
            tabMgr.MarkAllTabsRefresh();
        }
        /// <summary>
        /// List view always scrolls vertically. The panel orientation is refreshed when the effective
        /// orientation differs from the cached value.
        /// </summary>
        public bool verticalScrolling
        {
            get
            {
                // With listView true and _verticalScrolling false, this still returns true.
                bool vertical = listView || _verticalScrolling;
                if (vertical != _cachedverticalScrolling)
                {
                    _cachedverticalScrolling = vertical;
                    if (currentTabLbFiles.panel != null)
                    {
                        currentTabLbFiles.panel.refreshScrollingOrientation();
                    }
                }
                return vertical;
            }
            set
            {
                _verticalScrolling = value;
            }
        }

        /// <summary>
        /// The level stays within 0 to 5 and is ignored in list view; it is stored in memory and
        /// saved later.
        /// </summary>
        private void btnBiggerTiles()
        {
            if (listView || TileZoomLevel >= 5)
            {
                return;
            }
            TileZoomLevel++;
            RefreshLbFilesPanel();
            settingsStorage.entries["TileZoomLevel"] = TileZoomLevel.ToString();
        }

        /// <summary>
        /// Counterpart of btnBiggerTiles, with the same limits.
        /// </summary>
        private void btnSmallerTiles()
        {
            if (listView || TileZoomLevel <= 0)
            {
                return;
            }
            TileZoomLevel--;
            RefreshLbFilesPanel();
            settingsStorage.entries["TileZoomLevel"] = TileZoomLevel.ToString();
        }
        /// <summary>
        /// Each step adds 20 percent: level 0 gives 160 × 120, level 3 gives 256 × 192 and level 5
        /// gives 320 × 240.
        /// </summary>
        public void CalcTileSize()
        {
            TileWidth = (int)(160 * (1 + TileZoomLevel * 0.2));
            TileHeight = (int)(120 * (1 + TileZoomLevel * 0.2));
        }

        /// <summary>
        /// The tile size is recomputed even without a panel, because the static values are shared
        /// by all tabs; the panel slot adds 4 pixels each way.
        /// </summary>
        private void RefreshLbFilesPanel()
        {
            CalcTileSize();
            if (currentTabLbFiles == null || currentTabLbFiles.panel == null)
            {
                return;
            }
            currentTabLbFiles.panel.itemWidth = TileWidth + 4;
            currentTabLbFiles.panel.itemHeight = TileHeight + 4;
            currentTabLbFiles.panel.InvalidateMeasure();
            currentTabLbFiles.panel.InvalidateArrange();
            currentTabLbFiles.panel.UpdateLayout();
        }

        /// <summary>
        /// Horizontal scrolling takes effect only outside list view, as the verticalScrolling
        /// getter decides.
        /// </summary>
        private void btnScrollHorizontal()
        {
            verticalScrolling = false;
            currentTabFS.refresh();
            settingsStorage.entries["VerticalScrolling"] = "False";
            settingsStorage.Save();
        }

        private void btnScrollVertical()
        {
            verticalScrolling = true;
            currentTabFS.refresh();
            settingsStorage.entries["VerticalScrolling"] = "True";
            settingsStorage.Save();
        }

        private void btnFolderSize_Click(object sender, RoutedEventArgs e)
        {
            MetroMenu p = new MetroMenu(this);
            p.AddItem(UI.getText("SIZESELECTEDSUBFOLDERS"), null);
            p.AddItem(UI.getText("SIZEALLSUBFOLDERS"), null);
            p.show(btnFolderSize, false);
        }

        /// <summary>
        /// Any key pressed in a file list counts as keyboard navigation.
        /// </summary>
        private void lbFiles_KeyDown(object sender, KeyEventArgs e)
        {
            keyboardnavigated = true;
        }

        private void btnShowToolbar_TouchDown(object sender, TouchEventArgs e)
        {

        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // While a dialog is hosted, keys are left to it and the matching key release is
            // ignored.
            if (pnlHost.Child != null)
            {
                ignoreKeyUp = true;
                return;
            }
            if (mainScreen.Visibility == Visibility.Collapsed) return;
            // Arrow keys are passed to the current list and marked handled, so they don't move
            // focus elsewhere.
            if (e.Key == Key.Down || e.Key == Key.Up || e.Key == Key.Left || e.Key == Key.Right)
            {
                currentTabLbFiles.SendKey(e);
                e.Handled = true;
                keyboardnavigated = true;
            }
            keyDown = true;

            // Plus and minus, on either keyboard section, zoom through the shared zoom handler.
            if (e.Key == Key.Add || e.Key == Key.OemPlus)
            {
                btnTilesZoomIn_Click(btnTilesZoomIn, null);
            }
            if (e.Key == Key.Subtract || e.Key == Key.OemMinus)
            {
                btnTilesZoomIn_Click(btnTilesZoomOut, null);
            }

            // The modifier check is exact, so Ctrl+Shift+T doesn't open a tab.
            if (e.KeyboardDevice.Modifiers == ModifierKeys.Control && e.Key == Key.T)
            {
                NewTab();
            }
            if (e.KeyboardDevice.Modifiers == ModifierKeys.Control && e.Key == Key.W)
            {
                CloseCurrentTab();
            }
            if (e.KeyboardDevice.Modifiers == ModifierKeys.Control && e.Key == Key.Tab)
            {
                SwitchToNextTab();
            }

            // Delete calls deleteSelectedItems(false); Escape goes back to the computer view.
            if (e.Key == Key.Delete)
            {
                deleteSelectedItems(false);
            }
            else if (e.Key == Key.Back)
            {
                if (uiFSNavigator.CanGoBack)
                {
                    keyboardnavigated = true;
                    currentTabFS.NavigateBack();
                }
            }
            else if (e.Key == Key.Return)
            {
                OpenItem(false);
            }
            else if (e.Key == Key.F11)
            {
                btnFullscreen_Click(null, null);
            }
            else if (e.Key == Key.F5)
            {
                currentTabFS.refresh();
            }
            else if (e.Key == Key.Escape)
            {
                keyboardnavigated = true;
                currentTabFS.NavigateTo(FSNavigator.MyComputer);
            }
            else if (e.SystemKey == Key.Left && e.KeyboardDevice.Modifiers == ModifierKeys.Alt)
            {
                // With Alt held, arrow keys arrive as system keys, which is why SystemKey is
                // tested.
                if (uiFSNavigator.CanGoBack)
                {
                    currentTabFS.NavigateBack();
                }
            }
            else if (e.SystemKey == Key.Right && e.KeyboardDevice.Modifiers == ModifierKeys.Alt)
            {
                if (uiFSNavigator.CanGoForward)
                {
                    currentTabFS.NavigateForward();
                }
            }
            else if (e.SystemKey == Key.Up && e.KeyboardDevice.Modifiers == ModifierKeys.Alt)
            {
                if (uiFSNavigator.CanGoUp)
                {
                    currentTabFS.NavigateUp();
                }
            }
        }

        /// <summary>
        /// The resizer overlay is inserted below the window controls and removed on Close; it works
        /// on the first selected item as a file.
        /// </summary>
        private void btnResize_Click(object sender, RoutedEventArgs e)
        {
            ImageResizer imageResizer = new ImageResizer();
            imageResizer.fsfile = currentTabLbFiles.SelectedItems[0] as FSFile;
            imageResizer.Close += () =>
            {
                mainContainer.Children.Remove(imageResizer);
            };
            int index = mainContainer.Children.IndexOf(spWindowControls);
            mainContainer.Children.Insert(index, imageResizer);
        }

        private void btnShowToolbar_Click(object sender, RoutedEventArgs e)
        {
            // The always-visible flag is set first to the new visibility, so its old value can't
            // block hiding; it is stored in memory and saved later.
            ToolbarAlwaysVisible = !ToolbarVisible;
            ToolbarVisible = !ToolbarVisible;
            settingsStorage.entries["ToolbarAlwaysVisible"] = (ToolbarAlwaysVisible ? "True" : "False");
            if (!ToolbarVisible)
            {
                IsInSelectionMode = false;
            }
        }

        /// <summary>
        /// Marking the feedback handled stops the window from shifting when touch panning reaches
        /// the end of the content.
        /// </summary>
        private void scroller_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Cycles Full → Hidden → Partial → Full, or from Partial back to Hidden when the window is
        /// narrower than 805 pixels. A manual choice clears the memory of an automatic shrink.
        /// </summary>
        private void btnLeftPanel_Click(object sender, RoutedEventArgs e)
        {
            if (LeftPanelState == "Full")
            {
                LeftPanelState = "Hidden";
            }
            else if (LeftPanelState == "Partial")
            {
                if (Width < 805)
                {
                    LeftPanelState = "Hidden";
                }
                else
                {
                    LeftPanelState = "Full";
                }

            }
            else
            {
                LeftPanelState = "Partial";
            }
            setLeftPanelState();
            settingsStorage.entries["LeftPanelState"] = LeftPanelState;
            LefPanelStateOriginal = "";
        }
        private void setLeftPanelState()
        {
            // The Completed handlers are wired only on the first call.
            if (!leftPanelInitialized)
            {
                (spLeftPanel.Resources["animLeftPanelClose"] as Storyboard).Completed += SbLeftPanelClose_Completed;
                (spLeftPanel.Resources["animLeftPanelClose2"] as Storyboard).Completed += SbLeftPanelClose2_Completed;
                (spLeftPanel.Resources["animLeftPanelOpen"] as Storyboard).Completed += SbLeftPanelOpen_Completed;
                (spLeftPanel.Resources["animLeftPanelOpenPartial"] as Storyboard).Completed += SbLeftPanelOpen_Completed;
            }

            // The first call applies the hidden end state directly; later calls animate the close.
            if (LeftPanelState == "Hidden")
            {
                ScrollViewer c = lbLeftPanel.Template.FindName("scroller", lbLeftPanel) as ScrollViewer;
                if (c != null)
                {
                    c.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
                }
                spLeftPanel.Visibility = Visibility.Visible;
                Storyboard sb = spLeftPanel.Resources["animLeftPanelClose"] as Storyboard;
                if (leftPanelInitialized)
                {
                    sb.Begin();
                }
                else
                {
                    SbLeftPanelClose_Completed(null, null);
                }
            }
            else if (LeftPanelState == "Full")
            {
                spLeftPanel.Visibility = Visibility.Visible;
                sbLeftPanel.Visibility = Visibility.Collapsed;
                ScrollViewer c = lbLeftPanel.Template.FindName("scroller", lbLeftPanel) as ScrollViewer;
                if (c != null)
                {
                    c.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                }

                // Full is 250 pixels wide; Partial is 53 and uses the separate scroll bar.
                lbLeftPanel.Width = 250;
                cdLeftPanel.Width = new GridLength(250);
                (spLeftPanel.Resources["animLeftPanelOpen"] as Storyboard).Begin();
            }
            else if (LeftPanelState == "Partial")
            {
                ScrollViewer c = lbLeftPanel.Template.FindName("scroller", lbLeftPanel) as ScrollViewer;
                if (c != null)
                {
                    c.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
                }
                sbLeftPanel.Visibility = Visibility.Visible;
                spLeftPanel.Visibility = Visibility.Visible;
                int sz = 53;
                lbLeftPanel.Width = sz;
                cdLeftPanel.Width = new GridLength(sz);
                (spLeftPanel.Resources["animLeftPanelOpenPartial"] as Storyboard).Begin();
            }
            leftPanelInitialized = true;
        }

        /// <summary>
        /// The scroll bar comes back only after the open animation, and the list rows are resized
        /// to the new width.
        /// </summary>
        private void SbLeftPanelOpen_Completed(object sender, EventArgs e)
        {
            if (LeftPanelState == "Full")
            {
                ScrollViewer c = lbLeftPanel.Template.FindName("scroller", lbLeftPanel) as ScrollViewer;
                if (c != null)
                {
                    c.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                }
            }
            refreshlistview();
        }

        /// <summary>
        /// Collapses the column, then starts the second close animation, after which the rows are
        /// resized.
        /// </summary>
        private void SbLeftPanelClose_Completed(object sender, EventArgs e)
        {
            cdLeftPanel.Width = new GridLength(0);
            spLeftPanel.Visibility = Visibility.Collapsed;
            (spLeftPanel.Resources["animLeftPanelClose2"] as Storyboard).Begin();
        }

        private void SbLeftPanelClose2_Completed(object sender, EventArgs e)
        {
            refreshlistview();
        }

        /// <summary>
        /// Accepts a folder or a folder view model, and navigates only when the tab has a path and
        /// the entry isn't already the current folder.
        /// </summary>
        private void lbLeftPanel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            FSFolder selectedFolder = lbLeftPanel.SelectedItem as FSFolder;
            if (selectedFolder == null && lbLeftPanel.SelectedItem is FolderViewModel)
            {
                selectedFolder = (lbLeftPanel.SelectedItem as FolderViewModel).Fsfolder;
            }
            if (selectedFolder != null)
            {
                if (currentTabFS.CurrentPath != null)
                {
                    if (currentTabFS.CurrentPath != selectedFolder.fullname)
                    {
                        currentTabFS.NavigateTo(selectedFolder.fullname);
                    }
                }
            }
        }

        /// <summary>
        /// The separate scroll bar works as up and down buttons. Each small step scrolls the panel
        /// by 60 pixels, and the thumb goes back to the middle so that both arrows keep working.
        /// </summary>
        private void ScrollBar_Scroll(object sender, ScrollEventArgs e)
        {
            if (e.ScrollEventType == ScrollEventType.SmallIncrement)
            {
                ScrollViewer sv = lbLeftPanel.Template.FindName("scroller", lbLeftPanel) as ScrollViewer;
                sv.ScrollToVerticalOffset(sv.VerticalOffset + 60);
            }
            else if (e.ScrollEventType == ScrollEventType.SmallDecrement)
            {
                ScrollViewer sv = lbLeftPanel.Template.FindName("scroller", lbLeftPanel) as ScrollViewer;
                sv.ScrollToVerticalOffset(sv.VerticalOffset - 60);
            }
            sbLeftPanel.Value = 0.5;
        }

        /// <summary>
        /// Same for the tab strip, horizontally; a step left that would go below 0 is clamped, so
        /// from offset 40 it goes to 0.
        /// </summary>
        private void TabScrollBar_Scroll(object sender, ScrollEventArgs e)
        {
            if (e.ScrollEventType == ScrollEventType.SmallIncrement)
            {
                ScrollViewer sv = lbTabButtons.Template.FindName("scroller", lbTabButtons) as ScrollViewer;
                double d = sv.HorizontalOffset + 60;
                int offset = (int)d;
                sv.ScrollToHorizontalOffset(offset);
            }
            else if (e.ScrollEventType == ScrollEventType.SmallDecrement)
            {
                ScrollViewer sv = lbTabButtons.Template.FindName("scroller", lbTabButtons) as ScrollViewer;
                double d = sv.HorizontalOffset - 60;
                int offset = (int)d;
                if (offset < 0)
                {
                    offset = 0;
                }
                sv.ScrollToHorizontalOffset(offset);
            }
            sbTabs.Value = 0.5;
        }


        /// <summary>
        /// In the partial panel the scroll bar is shown when the viewport height, plus the bar's
        /// height while the bar is visible, is less than the content height. With a viewport of 390
        /// and a visible 20-pixel bar, a content height of 500 keeps the bar and 405 hides it.
        /// </summary>
        private void scroller_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (LeftPanelState == "Partial")
            {
                ScrollViewer sv = sender as ScrollViewer;
                if (sv.ViewportHeight + (sbLeftPanel.Visibility == Visibility.Visible ? sbLeftPanel.Height : 0) < sv.ExtentHeight)
                {
                    sbLeftPanel.Visibility = Visibility.Visible;
                }
                else
                {
                    sbLeftPanel.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Shared by the two zoom buttons, the plus and minus keys and LoadSettings; any other
        /// sender only refreshes the buttons' enabled state.
        /// </summary>
        private void btnTilesZoomIn_Click(object sender, RoutedEventArgs e)
        {
            if (sender == btnTilesZoomIn)
            {
                btnBiggerTiles();
            }
            else if (sender == btnTilesZoomOut)
            {
                btnSmallerTiles();
            }

            btnTilesZoomIn.IsEnabled = TileZoomLevel < 5;
            btnTilesZoomOut.IsEnabled = TileZoomLevel > 0;
        }

        private void btnAutoView_Click(object sender, RoutedEventArgs e)
        {
            if (sender == btnAutoView)
            {
                btnViewAuto();
            }
            else if (sender == btnTileView)
            {
                btnViewAsTiles();
            }
            else if (sender == btnListView)
            {
                btnViewAsList();
            }
        }

        /// <summary>
        /// Hides toolbar groups as the toolbar narrows: at 1150 pixels the zoom buttons are hidden
        /// and the view buttons shown, and below 1100 both groups are hidden.
        /// </summary>
        private void refreshToolbarButtonsVisibility()
        {
            if (spTools.ActualWidth < 1200)
            {
                btnTilesZoomIn.Visibility = Visibility.Collapsed;
                btnTilesZoomOut.Visibility = Visibility.Collapsed;
            }
            else
            {
                btnTilesZoomIn.Visibility = Visibility.Visible;
                btnTilesZoomOut.Visibility = Visibility.Visible;
            }

            if (spTools.ActualWidth < 1100)
            {
                btnAutoView.Visibility = Visibility.Collapsed;
                btnTileView.Visibility = Visibility.Collapsed;
                btnListView.Visibility = Visibility.Collapsed;
                separator4.Visibility = Visibility.Collapsed;
            }
            else
            {
                btnAutoView.Visibility = Visibility.Visible;
                btnTileView.Visibility = Visibility.Visible;
                btnListView.Visibility = Visibility.Visible;
                separator4.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// The button for the active mode is disabled. When the automatic rule picks a list, the
        /// automatic branch overrides the list branch, and the computer view disables all three
        /// buttons.
        /// </summary>
        private void refreshBtnViewType()
        {
            if (listView)
            {
                btnAutoView.IsEnabled = true;
                btnTileView.IsEnabled = true;
                btnListView.IsEnabled = false;
            }
            if (listViewAutomatic)
            {
                btnAutoView.IsEnabled = false;
                btnTileView.IsEnabled = true;
                btnListView.IsEnabled = true;
            }
            if (!listView && !listViewAutomatic)
            {
                btnAutoView.IsEnabled = true;
                btnTileView.IsEnabled = false;
                btnListView.IsEnabled = true;
            }
            if (currentTabFS.CurrentPath == FSNavigator.MyComputer)
            {
                btnAutoView.IsEnabled = false;
                btnTileView.IsEnabled = false;
                btnListView.IsEnabled = false;
            }
        }

        /// <summary>
        /// Opens a tab for each selected folder that still exists, created one at a time through
        /// the NewTab queue. With no folder selected, the current folder opens again in a new tab.
        /// A selected folder that no longer exists opens nothing and still prevents that duplicate
        /// tab.
        /// </summary>
        private void btnOpenNewTab_Click(object sender, RoutedEventArgs e)
        {
            string path = null;
            bool haspath = false;
            foreach (FileSystemEntry fse in currentTabLbFiles.SelectedItems)
            {
                if (fse is FSFolder)
                {
                    path = fse.fullname;
                    if (Directory.Exists(path))
                    {
                        NewTab(path);
                    }
                    haspath = true;
                }
            }
            if (!haspath)
            {
                path = currentTabFS.CurrentPath;
                NewTab(path);
            }
        }

        /// <summary>
        /// Wheel down scrolls the tabs 60 pixels right; wheel up scrolls 60 left, clamped at 0.
        /// </summary>
        private void lbTabButtons_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (e.Delta < 0)
            {
                ScrollViewer sv = lbTabButtons.Template.FindName("scroller", lbTabButtons) as ScrollViewer;
                double d = sv.HorizontalOffset + 60;
                int offset = (int)d;
                sv.ScrollToHorizontalOffset(offset);
            }
            else
            {
                ScrollViewer sv = lbTabButtons.Template.FindName("scroller", lbTabButtons) as ScrollViewer;
                double d = sv.HorizontalOffset - 60;
                int offset = (int)d;
                if (offset < 0)
                {
                    offset = 0;
                }
                sv.ScrollToHorizontalOffset(offset);
            }
            sbTabs.Value = 0.5;
        }
    }
}
