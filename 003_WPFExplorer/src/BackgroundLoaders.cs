/*
 * Five static loaders run slow file-system, shell and image-cache work on background threads and
 * feed the results back to WPF view models. Each owns a static queue, a ManualResetEvent and one
 * lowest-priority thread; UI code enqueues items and signals the event, and the worker drains the
 * queue and sleeps only after rechecking that it is empty. Results go back through MainWindow's
 * Dispatcher and are applied only if the target still refers to the folder or path captured before
 * loading, so a rebound view model never receives stale data. Four loaders also expose work(item,
 * invoke), which callers use inline with invoke false when the result is already cached.
 * LBTemplateSelector picks an item's DataTemplate from its type and the current list-view or
 * light-mode setting.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;
using Microsoft.WindowsAPICodePack.Shell;
using WPFExplorer.FS;
using System.Windows.Threading;
using System.Windows.Media.Animation;

namespace WPFExplorer
{
    /// <summary>
    /// Runs in two phases: it first scans queued folders to count visible subfolders and files and
    /// to choose up to three preview media paths, and then loads those previews as thumbnails into
    /// img1, img2 and img3. Folder scans always run before any image load, and slot 1 images before
    /// slot 2 or slot 3.
    /// </summary>
    class BackgroundFolderPreviewLoader
    {

        /// <summary>
        /// Set by AddFolder and GetFolderImg. Only run resets it, and only after finding all four
        /// queues empty.
        /// </summary>
        static ManualResetEvent wait = new ManualResetEvent(false);
        /// <summary>
        /// Folders waiting to be scanned, taken in FIFO order. Each of the four lists is also its
        /// own lock.
        /// </summary>
        static List<FolderViewModel> listFolders = new List<FolderViewModel>();
        /// <summary>
        /// Folders whose first preview path is known but whose thumbnail is not loaded yet.
        /// listImg2 and listImg3 hold the same for the second and third slots.
        /// </summary>
        static List<FolderViewModel> listImg1 = new List<FolderViewModel>();
        static List<FolderViewModel> listImg2 = new List<FolderViewModel>();
        static List<FolderViewModel> listImg3 = new List<FolderViewModel>();

        /// <summary>
        /// Created once when the class is first used. Start configures it before starting it.
        /// </summary>
        public static Thread t = new Thread(run);

        public static void Start()
        {
            if (t.ThreadState != System.Threading.ThreadState.Running)
            {
                // As a background thread it does not keep the process alive after the foreground
                // threads end.
                t.IsBackground = true;
                t.Priority = ThreadPriority.Lowest;
                t.Start();
            }
        }

        /// <summary>
        /// Empties all four queues. Each list is locked on its own, so the clear is not atomic
        /// across the queues.
        /// </summary>
        public static void CleanUpQueue()
        {
            lock (listFolders) listFolders.Clear();
            lock (listImg1) listImg1.Clear();
            lock (listImg2) listImg2.Clear();
            lock (listImg3) listImg3.Clear();
        }

        /// <summary>
        /// Removes only the entries whose folder belongs to navigator fs, and keeps those with a
        /// null Fsfolder. After RemoveAt(i) the next element moves into slot i, so i-- makes the
        /// loop check that slot again. For example, [A(fs), B(fs), C(other)] becomes [C] with no
        /// entry skipped.
        /// </summary>
        public static void CleanUpQueue(FSNavigator fs)
        {
            lock (listFolders)
            {
                for (int i = 0; i < listFolders.Count; i++)
                {
                    FolderViewModel fvm = listFolders[i];
                    if (fvm.Fsfolder != null && fvm.Fsfolder.fsnav == fs)
                    {
                        listFolders.RemoveAt(i);
                        i--;
                    }
                }
            }

            lock (listImg1)
            {
                for (int i = 0; i < listImg1.Count; i++)
                {
                    FolderViewModel fvm = listImg1[i];
                    if (fvm.Fsfolder != null && fvm.Fsfolder.fsnav == fs)
                    {
                        listImg1.RemoveAt(i);
                        i--;
                    }
                }
            }

            lock (listImg2)
            {
                for (int i = 0; i < listImg2.Count; i++)
                {
                    FolderViewModel fvm = listImg2[i];
                    if (fvm.Fsfolder != null && fvm.Fsfolder.fsnav == fs)
                    {
                        listImg2.RemoveAt(i);
                        i--;
                    }
                }
            }

            lock (listImg3)
            {
                for (int i = 0; i < listImg3.Count; i++)
                {
                    FolderViewModel fvm = listImg3[i];
                    if (fvm.Fsfolder != null && fvm.Fsfolder.fsnav == fs)
                    {
                        listImg3.RemoveAt(i);
                        i--;
                    }
                }
            }
        }

        /// <summary>
        /// Duplicates are checked with Contains under the lock, and the worker is woken only when
        /// an entry is actually added.
        /// </summary>
        public static void AddFolder(FolderViewModel f)
        {
            lock (listFolders)
            {
                if (!listFolders.Contains(f))
                {
                    listFolders.Add(f);
                    wait.Set();
                }
            }
        }

        /// <summary>
        /// Called with a folder whose preview paths were already found by an earlier scan, and it
        /// dereferences f.Fsfolder, so that field must be set. The three images are cleared first
        /// so that images from a previous binding are never left showing. Cached paths are filled
        /// in at once. Uncached paths are queued for the worker.
        /// </summary>
        public static void GetFolderImg(FolderViewModel f)
        {
            FSFolder fsf = f.Fsfolder;
            f.img1 = null;
            f.img2 = null;
            f.img3 = null;
            Size size;
            if (fsf.pimg1 != null)
            {
                // Only paths already in the cache are read on the calling thread, so a missing
                // file is never decoded here.
                if (ImageCacheManager.cache.ContainsKey(fsf.pimg1))
                {
                    f.img1 = ImageCacheManager.GetImageFromPath(fsf.pimg1, ImageCacheManager.ImageSize.Thumbnail, out size);
                }
                else
                {
                    lock (listImg1) if (!listImg1.Contains(f)) listImg1.Add(f);
                }
            }

            if (fsf.pimg2 != null)
            {
                if (ImageCacheManager.cache.ContainsKey(fsf.pimg2))
                {
                    f.img2 = ImageCacheManager.GetImageFromPath(fsf.pimg2, ImageCacheManager.ImageSize.Thumbnail, out size);
                }
                else
                {
                    lock (listImg2) if (!listImg2.Contains(f)) listImg2.Add(f);
                }
            }

            if (fsf.pimg3 != null)
            {
                if (ImageCacheManager.cache.ContainsKey(fsf.pimg3))
                {
                    f.img3 = ImageCacheManager.GetImageFromPath(fsf.pimg3, ImageCacheManager.ImageSize.Thumbnail, out size);
                }
                else
                {
                    lock (listImg3) if (!listImg3.Contains(f)) listImg3.Add(f);
                }
            }


            // Signals even when nothing was queued. The worker then just finds the queues empty
            // and waits again.
            wait.Set();
        }

        /// <summary>
        /// Each pass of the loop either scans one folder and goes straight back to the top, or
        /// loads one image, or sleeps. This order means no preview is loaded while any folder is
        /// still waiting to be scanned.
        /// </summary>
        public static void run()
        {
            while (true)
            {
                //sometimes it stutters, like when the folder is being changed
                //depending on the user? I notice a difference when it is doing it, and when it is not
                //this is a workaround
                while (MainWindow.isAnimating)
                {
                    // Polls every 10 ms and does no queue work until the window animation flag
                    // clears.
                    Thread.Sleep(10);
                }

                try
                {
                    FolderViewModel fvm = null;
                    lock (listFolders)
                    {
                        if (listFolders.Count > 0)
                        {
                            fvm = listFolders[0];
                            listFolders.Remove(fvm);
                        }
                    }

                    if (fvm != null)
                    {
                        FSFolder fsf = fvm.Fsfolder;
                        // Both counts become -1 when the folder itself cannot be enumerated.
                        int numfolders = 0;
                        int numfiles = 0;

                        ImageSource img = null;
                        string pimg1 = null;

                        ImageSource img2 = null;
                        string pimg2 = null;

                        ImageSource img3 = null;
                        string pimg3 = null;

                        try
                        {
                            DirectoryInfo di = new DirectoryInfo(fvm.Fsfolder.fullname);

                            // first nd deep files
                            foreach (DirectoryInfo d in di.EnumerateDirectories())
                            {
                                // Hidden subfolders are skipped before counting, so numfolders
                                // counts only visible subfolders.
                                if (FSNavigator.isHiddenFolder(d))
                                    continue;
                                numfolders++;

                                // Each subfolder has its own try, so a subfolder that throws only
                                // loses its own preview candidate and the scan goes on. In the
                                // pictures and videos folders each subfolder gives at most one
                                // path: the first visible jpg or video file found. For example,
                                // subfolders A (jpg), B (none), C (video) and D (jpg) fill pimg1
                                // from A, pimg2 from C and pimg3 from D. Later subfolders are
                                // still counted, but their files are not read.
                                try
                                {
                                    // special handling????
                                    if ((di.FullName == FSNavigator.pathMyPictures) || (di.FullName == FSNavigator.pathPublicPictures)
                                    || (di.FullName == FSNavigator.pathMyVideos) || (di.FullName == FSNavigator.pathPublicVideos))
                                    {
                                        // we are inside special folders - show something here ....
                                        if (pimg3 != null)
                                            continue;

                                        foreach (FileInfo fi in d.EnumerateFiles())
                                        {
                                            if (FSNavigator.isHiddenFile(fi))
                                                continue;
                                            // sometimes we get exception because FileInfo has been removed, why ???
                                            if (fi.Extension.ToLower() == ".jpg" || FSFile.extIsVideo(fi.Extension))
                                            {
                                                if (pimg3 != null)
                                                    break;
                                                if (pimg1 == null)
                                                {
                                                    pimg1 = fi.FullName;
                                                    lock (listImg1) listImg1.Add(fvm);
                                                    break;
                                                }
                                                else if (pimg2 == null)
                                                {
                                                    pimg2 = fi.FullName;
                                                    lock (listImg2) listImg2.Add(fvm);
                                                    break;
                                                }
                                                else if (pimg3 == null)
                                                {
                                                    pimg3 = fi.FullName;
                                                    lock (listImg3) listImg3.Add(fvm);
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }

                            // EnumerateFiles is lazy, so each of the two foreach loops below
                            // queries the directory again rather than reusing a snapshot.
                            IEnumerable<FileInfo> fEnum = di.EnumerateFiles();

                            // check for jpegs
                            int numimgs = 0;
                            foreach (FileInfo fichinfo in fEnum)
                            {
                                if (FSNavigator.isHiddenFile(fichinfo))
                                    continue;
                                // numfiles counts every visible file. numimgs counts only the jpg
                                // and video files among them.
                                numfiles++;
                                if (fichinfo.Extension.ToLower() == ".jpg" || FSFile.extIsVideo(fichinfo.Extension))
                                {
                                    numimgs++;
                                }
                            }

                            // Previews are taken from the folder's own media only if it has some
                            // and is not one of the listed shell folders. The pictures and videos
                            // folders are not on this list, so they can fill any slots still left
                            // empty after the subfolder pass.
                            if (numimgs > 0 && di.FullName != FSNavigator.pathMyDocuments
                                && di.FullName != FSNavigator.pathPublicDocuments
                                && di.FullName != FSNavigator.pathMyMusic
                                && di.FullName != FSNavigator.pathPublicMusic
                                && di.FullName != FSNavigator.pathMyDownloads
                                && di.FullName != FSNavigator.pathPublicDownloads
                                && di.FullName != FSNavigator.pathDesktop
                                && di.FullName != FSNavigator.pathSharedFolders
                                && di.FullName != FSNavigator.pathPersonalFolders
                                )
                            {
                                int p1 = 0;
                                // These are positions among the media files only. With 10 media
                                // files they are 0, ceil(3.3)=4 and ceil(6.6)=7. With 1 file p2
                                // and p3 are both 1, so only index 0 matches. With 3 files they
                                // are 0, ceil(0.99)=1 and ceil(1.98)=2.
                                int p2 = (int)Math.Ceiling(numimgs * 0.33);
                                int p3 = (int)Math.Ceiling(numimgs * 0.66);

                                // numimgs is reused as the running index of media files for the
                                // second pass.
                                numimgs = 0;
                                foreach (FileInfo fichinfo in fEnum)
                                {
                                    if (FSNavigator.isHiddenFile(fichinfo))
                                        continue;
                                    // Use images here, need to check extension so if it fails before it is not set,
                                    if (fichinfo.Extension.ToLower() == ".jpg" || FSFile.extIsVideo(fichinfo.Extension))
                                    {
                                        if (img == null || img2 == null || img3 == null)
                                            if (numimgs == p1 || numimgs == p2 || numimgs == p3)
                                            {
                                                // A matching file fills the next free slot, so slots
                                                // already taken by the subfolder pass are kept, and
                                                // nothing is added once all three are set.
                                                if (pimg1 == null)
                                                {
                                                    pimg1 = fichinfo.FullName;
                                                    lock (listImg1) listImg1.Add(fvm);
                                                }
                                                else if (pimg2 == null)
                                                {
                                                    pimg2 = fichinfo.FullName;
                                                    lock (listImg2) listImg2.Add(fvm);
                                                }
                                                else if (pimg3 == null)
                                                {
                                                    pimg3 = fichinfo.FullName;
                                                    lock (listImg3) listImg3.Add(fvm);
                                                }
                                            }
                                        // Incremented only for media files, so the index matches
                                        // the positions p1 to p3 computed above.
                                        numimgs++;
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // Any failure while enumerating the folder itself lands here. Paths
                            // found and entries queued before the failure are still stored below.
                            numfiles = -1;
                            numfolders = -1;
                            // access not allowed !
                        }

                        // The paths are stored on the scanned folder before this thread reaches
                        // ProcessImage. ProcessImage reads the path from Fsfolder, and it runs
                        // only on this thread after the folder is finished.
                        fsf.pimg1 = pimg1;
                        fsf.pimg2 = pimg2;
                        fsf.pimg3 = pimg3;
                        // Invoke blocks this worker until the UI thread has applied the counts.
                        // ApplicationIdle makes that run only after higher-priority dispatcher
                        // work such as input and rendering.
                        MainWindow.instance.Dispatcher.Invoke(() =>
                        {
                            // The view model may have been rebound to another folder during the
                            // scan. In that case the counts are dropped.
                            if (fvm.Fsfolder == fsf)
                            {
                                if (pimg1 != null)
                                {
                                    // Dims the folder icon once a preview image is expected for
                                    // the folder.
                                    fvm.iconOpacity = 0.4;
                                }
                                fvm.subFiles = numfiles;
                                fvm.subFolders = numfolders;

                                fvm.updateDescription();
                            }
                        }, DispatcherPriority.ApplicationIdle);


                        // Goes straight back to the top, so the next queued folder is scanned
                        // before any image is loaded.
                        continue;
                    }
                }
                catch (Exception)
                {
                    // sometimes listFolders.Remove throws a exception, no reason for it, try to avoid
                    continue;
                }

                // Queue counts are read here without locks. Slot 1 always goes first, so every
                // folder gets its first preview before any folder gets a second one.
                if (listImg1.Count > 0)  ProcessImage(1);
                else if (listImg2.Count > 0) ProcessImage(2);
                else if (listImg3.Count > 0) ProcessImage(3);
                else if (listFolders.Count == 0 && listImg1.Count == 0 && listImg2.Count == 0 && listImg3.Count == 0)
                {
                    // The thread sleeps only when all four queues are empty. AddFolder and
                    // GetFolderImg wake it. The queues are checked again after the reset, so an
                    // entry added in between is not slept through.
                    wait.Reset();
                    if (listFolders.Count == 0 && listImg1.Count == 0 && listImg2.Count == 0 && listImg3.Count == 0)
                        wait.WaitOne();
                }
            }
        }

        /// <summary>
        /// Loads one queued preview for slot n (1 to 3); any other n returns at once. It takes a
        /// random entry, reads that slot's path from the folder, loads a thumbnail through
        /// ImageCacheManager on this thread, and applies it on the UI thread. Slot 1 also refreshes
        /// the background label and starts the animation. If the list was emptied after run checked
        /// its count, list[0] throws and the catch below drops the call.
        /// </summary>
        private static void ProcessImage(int n)
        {
            try
            {
                List<FolderViewModel> list = null;
                if (n == 1)
                    list = listImg1;
                else if (n == 2)
                    list = listImg2;
                else if (n == 3)
                    list = listImg3;
                else return;

                FolderViewModel fvm = null;
                lock (list)
                {
                    // get random img
                    int index = new Random().Next(0, list.Count);
                    fvm = list[index];
                    list.Remove(fvm);
                }

                FSFolder fsf = fvm.Fsfolder;

                // Retrieve the image path first, to avoid dispatcher calls and locking isssues.
                // Sometimes this is null, when we do screen transitions, a copy from a image can be done while the other
                // is doing the reading ???
                string path = null;
                if (n == 1)
                    path = fsf.pimg1;
                else if (n == 2)
                    path = fsf.pimg2;
                else if (n == 3)
                    path = fsf.pimg3;

                Size size;
                ImageSource img = ImageCacheManager.GetImageFromPath(path, ImageCacheManager.ImageSize.Thumbnail, out size);

                MainWindow.instance.Dispatcher.Invoke(() =>
                {
                    // Applies the image only if the view model still shows the folder the path
                    // came from.
                    if (fvm.Fsfolder == fsf)
                    {
                        if (n == 1)
                        {
                            fvm.img1 = img;
                            fvm.updateBackgroundLabel();
                            fvm.Animate = true;
                        }
                        else if (n == 2)
                            fvm.img2 = img;
                        else if (n == 3)
                            fvm.img3 = img;
                    }
                }, DispatcherPriority.ApplicationIdle);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Loads images for PictureViewer. The queue holds at most one entry for each TypeImg.
    /// currentFull is loaded at full size and every other type at screen size. A full-size request
    /// is appended to the queue, while any other type is put at the front, so previous, next and
    /// medium loads run before a pending full-size load.
    /// </summary>
    class BackgroundImageLoader
    {
        /// <summary>
        /// One queued request: a file path plus the role it is loaded for.
        /// </summary>
        public class ImgInfo
        {
            public string fullname;
            public TypeImg type;
        }

        public enum TypeImg
        {
            previous,
            next,
            currentMedium,
            currentFull,
        }

        static ManualResetEvent wait = new ManualResetEvent(false);
        /// <summary>
        /// Guarded by its own lock. run keeps the entry it is working on in the list until the load
        /// is done.
        /// </summary>
        static List<ImgInfo> list = new List<ImgInfo>();

        public static Thread t = new Thread(run);

        public static void Start()
        {
            if (t.ThreadState != System.Threading.ThreadState.Running)
            {
                t.IsBackground = true;
                t.Priority = ThreadPriority.Lowest;
                t.Start();
            }
        }

        public static void CleanUpQueue()
        {
            lock (list) list.Clear();
        }

        /// <summary>
        /// The same path with the same type already queued is a no-op. A different path with the
        /// same type replaces the older entry: with next=A queued, AddImage(B, next) removes A. If
        /// the cache already holds the needed size, the image is applied through work on the
        /// calling thread and never queued. The replacement above happens in either case.
        /// </summary>
        public static void AddImage(string f, TypeImg t)
        {
            lock (list)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    ImgInfo finfo = list[i];
                    if (finfo.fullname == f && finfo.type == t) return;
                    else if (finfo.type == t)
                    {
                        list.Remove(finfo);
                        i--;
                    }
                }
            }
            ImgInfo info = new ImgInfo();
            info.fullname = f;
            info.type = t;
            // currentFull needs the cached fullsize entry. Every other type only needs mediumsize.
            if (ImageCacheManager.isCached(f))
            {
                if ((info.type == TypeImg.currentFull && ImageCacheManager.cache[info.fullname].fullsize != null)
                ||  (info.type != TypeImg.currentFull && ImageCacheManager.cache[info.fullname].mediumsize != null))
                {
                    work(info, false);
                    return;
                }
            }
            lock (list)
            {
                // Inserting at list.Count appends the entry.
                if (t == TypeImg.currentFull) list.Insert(list.Count, info);
                else list.Insert(0, info);
            }
            wait.Set();
        }

        /// <summary>
        /// Loads the image and hands it to the viewer only if the viewer is still waiting for this
        /// exact path. invoke true sends the update through MainWindow's Dispatcher. invoke false
        /// runs it on the calling thread. All exceptions are swallowed.
        /// </summary>
        public static void work(ImgInfo f, bool invoke)
        {
            try
            {
                // A null pending path means the viewer is not waiting for an image. Medium loads
                // are skipped then, for example after the full-size image has already been
                // applied.
                if (f.type == TypeImg.currentMedium && PictureViewer.instance.currentImagePathToLoad == null) 
                    return;

                BitmapSource bmp = null;
                Size size;
                if (f.type == TypeImg.currentFull)
                {
                    bmp = ImageCacheManager.GetImageFromPath(f.fullname, ImageCacheManager.ImageSize.Full, out size);
                }
                else
                {
                    bmp = ImageCacheManager.GetImageFromPath(f.fullname, ImageCacheManager.ImageSize.Screen, out size);
                }

                Action ac = () =>
                {
                    try
                    {
                        // still here ?
                        if (PictureViewer.instance != null && PictureViewer.instance.currentImagePathToLoad == f.fullname)
                        {
                            PictureViewer.instance.imgBrush1.ImageSource = bmp;
                            // Clearing the pending path after a full-size image makes any later
                            // medium result for the same path fail the check above, so it cannot
                            // replace the sharper image.
                            if (f.type == TypeImg.currentFull)
                                PictureViewer.instance.currentImagePathToLoad = null;
                        }
                    }
                    catch (Exception)
                    {
                    }
                };

                if (invoke)
                {
                    MainWindow.instance.Dispatcher.Invoke(ac);
                }
                else
                {
                    ac.Invoke();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns for good once MainWindow reports it is no longer running. The queue is reset,
        /// checked again and only then waited on, so an AddImage between the first check and the
        /// wait is not missed.
        /// </summary>
        public static void run()
        {
            while (true)
            {
                if (!MainWindow.instance.running)
                    return;

                if (list.Count == 0)
                {
                    wait.Reset();
                    if (list.Count == 0)
                        wait.WaitOne();
                }
                else
                {
                    // The item stays queued while it loads and is removed afterwards, so AddImage
                    // sees it as pending during the load. The queue may have been cleared since
                    // the count was read.
                    ImgInfo info;
                    lock (list)
                    {
                        // continue skips the rest of this pass and goes back to the running check.
                        if (list.Count == 0) continue;
                        info = list[0];
                    }
                    // Runs outside the lock, so AddImage can replace or clear entries while a load
                    // is in progress.
                    work(info, true);
                    lock (list) list.Remove(info);
                }
            }
        }

    }

    /// <summary>
    /// Loads thumbnails for image and video file items. Entries are inserted at random positions,
    /// and run works on items from the current tab before items from other tabs.
    /// </summary>
    class BackgroundThumbnailLoader
    {
        static ManualResetEvent wait = new ManualResetEvent(false);
        static List<FileViewModel> list = new List<FileViewModel>();

        public static Thread t = new Thread(run);
        /// <summary>
        /// Seeded from the current millisecond.
        /// </summary>
        static Random random = new Random(DateTime.Now.Millisecond);

        public static void Start()
        {
            if (t.ThreadState != System.Threading.ThreadState.Running)
            {
                t.IsBackground = true;
                t.Priority = ThreadPriority.Lowest;
                t.Start();
            }
        }

        public static void CleanUpQueue()
        {
            lock (list) list.Clear();
        }

        public static void CleanUpQueue(FSNavigator fs)
        {
            lock (list)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    FileViewModel fvm = list[i];
                    if (fvm.FsFile != null && fvm.FsFile.fsnav == fs)
                    {
                        list.RemoveAt(i);
                        i--;
                    }
                }
            }
        }

        /// <summary>
        /// Cached thumbnails are applied at once through work on the calling thread. Any other
        /// entry goes in at a random position, so loading does not follow the order the items were
        /// added.
        /// </summary>
        public static void AddImage(FileViewModel f)
        {
            if (!list.Contains(f))
            {
                // retrieve it now ????
                if (ImageCacheManager.isCached(f.fullname))
                {
                    work(f, false);
                    return;
                }

                lock (list)
                {
                    // Next(0, Count) never returns Count. On a non-empty list a new item is
                    // therefore never appended at the very end; on an empty list it goes in at 0.
                    int pos = random.Next(0, list.Count());
                    list.Insert(pos, f);
                }
                wait.Set();
            }
        }

        /// <summary>
        /// Removes f from the queue first, so inline callers also dequeue it and run's index loop
        /// can rely on the removal. Items that are neither image nor video are dropped. The path
        /// captured before loading is compared on the UI side: if the view model now shows another
        /// file, it is queued again for that file instead.
        /// </summary>
        public static void work(FileViewModel f, bool invoke)
        {
            Size size;
            lock (list) list.Remove(f);

            if (!f.FsFile.IsImageOrVideo)
            {
                // is this not meant to be happening? 
                return;
            }

            string fullname = f.fullname;

            BitmapSource bmp = ImageCacheManager.GetImageFromPath(fullname, ImageCacheManager.ImageSize.Thumbnail, out size);

            Action action = () =>
            {
                if (fullname == f.fullname)
                {
                    f.ImgSize = size;
                    if (f.FsFile.IsVideo)
                    {
                        f.backgroundImage = bmp;
                    }
                    else
                    {
                        // Images with either side of at least 400 become the item's background.
                        // Portrait images and images wider than the ratio threshold use Uniform.
                        // For example 3000x1000 (ratio 3) and 600x800 use Uniform, while 1920x1080
                        // (about 1.78) uses UniformToFill.
                        if (size.Width >= 400 || size.Height >= 400)
                        {
                            if (size.Height > size.Width || (size.Width / size.Height) > 1.788888888888889)
                            {
                                //it is a vertical image, or it very panorama, lets fill it up!
                                f.fill = Stretch.Uniform;
                            }
                            else
                            {
                                f.fill = Stretch.UniformToFill;
                            }
                            f.backgroundImage = bmp;
                            // Only loads done on the worker animate. Cached thumbnails applied
                            // inline appear without animation.
                            if (invoke) f.Animate = true;
                        }
                        else
                        {
                            // Small images become the background only in light mode or list view.
                            // Otherwise they replace the item's icon.
                            if (MainWindow.lightMode || MainWindow.instance.listView)
                            {
                                f.backgroundImage = bmp;
                                f.fill = Stretch.Uniform;
                            }
                            else f.icon = bmp;
                        }
                    }
                }
                else
                {
                    AddImage(f);
                }
            };

            if (invoke)
            {
                MainWindow.instance.Dispatcher.Invoke(action);
            }
            else
            {
                action.Invoke();
            }
        }

        /// <summary>
        /// Each pass walks the queue. Items of the current tab are worked on at once, and because
        /// work removes them, i-- keeps the index on the slot they leave. Items from other tabs are
        /// handled only after a pass finds no current-tab item. For example, [X(other),
        /// Y(current)]: the first pass works only Y, the second pass finds no current-tab item, and
        /// the third pass works X.
        /// </summary>
        public static void run()
        {
            bool currentTabOnly = true;
            while (true)
            {
                int numCurrentTab = 0;
                for (int i = 0; i < list.Count; i++)
                {
                    if (!MainWindow.instance.running)
                        return;
                    FileViewModel fileViewModel;
                    lock (list)
                    {
                        // The queue may have been cleared since the count was read.
                        if (i >= list.Count) break;
                        fileViewModel = list[i];
                    }
                    if (fileViewModel.FsFile.fsnav == MainWindow.instance.currentTabFS)
                    {
                        // priority this
                        numCurrentTab++;
                        // Finding a current-tab item makes the loader defer other tabs again.
                        currentTabOnly = true;
                        work(fileViewModel, true);
                        i--;
                    }
                    else if (!currentTabOnly)
                    {
                        work(fileViewModel, true);
                        i--;
                    }
                }

                if (numCurrentTab == 0)
                {
                    // A pass with no current-tab item lets the next pass handle items from other
                    // tabs.
                    currentTabOnly = false;
                }

                if (!MainWindow.instance.running)
                    return;

                if (list.Count == 0)
                {
                    // An empty queue restores current-tab priority before the thread sleeps.
                    currentTabOnly = true;
                    wait.Reset();
                    if (list.Count == 0)
                        wait.WaitOne();
                }
            }
        }

    }

    /// <summary>
    /// Fills in each file item's Description. .exe files get the shell FileDescription property,
    /// keyed by full path. Other files get the associated friendly type name, keyed by lower-case
    /// extension. Music files use their Title property, keyed by path, when it is not null.
    /// </summary>
    class BackgroundInfoLoader
    {
        static ManualResetEvent wait = new ManualResetEvent(false);
        static List<FileViewModel> list = new List<FileViewModel>();

        public static Thread t = new Thread(run);

        // Written by the worker and read by AddItem on the UI thread.
        private static ConcurrentDictionary<string, string> descriptions = new ConcurrentDictionary<string, string>();

        public static void Start()
        {
            if (t.ThreadState != System.Threading.ThreadState.Running)
            {
                t.IsBackground = true;
                t.Priority = ThreadPriority.Lowest;
                t.Start();
            }
        }

        public static void CleanUpQueue()
        {
            lock (list) list.Clear();
        }

        public static void CleanUpQueue(FSNavigator fs)
        {
            lock (list)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    FileViewModel fvm = list[i];
                    if (fvm.FsFile != null && fvm.FsFile.fsnav == fs)
                    {
                        list.RemoveAt(i);
                        i--;
                    }
                }
            }
        }

        /// <summary>
        /// Known descriptions are applied inline. A music file needs its own path cached, while any
        /// other file can also use its extension: a second .txt file goes inline as soon as any
        /// .txt has been resolved, but song.mp3 waits until its own path is cached.
        /// </summary>
        public static void AddItem(FileViewModel f)
        {
            if (descriptions.ContainsKey(f.fullname) || (!f.FsFile.IsMusic && descriptions.ContainsKey(f.FsFile.ext.ToLower())))
            {
                work(f, false);
                return;
            }
            if (!list.Contains(f))
            {
                // Appended in order. run always takes the head, so items are handled in FIFO
                // order.
                lock (list) list.Add(f);
                wait.Set();
            }
        }

        /// <summary>
        /// Looks up or computes the description, then applies it to f. invoke true marshals the
        /// update at ApplicationIdle, and invoke false applies it on the calling thread. Any
        /// failure is swallowed after the shell object is disposed.
        /// </summary>
        public static void work(FileViewModel f, bool invoke)
        {
            ShellObject shellObject = null;
            try
            {
                string Fullname = f.fullname;
                string extension = f.FsFile.ext.ToLower();
                string Fdescription = null;

                if (extension == ".exe")
                {
                    if (descriptions.ContainsKey(Fullname))
                    {
                        Fdescription = descriptions[Fullname];
                    }
                    else
                    {
                        // The shell object is created lazily and shared with the music branch
                        // below, so each call opens at most one.
                        if (shellObject == null)
                            shellObject = ShellObject.FromParsingName(Fullname);
                        Fdescription = (string)shellObject.Properties.GetProperty(shellObject.Properties.System.FileDescription.Description.PropertyKey).ValueAsObject;
                        descriptions[Fullname] = Fdescription;
                    }
                }
                else
                {
                    if (descriptions.ContainsKey(extension))
                    {
                        Fdescription = descriptions[extension];
                    }
                    else
                    {
                        // Asks the shell file association for the friendly document name of the
                        // extension. The result is cached even when it is null.
                        Fdescription = InteropFS.AssocQueryString(InteropFS.AssocStr.FriendlyDocName, extension);
                        descriptions[extension] = Fdescription;
                    }
                }

                // overwritte extension if we have a song
                if (f.FsFile.IsMusic)
                {
                    if (descriptions.ContainsKey(Fullname))
                    {
                        Fdescription = descriptions[Fullname];
                    }
                    else
                    {
                        if (shellObject == null)
                            shellObject = ShellObject.FromParsingName(Fullname);
                        string title = (string)shellObject.Properties.GetProperty(shellObject.Properties.System.Title.PropertyKey).ValueAsObject;
                        if (title != null)
                        {
                            Fdescription = title;
                        }
                        descriptions[Fullname] = Fdescription;
                    }
                }

                // Disposed before the UI action is queued. The catch below covers the failure
                // paths.
                if (shellObject != null)
                {
                    shellObject.Dispose();
                }


                Action ac = () =>
                {
                    // Applies nothing if the item has been rebound to another path since loading
                    // began.
                    if (f.fullname == Fullname)
                    {
                        // we display the shortcut name to be nicer
                        if (!MainWindow.instance.listView && f.FsFile.ext.ToLower() == ".lnk")
                        {
                            // In icon views a shortcut shows its name without the extension as its
                            // description, and the separate name label is blanked.
                            Fdescription = f.FsFile.NameWithoutExt;
                            f.FName = "";
                        }
                        // A null description leaves the current one in place.
                        if (Fdescription != null)
                        {
                            f.Description = Fdescription;
                        }
                    }
                };
                if (invoke)
                {
                    MainWindow.instance.Dispatcher.Invoke(ac, DispatcherPriority.ApplicationIdle);
                }
                else
                {
                    ac.Invoke();
                }
            }
            catch (Exception)
            {
                if (shellObject != null)
                    shellObject.Dispose();
            }
        }

        /// <summary>
        /// The i--, i++ step leaves i at 0, so each step works on the current head of the queue.
        /// The entry stays queued until work returns, so AddItem's Contains check still finds it
        /// during the load and does not add it twice.
        /// </summary>
        public static void run()
        {
            while (true)
            {
                for (int i = 0; i < list.Count; i--, i++)
                {
                    if (!MainWindow.instance.running)
                        return;
                    FileViewModel f;
                    lock (list)
                    {
                        // The queue may have been cleared since the count was read.
                        if (i >= list.Count) break;
                        f = list[i];
                    }
                    work(f, true);
                    lock (list) list.Remove(f);
                }

                if (!MainWindow.instance.running)
                    return;

                if (list.Count == 0)
                {
                    wait.Reset();
                    if (list.Count == 0)
                        wait.WaitOne();
                }
            }
        }

    }

    /// <summary>
    /// Loads shell icons for file items through BgProcess.requestThumbnail and applies each icon
    /// with its pixel-independent size. Files with image extensions are skipped here.
    /// </summary>
    class BackgroundIconLoader
    {
        static ManualResetEvent wait = new ManualResetEvent(false);
        static List<FileViewModel> list = new List<FileViewModel>();

        public static Thread t = new Thread(run);

        private static Dictionary<string, string> descriptions = new Dictionary<string, string>();

        public static void Start()
        {
            if (t.ThreadState != System.Threading.ThreadState.Running)
            {
                t.IsBackground = true;
                t.Priority = ThreadPriority.Lowest;
                t.Start();
            }
        }

        public static void CleanUpQueue()
        {
            lock (list) list.Clear();
        }

        public static void CleanUpQueue(FSNavigator fs)
        {
            lock (list)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    FileViewModel fvm = list[i];
                    if (fvm.FsFile != null && fvm.FsFile.fsnav == fs)
                    {
                        list.RemoveAt(i);
                        i--;
                    }
                }
            }
        }

        /// <summary>
        /// Paths already in BgProcess's icon cache are applied inline through work. Other items are
        /// appended and the worker is woken.
        /// </summary>
        public static void AddImage(FileViewModel f)
        {
            if (!list.Contains(f))
            {
                if (BgProcess.instance != null && BgProcess.instance.iconCache.ContainsKey(f.fullname))
                {
                    work(f, false);
                    return;
                }
                lock (list) list.Add(f);
                wait.Set();
            }
        }

        public static void work(FileViewModel f, bool invoke)
        {
            try
            {
                string extension = f.FsFile.ext.ToLower();
                // isFullsize is false only for .exe, .lnk, .ico, .cur and .ani files and true for
                // every other extension.
                bool isFullsize = extension != ".exe" && extension != ".lnk" && extension != ".ico" && extension != ".cur" && extension != ".ani";
                if (FSFile.extIsImage(extension)) return; // we are not getting thumbnails

                string fullname = f.fullname;
                ImageSource bmp = BgProcess.requestThumbnail(fullname, isFullsize);
                // A null result throws here. The catch then drops the update, and the item keeps
                // its current icon.
                Size size = new Size(bmp.Width, bmp.Height);
                string Fdescription = null;

                // Fdescription is only set inside this action, for shortcuts in icon views, so
                // that is the only case where Description changes. .ico files never take it.
                Action ac = () =>
                {
                    if (f.fullname == fullname)
                    {
                        // we display the shortcut name to be nicer
                        if (!MainWindow.instance.listView && f.FsFile.ext.ToLower() == ".lnk")
                        {
                            Fdescription = f.FsFile.NameWithoutExt;
                            f.FName = "";
                        }
                        f.icon = bmp;
                        f.ImgSize = size;
                        if (f.FsFile.ext.ToLower() != ".ico" && Fdescription != null)
                        {
                            f.Description = Fdescription;
                        }
                    }
                };
                if (invoke)
                {
                    MainWindow.instance.Dispatcher.Invoke(ac, DispatcherPriority.ApplicationIdle);
                }
                else
                {
                    ac.Invoke();
                }
            }
            catch (Exception)
            {
            }
        }

        public static void run()
        {
            while (true)
            {
                // Same head-first loop as in BackgroundInfoLoader: the entry stays queued during
                // work and is removed afterwards.
                for (int i = 0; i < list.Count; i--, i++)
                {
                    if (!MainWindow.instance.running)
                        return;
                    FileViewModel f;
                    lock (list)
                    {
                        // The queue may have been cleared since the count was read.
                        if (i >= list.Count) break;
                        f = list[i];
                    }
                    work(f, true);
                    lock (list) list.Remove(f);
                }

                if (!MainWindow.instance.running)
                    return;

                if (list.Count == 0)
                {
                    
                    wait.Reset();
                    if (list.Count == 0)
                        wait.WaitOne();
                }
            }
        }

    }

    /// <summary>
    /// Caches the five templates and reloads them on the first call or when the list-view flag has
    /// changed since the last load. List view takes precedence over light mode. Templates are
    /// looked up with FindResource on the container.
    /// </summary>
    public class LBTemplateSelector : System.Windows.Controls.DataTemplateSelector
    {
        private DataTemplate drivetpl;
        private DataTemplate foldertpl;
        private DataTemplate fileimgtpl;
        private DataTemplate filegenerictpl;
        private DataTemplate separatortpl;
        bool lastListView = false;

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if ((drivetpl == null) || lastListView != MainWindow.instance.listView)
            {
                FrameworkElement obj = container as FrameworkElement;
                lastListView = MainWindow.instance.listView;
                if (MainWindow.instance.listView)
                {
                    drivetpl = obj.FindResource("Drive") as DataTemplate;
                    foldertpl = obj.FindResource("FolderList") as DataTemplate;
                    fileimgtpl = obj.FindResource("FileImgList") as DataTemplate;
                    filegenerictpl = obj.FindResource("FileGenericList") as DataTemplate;
                }
                else if (MainWindow.lightMode)
                {
                    drivetpl = obj.FindResource("Drive") as DataTemplate;
                    foldertpl = obj.FindResource("FolderLight") as DataTemplate;
                    fileimgtpl = obj.FindResource("FileImgLight") as DataTemplate;
                    filegenerictpl = obj.FindResource("FileGeneric") as DataTemplate;
                }
                else
                {
                    drivetpl = obj.FindResource("Drive") as DataTemplate;
                    foldertpl = obj.FindResource("Folder") as DataTemplate;
                    fileimgtpl = obj.FindResource("FileImg") as DataTemplate;
                    filegenerictpl = obj.FindResource("FileGeneric") as DataTemplate;
                }
                separatortpl = obj.FindResource("Separator") as DataTemplate;
            }

            // Checked in order: drive, folder, file, separator. Any other item falls back to the
            // base selector, which returns null.
            if (item is FSDrive) return drivetpl;
            if (item is FolderViewModel) return foldertpl;
            if (item is FileViewModel)
            {
                // Image and video files share one template. All other files use the generic one.
                if (((FileViewModel)item).FsFile.IsImageOrVideo) return fileimgtpl;
                else return filegenerictpl;
            }
            if (item is Separator) return separatortpl;
            return base.SelectTemplate(item, container);
        }
    }

}
