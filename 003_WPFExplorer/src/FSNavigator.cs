/*
 * Keeps one browsing location for a tab, fills the main window's current file list with that
 * location's folders and files, and rebuilds the left navigation panel around it. NavigateTo,
 * NavigateUp, NavigateBack, NavigateForward, CreateFolder and refresh all end in LoadFolder.
 * LoadFolder either builds the My Computer view or enumerates, filters and orders a real folder.
 * It then calls Navigated, which resets the background loaders, raises NavigationComplete and
 * replaces the file system watcher, and finally LoadLeftPanel. Back and forward history are two
 * stacks of NavigationStep, and the private CanGo flags reach the window's navigation bar only
 * through updateUIFSNav. The window reference mp and the special folder paths are static, so all
 * instances share them, and mp must be set before any loading method runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using WPFExplorer.FS;

using Microsoft.WindowsAPICodePack.Shell;


namespace WPFExplorer
{
    // Provides file system navigation services
    public class FSNavigator
    {
        // Global variables

        public string pathToLoadOnceReady = null;

        /// <summary>
        /// Sentinel value stored in CurrentPath and in history entries in place of a real path when
        /// the My Computer view is shown. No real directory path has this form, so comparing
        /// against it is how every method tells the two views apart.
        /// </summary>
        public static readonly string MyComputer = "mycomputer";

        /// <summary>
        /// Watcher for the folder currently shown. It is stopped and replaced on every navigation
        /// and stays null while My Computer is shown.
        /// </summary>
        public FSWatcher fsWatcher = null;
        /// <summary>
        /// Static, so every navigator instance reads from and writes to the same window's lists and
        /// settings.
        /// </summary>
        public static MainWindow mp = null;

        /// <summary>
        /// Set when a change was seen while the window was in selection mode, so the reload can be
        /// done later. Cleared at the start of every LoadFolder.
        /// </summary>
        public bool mustRefresh = false;
        public DateTime lastRefreshRequested;
        public FolderStyle currentFolderStyle;


        public static string UserName = Environment.UserName;
        /// <summary>
        /// These four flags are private state. The navigation bar only sees them after
        /// updateUIFSNav copies them across, so a change that is not followed by that call is not
        /// shown.
        /// </summary>
        bool CanGoToMyComputer = false;
        bool CanGoUp = false;
        bool CanGoBack = false;

        bool CanGoForward = false;


        /// <summary>
        /// Filled once by the static constructor. Any of these can stay null if a lookup before it
        /// throws.
        /// </summary>
        public static string pathMyDocuments;
        public static string pathPublicDocuments;
        public static string pathMyPictures;
        public static string pathPublicPictures;
        public static string pathMyMusic;
        public static string pathPublicMusic;
        public static string pathMyVideos;
        public static string pathPublicVideos;
        public static string pathMyDownloads;
        public static string pathDesktop;
        public static string pathPublicDownloads;
        public static string pathPersonalFolders;
        public static string pathSharedFolders;

        /// <summary>
        /// Drives as last listed by LoadLeftPanel or DisplayMyComputer. refreshMyComputer compares
        /// this snapshot, by position, name and free space, against the live drive list.
        /// </summary>
        private List<FSDrive> FSDrivesCurrent = new List<FSDrive>();
        /// <summary>
        /// Shared favorites whose entries map a full path to a display name. A null name means show
        /// the path, and an empty name means build a name from the folder.
        /// </summary>
        public static FavoriteFolders favoriteFolders = null;


        /// <summary>
        /// Lookups run in order inside one try block, so an exception on any line leaves that path
        /// and every later one null. For example, a failing Desktop lookup also leaves the shared,
        /// downloads and public downloads paths null.
        /// </summary>
        static FSNavigator()
        {
            try
            {
                pathMyDocuments = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                pathPublicDocuments = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
                pathMyPictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                pathPublicPictures = Environment.GetFolderPath(Environment.SpecialFolder.CommonPictures);
                pathMyMusic = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
                pathPublicMusic = Environment.GetFolderPath(Environment.SpecialFolder.CommonMusic);
                pathMyVideos = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
                pathPublicVideos = Environment.GetFolderPath(Environment.SpecialFolder.CommonVideos);
                pathPersonalFolders = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // Desktop, Public and Downloads come from the Windows API Code Pack known folder
                // lookup rather than Environment.SpecialFolder.
                pathDesktop = KnownFolderHelper.FromCanonicalName(KnownFolders.Desktop.CanonicalName).Path;
                pathSharedFolders = KnownFolderHelper.FromCanonicalName(KnownFolders.Public.CanonicalName).Path;

                pathMyDownloads = KnownFolderHelper.FromCanonicalName(KnownFolders.Downloads.CanonicalName).Path;
                pathPublicDownloads = KnownFolderHelper.FromCanonicalName(KnownFolders.PublicDownloads.CanonicalName).Path;
            }
            catch (Exception) { }
        }   // FSNavigator() method
        
        
        /// <summary>
        /// Creates a subfolder of the current folder and reloads the listing so it appears. Returns
        /// false when the My Computer view is shown, when the name is empty, when the folder
        /// already exists, or when anything throws. The reload goes straight to LoadFolder, so the
        /// history stacks are not touched.
        /// </summary>
        public bool CreateFolder(string name)
        {

            try
            {
                if (CurrentPath == MyComputer) return false;
                if (name == "") return false;
                // The name is appended after a single backslash. For a drive root such as C:\ this
                // gives C:\\name, which Windows path handling still accepts.
                string newPath = CurrentPath + @"\" + name;
                if (Directory.Exists(newPath)) return false;
                Directory.CreateDirectory(newPath);
                // Errors from the reload are also caught below, so a folder can be created yet the
                // method still returns false.
                LoadFolder(CurrentPath);
                return true;
            }
            catch (Exception )
            {
                return false;
            }
        }

        /// <summary>
        /// Reloads the current location in place without touching back and forward history.
        /// ImageCacheManager.refresh is called first, before the listing is rebuilt.
        /// </summary>
        public bool refresh()
        {
            ImageCacheManager.refresh();
            return LoadFolder(this.CurrentPath);
        }


        
        // Refresh MyComputer panel when the list of drives has changed
        public void refreshMyComputer()
        {
            // Decides whether the drive list changed since the last listing, without rebuilding
            // anything when it did not.
            DriveInfo[] drives = DriveInfo.GetDrives();
            bool bNeedReload = false;

            // A different drive count is enough to reload. The per-drive check below relies on
            // both lists being in the same order.
            if (FSDrivesCurrent == null || FSDrivesCurrent.Count != drives.Length)
            {
                bNeedReload = true;
            }
            else
            {
                for (int i = 0; i < drives.Length; i++)
                {
                    DriveInfo d = drives[i];
                    // A drive at the same index with a different root name, for example D:\
                    // replaced by E:\, counts as a change.
                    if (FSDrivesCurrent[i].fullname != d.Name)
                    {
                        bNeedReload = true;
                        break;
                    }
                    // Uses -1 for a drive that is not ready or that throws. This matches the -1
                    // stored by the listing code, so a drive that stays empty does not trigger a
                    // reload on every call.
                    long freespace = -1;
                    try
                    {
                        if (d.IsReady)
                        {
                            freespace = d.TotalFreeSpace;
                        }
                    }
                    catch (Exception) { }
                    if (FSDrivesCurrent[i].freespace != freespace)
                    {
                        bNeedReload = true;
                        break;
                    }
                }
            }

            if (bNeedReload)
            {
                // The main list is only rebuilt when it is showing My Computer. The left panel is
                // rebuilt in every case because it always lists the drives.
                if (this.CurrentPath == MyComputer)
                {
                    refresh();
                }
                this.LoadLeftPanel(this.CurrentPath);
            }
        }

        /// <summary>
        /// Formats a byte count with two decimals, for example 1536 becomes 1.50 followed by the KB
        /// text.
        /// </summary>
        public static string getSizeText(long size)
        {
            return FSNavigator.getSizeText(size, "{0:0.00}");
        }

        /// <summary>
        /// Units step by powers of 1024. Under 1024 the raw count is shown with the OCTETS text.
        /// Under 1024² it is divided by 1024 (KB), and under 1024³ by 1024² (MB). Anything larger
        /// is shown in GB. The format string applies to the divided value only, so customFormat
        /// must contain a {0} placeholder.
        /// </summary>
        public static string getSizeText(long size, string customFormat)
        {
            if (size < 1024)
            {
                return size + " " + UI.getText("OCTETS");
            }
            else if (size < 1048576)
            {
                return string.Format(customFormat + " " + UI.getText("KB"), size / 1024.0);
            }
            else if (size < 1073741824)
            {
                return string.Format(customFormat + " " + UI.getText("MB"), size / 1048576.0);
            }
            else
            {
                return string.Format(customFormat + " " + UI.getText("GB"), size / 1073741824.0);
            }
        }

        /// <summary>
        /// Either a folder path or the MyComputer sentinel. It is set by LoadFolder or
        /// DisplayMyComputer only after the directory enumeration has succeeded.
        /// </summary>
        public string CurrentPath
        {
            get;
            set;
        }

        

        /// <summary>
        /// -1 means nothing has been counted, as in the My Computer view or before a load. After a
        /// normal folder load these hold the counts of visible entries and the sum of positive file
        /// sizes.
        /// </summary>
        public int TotalFiles = -1;
        public long TotalFileSize = -1;
        public int TotalFolders = -1;


        /// <summary>
        /// Raised from Navigated after every successful load, including refreshes and back or
        /// forward moves, not only for NavigateTo.
        /// </summary>
        public event Action NavigationComplete;

        /// <summary>
        /// History stacks. Each step stores a location and the item that was selected there, so
        /// that going back or forward can restore the selection.
        /// </summary>
        public Stack<NavigationStep> backEntries = new Stack<NavigationStep>();
        public Stack<NavigationStep> forwardEntries = new Stack<NavigationStep>();

        /// <summary>
        /// Main entry point for a user-initiated move. Normalises the path, loads it, records
        /// history only when the location actually changed, and reports load failures in a message
        /// box instead of throwing.
        /// </summary>
        public void NavigateTo(string path)
        {
            try
            {
                // Sets the panel's Duration to 300 ms before the new listing is loaded into it.
                MainWindow.instance.currentTabLbFiles.panel.Duration = new TimeSpan(0, 0, 0, 0, 300);
                // Trailing backslashes are removed so that equivalent paths compare equal. For
                // example, C:\Data\ becomes C:\Data.
                path = path.TrimEnd(new [] { '\\' });
                // A drive root would be reduced to C:, which on Windows means the drive's current
                // directory rather than its root. The backslash is added back, giving C:\.
                if (path.Length == 2 && path.EndsWith(":")) path = path + "\\";
                string oldpath = this.CurrentPath;
                // Captured before loading because LoadFolder clears the list, and this selection
                // is what Back later restores.
                string oldsel = MainWindow.instance.currentTabLbFiles.GetSelectedItemFullname();

                // If this throws, CurrentPath is left unchanged and no history entry is pushed.
                // The catch below shows the error.
                LoadFolder(path);
                // Reloading the same location, for example clicking the current folder, leaves
                // both history stacks untouched.
                if (oldpath != this.CurrentPath)
                {
                    if (oldpath != null)
                    {
                        // The very first navigation has no previous location, so nothing is pushed
                        // and Back stays disabled.
                        this.backEntries.Push(new NavigationStep(oldpath, oldsel));
                        this.CanGoBack = true;
                    }

                    // Any new move discards forward history, as in a browser.
                    this.forwardEntries.Clear();
                    this.CanGoForward = false;
                }
            }

            catch (Exception e)
            {
                MetroMessageBox msg = new MetroMessageBox(MainWindow.instance);
                string title = UI.getText("ERROR");
                string text = UI.getText("UNABLETOOPEN").Replace("%filename%", path);
                // For an I/O error, the drive letter taken from the first two characters is
                // checked. A drive without media replaces the generic message. If that check
                // itself throws, the generic text is kept.
                if (e is IOException)
                {
                    try
                    {
                        // Assumes a drive-letter path. For other paths the DriveInfo constructor
                        // can throw, and the inner catch keeps the generic message.
                        string drive = path.Substring(0, 2);
                        DriveInfo driveInfo = new DriveInfo(drive);
                        if (!driveInfo.IsReady)
                        {
                            title = "Drive Not Ready";
                            text = "No media inside this drive : " + drive;
                        }
                    }
                    catch (Exception)
                    {

                    }
                }

                else if (e is UnauthorizedAccessException)
                {
                    title = "Access Denied";
                    text = "You don't currently have permission to access this folder.";
                }
                msg.show(title, text, null);
            }

            // Runs on success and on failure, so the navigation bar always reflects the current
            // flags after a call.
            updateUIFSNav();
        }   // NavigateTo() method

        // Update the panel properties (item width height) in order to allow arrows key to scroll in the window
        public void updatePanel()
        {
            // Nothing to size until the file list has created its panel.
            if (MainWindow.instance.currentTabLbFiles.panel == null)
            {
                return;
            }

            // CalcTileSize runs first so that the grid branch below uses freshly computed tile
            // sizes. The list branch then overrides them with a full-width row.
            MainWindow.instance.CalcTileSize();

            if (MainWindow.instance.listView)
            {
                // In list view, each row spans the list width minus 30 and is 38 high. The panel's
                // item sizes add 4 to each, for example a 500-wide list gives items 474 wide and
                // 42 high.
                MainWindow.TileWidth = (int)MainWindow.instance.currentTabLbFiles.ActualWidth - 30;
                MainWindow.TileHeight = 38;
                MainWindow.instance.currentTabLbFiles.panel.itemWidth = MainWindow.TileWidth + 4;
                MainWindow.instance.currentTabLbFiles.panel.itemHeight = MainWindow.TileHeight + 4;
            }
            else
            {
                MainWindow.instance.currentTabLbFiles.panel.itemWidth = MainWindow.TileWidth + 4;
                MainWindow.instance.currentTabLbFiles.panel.itemHeight = MainWindow.TileHeight + 4;
            }
        }

        /// <summary>
        /// Common tail of every successful load, called by LoadFolder before LoadLeftPanel.
        /// </summary>
        private void Navigated()
        {
            // Each background loader is passed this navigator, so queued work for the previous
            // listing of this tab can be cleaned up before new items start loading.
            BackgroundFolderPreviewLoader.CleanUpQueue(this);
            BackgroundIconLoader.CleanUpQueue(this);
            BackgroundInfoLoader.CleanUpQueue(this);
            BackgroundThumbnailLoader.CleanUpQueue(this);

            // Panel sizes are recomputed before NavigationComplete is raised, so handlers see the
            // new tile sizes.
            updatePanel();

            if (this.NavigationComplete != null)
            {
                this.NavigationComplete();
            }

            updateUIFSNav();

            // The old watcher is always stopped, even when the new location is the same folder, so
            // that at most one watcher per navigator stays active.
            if (fsWatcher != null)
            {
                fsWatcher.stopWatching();
            }

            this.fsWatcher = null;

            // My Computer is not a directory, so it gets no watcher.
            if (CurrentPath != MyComputer)
            {
                this.fsWatcher = new FSWatcher();
                this.fsWatcher.watchFolder(CurrentPath);
                this.fsWatcher.Changed += FsWatcher_Changed;
            }
        }

        /// <summary>
        /// Handler for changes in the watched folder. The watcher's path is passed to
        /// MarkTabsRefresh on the main window's tab manager.
        /// </summary>
        private void FsWatcher_Changed()
        {
            MainWindow.instance.tabMgr.MarkTabsRefresh(this.fsWatcher.path);

            // Only the navigator of the active tab reloads right away.
            if (MainWindow.instance.currentTabFS == this)
            {
                // A reload clears the list and would drop a selection in progress. In selection
                // mode the request is recorded in mustRefresh with a timestamp instead.
                if (!MainWindow.instance.IsInSelectionMode)
                {
                    // Watching stops before the reload is dispatched, so further events from this
                    // watcher do not queue more reloads. The reload's Navigated call then installs
                    // a new watcher.
                    this.fsWatcher.stopWatching();
                    // Dispatcher.Invoke moves the reload onto the window's thread, which owns the
                    // list, and waits for it to finish.
                    MainWindow.instance.Dispatcher.Invoke(new Action(() =>
                    {
                        MainWindow.instance.currentTabFS.refresh();
                    }));
                    
                }
                else
                {
                    this.mustRefresh = true;
                    this.lastRefreshRequested = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Goes to the parent folder, and from a drive root to My Computer. While My Computer is
        /// shown, Directory.Exists is false for the sentinel, so the call does nothing.
        /// </summary>
        public void NavigateUp()
        {
            if (!Directory.Exists(this.CurrentPath)) return;
            DirectoryInfo di = new DirectoryInfo(this.CurrentPath);
            // A drive root such as C:\ has no parent, so the step after it is My Computer.
            if (di.Parent == null)
            {
                NavigateTo(FSNavigator.MyComputer);
                return;
            }
            
            NavigateTo(di.Parent.FullName);
        }

        /// <summary>
        /// Requires a non-empty backEntries. Stack.Pop throws InvalidOperationException on an empty
        /// stack, so callers are expected to check CanGoBack first.
        /// </summary>
        public void NavigateBack()
        {
            string oldsel = MainWindow.instance.currentTabLbFiles.GetSelectedItemFullname();
            // The step is popped before its folder is checked. A folder that no longer exists is
            // therefore dropped from history after the warning.
            NavigationStep step = this.backEntries.Pop();

            // Recomputed right after the pop, so Back becomes disabled once the last entry has
            // been used.
            this.CanGoBack = this.backEntries.Count > 0;

            // The sentinel is accepted without a disk check because it has no directory behind it.
            if (step.folder == FSNavigator.MyComputer || Directory.Exists(step.folder))
            {
                this.CanGoForward = true;
                // The current location and selection go onto the forward stack before loading,
                // mirroring what NavigateTo pushes onto the back stack.
                this.forwardEntries.Push(new NavigationStep(this.CurrentPath, oldsel));

                LoadFolder(step.folder);
                try
                {
                    MainWindow.instance.currentTabLbFiles.SelectItemFromFullname(step.selectedItem);
                }
                catch (Exception) { }
            }
            else
            {
                // Unlike NavigateTo, this shows a plain WPF message box and does not try to load
                // anything.
                System.Windows.MessageBox.Show("The folder \"" + step.folder + "\" no longer exists.", "", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Mirror of NavigateBack with the stacks swapped. It requires a non-empty forwardEntries
        /// for the same reason.
        /// </summary>
        public void NavigateForward()
        {
            string oldsel = MainWindow.instance.currentTabLbFiles.GetSelectedItemFullname();
            // As with Back, a step whose folder has vanished is consumed and lost.
            NavigationStep step = this.forwardEntries.Pop();
            this.CanGoForward = this.forwardEntries.Count > 0;

            if (step.folder == FSNavigator.MyComputer || Directory.Exists(step.folder))
            {
                this.CanGoBack = true;
                this.backEntries.Push(new NavigationStep(this.CurrentPath, oldsel));
                
                LoadFolder(step.folder);
                try
                {
                    MainWindow.instance.currentTabLbFiles.SelectItemFromFullname(step.selectedItem);
                }
                catch (Exception) { }
            }
            else
            {
                System.Windows.MessageBox.Show("The folder \"" + step.folder + "\" no longer exists.", "", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Only the Hidden attribute is tested. The System attribute and special file names are
        /// handled by the caller in LoadFolder.
        /// </summary>
        public static bool isHiddenFile(FileInfo f)
        {
            if ((f.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
            {
                return true;
            }
            

            return false;
        }

        /// <summary>
        /// Treats a reparse point, such as a junction or symbolic link, as hidden even when its
        /// Hidden attribute is clear. LoadFolder relies on this when filtering folders.
        /// </summary>
        public static bool isHiddenFolder(DirectoryInfo d)
        {
            if ((d.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
            {
                return true;
            }

            // Without this check, junctions would be listed as ordinary folders in the default
            // view.
            if ((d.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Pushes the four private flags to the shared navigation bar on the window. Every method
        /// that changes a flag depends on this call, made directly or through Navigated, for the
        /// change to show.
        /// </summary>
        public void updateUIFSNav()
        {
            FSNavigator.mp.uiFSNavigator.CanGoBack = CanGoBack;
            FSNavigator.mp.uiFSNavigator.CanGoForward = CanGoForward;
            FSNavigator.mp.uiFSNavigator.CanGoUp = CanGoUp;
            FSNavigator.mp.uiFSNavigator.CanGoToMyComputer = CanGoToMyComputer;
        }

        /// <summary>
        /// Rebuilds the main list for newpath and always returns true. Failures are exceptions, not
        /// a false return. Folders are always added before files. For Name or Type sorts, items are
        /// added in pre-sorted order as they are read. Otherwise they are collected, sorted with a
        /// name tie-break, and added at the end.
        /// </summary>
        private bool LoadFolder(string newpath)
        {
            // Totals are reset to -1 first, so the My Computer branch leaves them at -1, meaning
            // not counted.
            this.mustRefresh = false;
            this.TotalFiles = -1;
            this.TotalFileSize = -1;
            this.TotalFolders = -1;


            // Displaying my computer
            if (newpath == FSNavigator.MyComputer)
            {
                // CanGoUp is cleared inside DisplayMyComputer, which also sets CurrentPath to the
                // sentinel.
                this.CanGoToMyComputer = false;
                this.currentFolderStyle = FolderStyle.Standard;
                this.DisplayMyComputer();
                this.Navigated();
                this.LoadLeftPanel(newpath);
                return true;
            }
            // Normal folders
            IEnumerable<string> dirs = Directory.EnumerateDirectories(newpath);
            // Reached only after EnumerateDirectories has returned. The counters switch from -1 to
            // 0 because a real folder is about to be counted.
            this.TotalFiles = 0;
            this.TotalFileSize = 0;
            this.TotalFolders = 0;

            this.CanGoToMyComputer = true;
            this.CanGoUp = true;
            this.CurrentPath = newpath;
            // The list is cleared only after the directory was opened. A folder that cannot be
            // enumerated therefore leaves the previous listing and CurrentPath intact.
            FSNavigator.mp.currentTabLbFiles.Items.Clear();

            // Sort descriptions are removed so that the list shows items in the order they are
            // added here, which is how every sort mode is applied.
            FSNavigator.mp.currentTabLbFiles.Items.SortDescriptions.Clear();

            // Materialising the enumeration allows it to be sorted in place and sizes the deferred
            // lists.
            List<string> folderEntries = new List<string>(dirs);
            List<FSFolder> foldersToAddLater = new List<FSFolder>(folderEntries.Count);

            // Sorting by name
            if (FSNavigator.mp.currentSort == SortType.Name || FSNavigator.mp.currentSort == SortType.Type)
            {
                // Folders have no extension to sort on, so a Type sort orders folders by name.
                folderEntries.Sort(Sorting.compareText);

                // Descending order is made by reversing the ascending result. The same approach,
                // or backward iteration, is used for every sort mode.
                if (FSNavigator.mp.currentSortDirection == SortDirection.Descending)
                {
                    folderEntries.Reverse();
                }
            }

            // Directories
            foreach (string d in folderEntries)
            {
                // The existing comment below explains which folders are shown. Folders that are
                // filtered out are also left out of TotalFolders.
                DirectoryInfo di = new DirectoryInfo(d);
                
                // A hidden folder shows only when visibility is not None. When it is
                // HiddenVisible, hidden reparse points and hidden System folders still stay out.
                // Because isHiddenFolder also counts reparse points, a non-hidden junction is
                // treated the same as a hidden folder here.
                if (!isHiddenFolder(di) || (FSNavigator.mp.currentHiddenFilesVisibility != HiddenFilesVisibility.None && (FSNavigator.mp.currentHiddenFilesVisibility != HiddenFilesVisibility.HiddenVisible || (((di.Attributes & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint && (di.Attributes & FileAttributes.System) != FileAttributes.System)))))
                {
                    // Only folders that pass the filter are counted.
                    TotalFolders++;

                    FSFolder fsfolder = new FSFolder() { fsnav = this, fullname = di.FullName, FName = di.Name, DateCreated = di.CreationTime, DateModified = di.LastWriteTime };

                    // Date sorts defer folders so they can be ordered later. Name, Type and Size
                    // sorts add folders immediately, so under a Size sort folders stay in
                    // enumeration order ahead of the sorted files.
                    if (FSNavigator.mp.currentSort == SortType.DateModified || FSNavigator.mp.currentSort == SortType.DateCreated)
                    {
                        foldersToAddLater.Add(fsfolder);
                    }
                    else
                    {
                        FSNavigator.mp.currentTabLbFiles.Items.Add(fsfolder);
                    }
                }
            }

            IEnumerable<string> files = Directory.EnumerateFiles(newpath);
            // The detector is given the extension of each visible file and picks the folder style
            // after the loop.
            FolderStyleDetector folderStyleDetector = new FolderStyleDetector();
            List<string> fileEntries = new List<string>(files);
            List<FSFile> filesToAddLater = new List<FSFile>(fileEntries.Count);

            // Sorting by name
            if (FSNavigator.mp.currentSort == SortType.Name)
            {
                // This is a fresh sort of the file list, separate from the folder sort above.
                fileEntries.Sort(Sorting.compareText);

                if (FSNavigator.mp.currentSortDirection == SortDirection.Descending)
                {
                    fileEntries.Reverse();
                }
            }

            // Sorting files by extension
            if (FSNavigator.mp.currentSort == SortType.Type)
            {
                // Type orders files by extension using Sorting.compareFileNameExtension. How it
                // breaks ties is decided by that comparer.
                fileEntries.Sort(Sorting.compareFileNameExtension);

                if (FSNavigator.mp.currentSortDirection == SortDirection.Descending)
                {
                    fileEntries.Reverse();
                }
            }

            // Adding files
            foreach (string f in fileEntries)
            {
                FileInfo fi = new FileInfo(f);
                // A hidden file shows only when visibility is not None. When visibility is
                // HiddenVisible, desktop.ini, thumbs.db (matched case-insensitively) and files
                // with the System attribute still stay out.
                if (!isHiddenFile(fi) || (FSNavigator.mp.currentHiddenFilesVisibility != HiddenFilesVisibility.None
                    && (FSNavigator.mp.currentHiddenFilesVisibility != HiddenFilesVisibility.HiddenVisible
                    || (!(fi.Name.ToLower() == "desktop.ini") && !(fi.Name.ToLower() == "thumbs.db") && (fi.Attributes & FileAttributes.System) != FileAttributes.System))))
                {
                    TotalFiles++;

                    FSFile fsfile = new FSFile() { fsnav = this, fullname = f, FName = fi.Name, size = fi.Length, DateCreated = fi.CreationTime, DateModified = fi.LastWriteTime };

                    // Sizes are only summed when positive, so TotalFileSize for a folder of empty
                    // files stays 0.
                    if (fsfile.size > 0)
                    {
                        this.TotalFileSize += fsfile.size;
                    }
                    // Only files that passed the filter influence the folder style.
                    folderStyleDetector.addExtension(fsfile.ext);

                    // Every sort other than Name and Type, including Size and both date sorts,
                    // defers files so they can be ordered after all are read.
                    if (FSNavigator.mp.currentSort != SortType.Name && FSNavigator.mp.currentSort != SortType.Type)
                    {
                        filesToAddLater.Add(fsfile);
                    }
                    else
                    {
                        FSNavigator.mp.currentTabLbFiles.Items.Add(fsfile);
                    }
                }
            }

            // Files are sorted ascending by size, with names breaking ties. The descending option
            // is applied later by iterating backwards, which also reverses the name order of equal
            // sizes.
            if (FSNavigator.mp.currentSort == SortType.Size)
            {
                // Sorting by size
                filesToAddLater.Sort(

                    (FSFile item1, FSFile item2) =>
                    {
                        // Equal sizes fall back to the shared name comparer, so the order of equal
                        // entries does not depend on the enumeration order.
                        if (item1.size == item2.size)
                        {
                            return Sorting.compareText(item1.FName, item2.FName);
                        }
                        return item1.size.CompareTo(item2.size);
                    }
                );
            }
            else if (FSNavigator.mp.currentSort == SortType.DateModified || FSNavigator.mp.currentSort == SortType.DateCreated)
            {
                // sorting by datemodified or datecreated
                if (FSNavigator.mp.currentSort == SortType.DateModified)
                {
                    // Folders and files are sorted separately with the same key and tie-break.
                    // Folders are added first, so they stay grouped above files in either
                    // direction.
                    foldersToAddLater.Sort(
                        (FSFolder item1, FSFolder item2) =>
                        {
                            if (item1.DateModified == item2.DateModified)
                            {
                                return Sorting.compareText(item1.FName, item2.FName);
                            }
                            return item1.DateModified.CompareTo(item2.DateModified);
                        }
                    );
                    filesToAddLater.Sort(
                        (FSFile item1, FSFile item2) =>
                        {
                            if (item1.DateModified == item2.DateModified)
                            {
                                return Sorting.compareText(item1.FName, item2.FName);
                            }
                            return item1.DateModified.CompareTo(item2.DateModified);
                        }
                    );
                }
                else
                {
                    foldersToAddLater.Sort(
                        (FSFolder item1, FSFolder item2) =>
                        {
                            if (item1.DateCreated == item2.DateCreated)
                            {
                                return Sorting.compareText(item1.FName, item2.FName);
                            }
                            return item1.DateCreated.CompareTo(item2.DateCreated);
                        }
                    );
                    filesToAddLater.Sort(
                        (FSFile item1, FSFile item2) =>
                        {
                            if (item1.DateCreated == item2.DateCreated)
                            {
                                return Sorting.compareText(item1.FName, item2.FName);
                            }
                            return item1.DateCreated.CompareTo(item2.DateCreated);
                        }
                    );
                }


                // adding the folders kept for later
                if (FSNavigator.mp.currentSortDirection == SortDirection.Ascending)
                {
                    // Deferred folders are only added here, which covers the date sorts. No other
                    // mode deferred any folder, so those modes skip this block.
                    for (int i = 0; i < foldersToAddLater.Count; i++)
                    {
                        FSNavigator.mp.currentTabLbFiles.Items.Add(foldersToAddLater[i]);
                    }
                }
                else
                {
                    // Descending is produced by walking the ascending list backwards instead of
                    // sorting again.
                    for (int i = foldersToAddLater.Count - 1; i >= 0; i--)
                    {
                        FSNavigator.mp.currentTabLbFiles.Items.Add(foldersToAddLater[i]);
                    }
                }
            }



            // adding later we adds the files
            if (FSNavigator.mp.currentSort != SortType.Name && FSNavigator.mp.currentSort != SortType.Type)
            {
                // Same condition that deferred the files in the loop above, so each file is added
                // exactly once.
                if (FSNavigator.mp.currentSortDirection == SortDirection.Ascending)
                {
                    for (int i = 0; i < filesToAddLater.Count; i++)
                    {
                        FSNavigator.mp.currentTabLbFiles.Items.Add(filesToAddLater[i]);
                    }
                }
                else
                {
                    for (int i = filesToAddLater.Count - 1; i >= 0; i--)
                    {
                        FSNavigator.mp.currentTabLbFiles.Items.Add(filesToAddLater[i]);
                    }
                }
            }

            // The style is chosen after every visible file has been passed to the detector.
            this.currentFolderStyle = folderStyleDetector.getFolderStyle(newpath);
            // Navigated runs before LoadLeftPanel, so NavigationComplete handlers run before the
            // left panel is rebuilt.
            this.Navigated();
            this.LoadLeftPanel(newpath);
            return true;
        }   // LoadFolder() method

        // Load the favorites
        public void LoadLeftPanel(string path)
        {
            // Rebuilds the left panel from scratch in this order: common folders, then favorites,
            // then drives. It then inserts indented entries leading down to path and selects the
            // entry for path. Any exception is swallowed, so the panel can be left partly built.
            try
            {
                {
                    // The panel's items are a mix of FolderViewModel entries and disabled
                    // ListBoxItem separators. Every later loop skips items that are ListBoxItem.
                    ItemCollection lb = FSNavigator.mp.lbLeftPanel.Items;
                    lb.Clear();

                    // Load common folders
                    if (FSNavigator.mp.displayCommonFolders)
                    {
                        // In the panel, Desktop and My Computer come before the common folders
                        // header. My Computer uses the sentinel as its fullname, so it matches
                        // when path is the sentinel.
                        lb.Add(new FolderViewModel() { isLeftPanel = true, Fsfolder = new FSFolder() { fsnav = this, fullname = pathDesktop, FName = UI.getText("DESKTOP") } });
                        lb.Add(new FolderViewModel() { isLeftPanel = true, Fsfolder = new FSFolder() { fsnav = this, fullname = FSNavigator.MyComputer, FName = UI.getText("MYCOMPUTER") } });
                        lb.Add(new ListBoxItem() { IsEnabled = false, Content = new Separator() { header = UI.getText("COMMONFOLDERS") } });
                        lb.Add(new FolderViewModel() { isLeftPanel = true, Fsfolder = new FSFolder() { fsnav = this, fullname = pathMyDocuments, FName = UI.getText("MYDOCUMENTS") } });
                        lb.Add(new FolderViewModel() { isLeftPanel = true, Fsfolder = new FSFolder() { fsnav = this, fullname = pathMyPictures, FName = UI.getText("MYPICTURES") } });
                        lb.Add(new FolderViewModel() { isLeftPanel = true, Fsfolder = new FSFolder() { fsnav = this, fullname = pathMyMusic, FName = UI.getText("MYMUSIC") } });
                        lb.Add(new FolderViewModel() { isLeftPanel = true, Fsfolder = new FSFolder() { fsnav = this, fullname = pathMyVideos, FName = UI.getText("MYVIDEOS") } });
                        lb.Add(new FolderViewModel() { isLeftPanel = true, Fsfolder = new FSFolder() { fsnav = this, fullname = pathMyDownloads, FName = UI.getText("MYDOWNLOADS") } });
                    }

                    // Now loading favorites
                    try
                    {
                        // The favorites header is added once, just before the first favorite that
                        // still exists. No header appears if none exist.
                        bool bNeedToAddSep = true;
                        // If favoriteFolders is null, this throws and the catch below skips all
                        // favorites, but drives are still listed.
                        foreach (KeyValuePair<string, string> fav in favoriteFolders.entries)
                        {
                            string fullname = fav.Key;
                            string displayedName = fav.Value;
                            // A null display name shows the raw path. An empty one is replaced by
                            // a generated label.
                            if (displayedName == null)
                            {
                                displayedName = fullname;
                            }
                            else if (displayedName == "")
                            {
                                // The user profile and the public folder get fixed labels. A root
                                // uses its own name. Any other folder fills the FAVORITEITEMNAME
                                // template with its name and its parent's full path.
                                DirectoryInfo fv_di = new DirectoryInfo(fullname);
                                if (fullname == FSNavigator.pathPersonalFolders)
                                {
                                    displayedName = UI.getText("PERSONALFOLDERS");
                                }
                                else if (fullname == FSNavigator.pathSharedFolders)
                                {
                                    displayedName = UI.getText("PUBLICFOLDERS");
                                }
                                else if (fv_di.Parent == null)
                                {
                                    displayedName = fv_di.Name;
                                }
                                else
                                {
                                    displayedName = UI.getText("FAVORITEITEMNAME").Replace("%foldername%", fv_di.Name).Replace("%parentpath%", fv_di.Parent.FullName);
                                }
                            }

                            // Favorites that are files or paths that no longer exist are left out
                            // of the panel. Files are only listed in the My Computer view.
                            if (Directory.Exists(fullname))
                            {
                                if (bNeedToAddSep)
                                {
                                    lb.Add(new ListBoxItem() { IsEnabled = false, Content = new Separator() { header = UI.getText("FAVORITES") } });
                                    bNeedToAddSep = false;
                                }
                                lb.Add(new FolderViewModel() { isLeftPanel = true, Fsfolder = new FSFolder() { fsnav = this, fullname = fullname, FName = displayedName } });
                            }
                        }
                    }
                    catch (Exception) { }


                    // Now loading drives
                    bool bNeedToAddDrivesSep = true;
                    // The snapshot is rebuilt alongside the panel, so refreshMyComputer compares
                    // against exactly the drives listed here.
                    this.FSDrivesCurrent.Clear();
                    DriveInfo[] drives = DriveInfo.GetDrives();
                    for (int i = 0; i < drives.Length; i++)
                    {
                        DriveInfo d = drives[i];
                        string drivename = drives[i].Name;

                        // Drives of unknown type are neither listed nor recorded.
                        if (d.DriveType != DriveType.Unknown)
                        {
                            string format = UI.getText("NOMEDIA");
                            long capacity = -1;
                            long freespace = -1;
                            string volumelabel = "";
                            string type = null;

                            if (d.DriveType == DriveType.Fixed)
                            {
                                // Fixed drives can be hidden by a window setting. A hidden drive
                                // is skipped before anything is recorded for it.
                                if (!FSNavigator.mp.displayLocalDrives)
                                {
                                    continue;
                                }
                                type = "hdd";
                            }
                            else if (d.DriveType == DriveType.Removable)
                            {
                                type = "removable";
                            }
                            else if (d.DriveType == DriveType.CDRom)
                            {
                                type = "cdrom";
                            }
                            else if (d.DriveType == DriveType.Network)
                            {
                                type = "network";
                            }

                            // Details are only read from ready drives. A not-ready drive keeps the
                            // NOMEDIA format text and -1 for its sizes.
                            if (d.IsReady)
                            {
                                try
                                {
                                    format = d.DriveFormat;
                                    capacity = d.TotalSize;
                                    freespace = d.TotalFreeSpace;
                                    volumelabel = d.VolumeLabel;
                                }
                                catch (Exception) { }
                            }
                            // The panel entry's label is the root without its backslash, followed
                            // by the volume label and " Drive". Its fullname keeps the backslash,
                            // for example C:\.
                            var driveFolder = new FSFolder() { fsnav = this, fullname = drivename, FName = drivename.TrimEnd(new[] { '\\' }) + " " + volumelabel + " Drive" };
                            // This FSDrive is only added to the snapshot. The panel shows
                            // driveFolder instead.
                            FSDrive dr = new FSDrive() { Fsfolder = new FSFolder() { fsnav = this, fullname = drivename, FName = drivename.TrimEnd(new[] { '\\' }) }, format = format, capacity = capacity, freespace = freespace, drivename = volumelabel, type = type };
                            this.FSDrivesCurrent.Add(dr);
                            if (bNeedToAddDrivesSep)
                            {
                                lb.Add(new ListBoxItem() { IsEnabled = false, Content = new Separator() { header = UI.getText("DRIVES") } });
                                bNeedToAddDrivesSep = false;
                            }
                            lb.Add(new FolderViewModel() { isLeftPanel = true, Fsfolder = driveFolder });
                        }
                    }

                    // Now taking care of subdirectories

                    string[] splitted = path.Split(new[] { '\\' });
                    // Builds growing prefixes of path such as C:\, C:\Data\ and C:\Data\Projects\.
                    // It remembers the panel entry matching the deepest prefix and the index of
                    // that prefix's last segment in nivMax.
                    string p = "";
                    object foundContainer = null;
                    // If no entry matches any prefix, foundContainer stays null. The insertion
                    // loop below then finds nothing and no subfolders are added.
                    int nivMax = 0;

                    // Find the parent folder
                    for (int i = 0; i < splitted.Length; i++)
                    {
                        // Empty segments, from doubled or trailing backslashes, add nothing to the
                        // prefix.
                        if (splitted[i] == "") continue;
                        p = p + splitted[i] + @"\";

                        foreach (object item in lb)
                        {
                            // Separators carry no folder and are skipped.
                            if (item is ListBoxItem) continue;

                            FSFolder fsf = item as FSFolder;
                            if (fsf == null)
                            {
                                fsf = (item as FolderViewModel).Fsfolder;
                            }

                            // Matching ignores case and trailing backslashes, so drive C:\ matches
                            // prefix C:\. A later match, whether deeper or later in the list,
                            // replaces an earlier one.
                            if (p.ToLower().TrimEnd('\\') == fsf.fullname.ToLower().TrimEnd('\\'))
                            {
                                foundContainer = item;
                                nivMax = i;
                            }
                        }
                    }

                    // Second pass. After the matched entry, one indented entry is inserted for
                    // each remaining segment of path.
                    p = "";
                    int foundContainerIndex = lb.IndexOf(foundContainer);
                    int currentNiv = 0;
                    foreach (object item in lb)
                    {
                        if (item is ListBoxItem) continue;
                        FSFolder fsf = item as FSFolder;
                        if (fsf == null)
                        {
                            fsf = (item as FolderViewModel).Fsfolder;
                        }

                        // Example: path C:\Data\Projects with only the drive C:\ matching at
                        // segment 0 inserts "   Data" (C:\Data) and then "      Projects"
                        // (C:\Data\Projects) right below the drive. If a favorite C:\Data exists,
                        // it matches at segment 1 instead, and only Projects is inserted below it.
                        if (foundContainer == item)
                        {
                            // The new entries start from the container's own fullname, so they
                            // follow its spelling and case.
                            p = fsf.fullname + ((fsf.fullname.EndsWith(@"\")) ? "" : @"\");
                            // nivMax pointed at the matched segment, so the increment moves to the
                            // first segment that is not yet shown.
                            nivMax++;
                            // Empty segments are skipped without adding an indentation level.
                            while (nivMax < splitted.Length)
                            {
                                if (splitted[nivMax] == "")
                                {
                                    nivMax++;
                                    continue;
                                }

                                p = p + splitted[nivMax] + @"\";
                                currentNiv++;
                                // Indentation is three spaces per level below the container.
                                string subdirstr = "";
                                for (int i = 0; i < currentNiv; i++)
                                {
                                    subdirstr += "   ";
                                }

                                // The fullname is stored without a trailing backslash so that it
                                // compares equal to the normalised path in the selection loop
                                // below.
                                FolderViewModel sub = new FolderViewModel() { isLeftPanel = true, isSubFolder = true, Fsfolder = new FSFolder() { fsnav = this, fullname = p.TrimEnd(new[] { '\\' }), FName = subdirstr + splitted[nivMax] }};
                                foundContainerIndex++;
                                // Each entry goes right after the previous insertion, so the chain
                                // keeps its depth order.
                                lb.Insert(foundContainerIndex, sub);
                                nivMax++;
                            }
                            // The loop stops right after inserting, so it does not keep
                            // enumerating the list it just changed.
                            break;
                        }
                    }

                    // Finally selecting the item in favorites
                    foreach (object item in lb)
                    {
                        // Selects the entry whose fullname equals path, ignoring case but not
                        // trailing backslashes. If several entries match, the last one stays
                        // selected.
                        if (item is ListBoxItem) continue;

                        FSFolder fsf = item as FSFolder;
                        if (fsf == null)
                        {
                            fsf = (item as FolderViewModel).Fsfolder;
                        }

                        // Works for drive roots because NavigateTo keeps C:\ with its backslash
                        // and drive entries store it the same way.
                        if (fsf.fullname.ToLower() == path.ToLower())
                        {
                            FSNavigator.mp.lbLeftPanel.SelectedItem = item;
                            FSNavigator.mp.lbLeftPanel.ScrollIntoView(FSNavigator.mp.lbLeftPanel.SelectedItem);
                        }
                    }
                }

            }
            catch (Exception ) { }
        }   // LoadLeftPanel() method

        // Displays mycomputer
        private void DisplayMyComputer()
        {
            // CurrentPath is set before the list is filled, so each FSFolder created here belongs
            // to the My Computer view.
            this.CurrentPath = FSNavigator.MyComputer;
            // This view adds its own separators to the main list, in the order: common folders,
            // favorite folders, favorite files, drives.
            FSNavigator.mp.currentTabLbFiles.Items.Clear();

            // Common Folders
            if (FSNavigator.mp.displayCommonFolders)
            {
                // Desktop comes last here, unlike the left panel where it comes first.
                FSNavigator.mp.currentTabLbFiles.Items.Add(new Separator() { header = UI.getText("COMMONFOLDERS") });
                FSNavigator.mp.currentTabLbFiles.Items.Add(new FSFolder() { fsnav = this, fullname = pathMyDocuments, FName = UI.getText("MYDOCUMENTS") });
                FSNavigator.mp.currentTabLbFiles.Items.Add(new FSFolder() { fsnav = this, fullname = pathMyPictures, FName = UI.getText("MYPICTURES") });
                FSNavigator.mp.currentTabLbFiles.Items.Add(new FSFolder() { fsnav = this, fullname = pathMyMusic, FName = UI.getText("MYMUSIC") });
                FSNavigator.mp.currentTabLbFiles.Items.Add(new FSFolder() { fsnav = this, fullname = pathMyVideos, FName = UI.getText("MYVIDEOS") });
                FSNavigator.mp.currentTabLbFiles.Items.Add(new FSFolder() { fsnav = this, fullname = pathMyDownloads, FName = UI.getText("MYDOWNLOADS") });
                FSNavigator.mp.currentTabLbFiles.Items.Add(new FSFolder() { fsnav = this, fullname = pathDesktop, FName = UI.getText("DESKTOP") });
            }

            // Favorites
            try
            {
                // Same naming rules as the favorites in LoadLeftPanel. Only favorites that are
                // existing directories are listed in this first pass.
                bool bNeedToAddSep = true;
                foreach (KeyValuePair<string, string> fav in favoriteFolders.entries)
                {
                    string fullname = fav.Key;
                    string displayedName = fav.Value;
                    if (displayedName == null)
                    {
                        displayedName = fullname;
                    }
                    else if (displayedName == "")
                    {
                        DirectoryInfo fv_di = new DirectoryInfo(fullname);
                        if (fullname == FSNavigator.pathPersonalFolders)
                        {
                            displayedName = UI.getText("PERSONALFOLDERS");
                        }
                        else if (fullname == FSNavigator.pathSharedFolders)
                        {
                            displayedName = UI.getText("PUBLICFOLDERS");
                        }
                        else if (fv_di.Parent == null)
                        {
                            displayedName = fv_di.Name;
                        }
                        else
                        {
                            displayedName = UI.getText("FAVORITEITEMNAME").Replace("%foldername%", fv_di.Name).Replace("%parentpath%", fv_di.Parent.FullName);
                        }
                    }

                    if (Directory.Exists(fullname))
                    {
                        if (bNeedToAddSep)
                        {
                            FSNavigator.mp.currentTabLbFiles.Items.Add(new Separator() { header = UI.getText("FAVORITES") });
                            bNeedToAddSep = false;
                        }
                        FSNavigator.mp.currentTabLbFiles.Items.Add(new FSFolder() { fsnav = this, fullname = fullname, FName = displayedName });
                    }
                }

                // A second pass over the same favorites lists those that are existing files, under
                // their own header, after all favorite folders.
                bool bNeedToAddFilesSep = true;
                foreach (KeyValuePair<string, string> fav in favoriteFolders.entries)
                {
                    string fullname = fav.Key;

                    // A favorite that is neither an existing folder nor an existing file does not
                    // appear in either section.
                    if (File.Exists(fullname))
                    {
                        if (bNeedToAddFilesSep)
                        {
                            // Unlike the other headers, this one is a fixed English string, not
                            // text from UI.getText.
                            FSNavigator.mp.currentTabLbFiles.Items.Add(new Separator() { header = "Favorite Files" });
                            bNeedToAddFilesSep = false;
                        }

                        FileInfo fileInfo = new FileInfo(fullname);
                        FSNavigator.mp.currentTabLbFiles.Items.Add(new FSFile() { fsnav = this, fullname = fullname, FName = fileInfo.Name, size = fileInfo.Length });
                    }
                }
            }
            catch (Exception) { }

            // Now drives
            bool bNeedToAddDrivesSep = true;
            // This rebuilds the same snapshot that LoadLeftPanel fills right after this method, so
            // both end with identical drive lists.
            this.FSDrivesCurrent.Clear();
            DriveInfo[] drives = DriveInfo.GetDrives();
            for (int i = 0; i < drives.Length; i++)
            {
                DriveInfo d = drives[i];
                string drivename = drives[i].Name;

                // Same skipping and detail rules as the drives in LoadLeftPanel.
                if (d.DriveType != DriveType.Unknown)
                {
                    string format = UI.getText("NOMEDIA");
                    long capacity = -1;
                    long freespace = -1;
                    string volumelabel = "";
                    string type = null;

                    if (d.DriveType == DriveType.Fixed)
                    {
                        if (!FSNavigator.mp.displayLocalDrives)
                        {
                            continue;
                        }
                        type = "hdd";
                    }
                    else if (d.DriveType == DriveType.Removable)
                    {
                        type = "removable";
                    }
                    else if (d.DriveType == DriveType.CDRom)
                    {
                        type = "cdrom";
                    }
                    else if (d.DriveType == DriveType.Network)
                    {
                        type = "network";
                    }
                    // As in the left panel, a not-ready drive keeps NOMEDIA and -1 sizes.
                    if (d.IsReady)
                    {
                        try
                        {
                            format = d.DriveFormat;
                            capacity = d.TotalSize;
                            freespace = d.TotalFreeSpace;
                            volumelabel = d.VolumeLabel;
                        }
                        catch(Exception) { }
                    }
                    FSDrive dr = new FSDrive() { Fsfolder = new FSFolder() { fsnav = this, fullname = drivename, FName = drivename.TrimEnd(new[] { '\\' }) }, format = format, capacity = capacity, freespace = freespace, drivename = volumelabel, type = type };
                    this.FSDrivesCurrent.Add(dr);
                    if (bNeedToAddDrivesSep)
                    {
                        FSNavigator.mp.currentTabLbFiles.Items.Add(new Separator() { header = UI.getText("DRIVES") });
                        bNeedToAddDrivesSep = false;
                    }
                    // Here the FSDrive itself is the list item, so the drive's format and sizes
                    // are shown in the main view.
                    FSNavigator.mp.currentTabLbFiles.Items.Add(dr);
                }
            }

            // Up is disabled here. LoadFolder has already cleared CanGoToMyComputer, and Navigated
            // later pushes both flags to the bar.
            this.CanGoUp = false;
        }   // DisplayMyComputer() method


        /// <summary>
        /// One history entry, a location plus the item selected there, pushed by NavigateTo,
        /// NavigateBack and NavigateForward.
        /// </summary>
        public class NavigationStep
        {
            /// <summary>
            /// Either a folder path or the MyComputer sentinel.
            /// </summary>
            public string folder;
            /// <summary>
            /// Full name of the selected item when the step was recorded. It is passed to
            /// SelectItemFromFullname on return, and any failure there is ignored.
            /// </summary>
            public string selectedItem;

            public NavigationStep(string folder, string selectedItem)
            {
                this.folder = folder;
                this.selectedItem = selectedItem;
            }
        }   // NavigationStep component

    }   // FSNavigator class
}   // WPFExplorer namespace
