/*
 * Works out, on one low-priority background thread, the subfolder count, the file count and up to
 * three thumbnail images for each folder view model queued by AddFolder, then hands the results to
 * the UI thread. AddFolder adds a view model to a shared list unless it is already queued, and
 * signals an event. run takes items from the front of that list, scans the folder on disk, and
 * sleeps on the event when the list is empty. Start must be called before any queued work runs.
 * Results go back through the main window's dispatcher, and only if the view model still points at
 * the folder that was scanned.
 */
using Microsoft.WindowsAPICodePack.Shell;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Media;

namespace WPFExplorer
{
    class BackgroundFolderInfoLoader
    {

        /// <summary>
        /// Set by AddFolder whenever a folder is queued, and reset by run just before it sleeps; it
        /// starts unsignalled.
        /// </summary>
        static ManualResetEvent wait = new ManualResetEvent(false);
        /// <summary>
        /// Pending view models in arrival order; AddFolder and the removal in run both lock on this
        /// list itself.
        /// </summary>
        static List<FolderViewModel> list = new List<FolderViewModel>();
        /// <summary>
        /// Created when the class is first used; run never returns, so once started the thread
        /// lasts until the process ends.
        /// </summary>
        public static Thread t = new Thread(run);

        public static void Start()
        {
            if (t.ThreadState == ThreadState.Running)
                return;

            // Background so it does not keep the process alive on exit, and lowest priority so the
            // scanning yields to the UI.
            t.IsBackground = true;
            t.Priority = ThreadPriority.Lowest;
            t.Start();
        }

        public static void AddFolder(FolderViewModel f)
        {
            lock (list)
            {
                // A view model that is still waiting is not queued twice; one that run has already
                // taken can be queued again.
                if (list.Contains(f))
                    return;

                list.Add(f);
                // Wakes run if it is blocked in WaitOne.
                wait.Set();
            }
        }

        public static void run()
        {
            while (true)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    // Holds off all disk and thumbnail work while the main window reports an
                    // animation, polling every 10 ms.
                    while (MainWindow.isAnimating)
                    {
                        System.Threading.Thread.Sleep(10);
                    }

                    FolderViewModel f;
                    lock (list)
                    {
                        f = list[i];
                        list.Remove(f);
                    }
                    // The item was removed from position i, so stepping i back makes the next pass
                    // read the new item at that position; since i starts at 0, this always takes
                    // the front of the list.
                    i--;

                    // Kept so the UI-thread update can drop these results if the view model was
                    // pointed at another folder during the scan.
                    var old_fsfolder = f.Fsfolder;

                    int numfolders = 0;
                    int numfiles = 0;
                    ImageSource img1 = null;
                    ImageSource img2 = null;
                    ImageSource img3 = null;


                    try
                    {

                        var d = new DirectoryInfo(f.Fsfolder.fullname);
                        var folders = d.EnumerateDirectories();
                        foreach (var folder in folders)
                        {
                            // Hidden subfolders are neither counted nor searched for thumbnails.
                            if (FSNavigator.isHiddenFolder(folder))
                                continue;
                            numfolders++;
                            // A failure inside one subfolder is swallowed, so that subfolder is
                            // still counted and the scan moves on.
                            try
                            {
                                // Only for the pictures and videos locations, each visible
                                // subfolder gives at most one thumbnail: its first visible .jpg or
                                // video file, until all three slots are filled.
                                if ((d.FullName == FSNavigator.pathMyPictures) ||
                                    (d.FullName == FSNavigator.pathPublicPictures) ||
                                    (d.FullName == FSNavigator.pathMyVideos) ||
                                    (d.FullName == FSNavigator.pathPublicVideos))
                                {
                                    if (img3 != null)
                                        continue;
                                    var files = folder.EnumerateFiles();
                                    foreach (var file in files)
                                    {
                                        if (FSNavigator.isHiddenFile(file))
                                            continue;
                                        if (file.Extension.ToLower() == ".jpg" || FSFile.extIsVideo(file.Extension))
                                        {
                                            if (img3 != null)
                                                break;

                                            System.Windows.Size size;
                                            var newimg = ImageCacheManager.GetImageFromPath(file.FullName, ImageCacheManager.ImageSize.Thumbnail, out size);

                                            if (img1 == null)
                                                img1 = newimg;
                                            else if (img2 == null)
                                                img2 = newimg;
                                            else if (img3 == null)
                                                img3 = newimg;

                                            break;
                                        }


                                    }
                                }
                            }
                            catch (Exception)
                            {

                            }
                        }

                        // EnumerateFiles is lazy, so the counting loop and the sampling loop each
                        // read the directory again.
                        var dirFiles = d.EnumerateFiles();
                        var numImgFiles = 0;
                        foreach (var file in dirFiles)
                        {
                            if (FSNavigator.isHiddenFile(file))
                                continue;
                            numfiles++;
                            if (file.Extension.ToLower() == ".jpg" || FSFile.extIsVideo(file.Extension))
                                numImgFiles++;

                        }

                        if (numImgFiles > 0)
                        {
                            // For these locations the folder's own files give no thumbnails.
                            if (d.FullName != FSNavigator.pathMyDocuments &&
                                       d.FullName != FSNavigator.pathPublicDocuments &&
                                       d.FullName != FSNavigator.pathMyMusic &&
                                       d.FullName != FSNavigator.pathPublicMusic &&
                                       d.FullName != FSNavigator.pathMyDownloads &&
                                       d.FullName != FSNavigator.pathPublicDownloads &&
                                       d.FullName != FSNavigator.pathSharedFolders &&
                                       d.FullName != FSNavigator.pathPersonalFolders)
                            {
                                // Samples the first image and those about one third and two thirds
                                // of the way through. For 10 images the positions are 0, 4 and 7.
                                // For 2 they are 0, 1 and 2, so only two match. For 1 they are 0,
                                // 1 and 1, so only the first is used.
                                int img1idx = 0;
                                int img2idx = (int)Math.Ceiling(numImgFiles * .33);
                                int img3idx = (int)Math.Ceiling(numImgFiles * .66);

                                numImgFiles = 0;
                                foreach (var file in dirFiles)
                                {
                                    if (FSNavigator.isHiddenFile(file))
                                        continue;
                                    if (file.Extension.ToLower() == ".jpg" || FSFile.extIsVideo(file.Extension))
                                    {
                                        // Chosen files fill whichever slots are still empty, so
                                        // for the pictures and videos locations they only top up
                                        // what the subfolder pass found.
                                        if (numImgFiles == img1idx || numImgFiles == img2idx || numImgFiles == img3idx)
                                        {
                                            System.Windows.Size size;
                                            if (img1 == null)
                                                img1 = ImageCacheManager.GetImageFromPath(file.FullName, ImageCacheManager.ImageSize.Thumbnail, out size);
                                            else if (img2 == null)
                                                img2 = ImageCacheManager.GetImageFromPath(file.FullName, ImageCacheManager.ImageSize.Thumbnail, out size);
                                            else if (img3 == null)
                                                img3 = ImageCacheManager.GetImageFromPath(file.FullName, ImageCacheManager.ImageSize.Thumbnail, out size);
                                        }
                                        numImgFiles++;
                                    }
                                }
                            }
                        }

                    }
                    catch (Exception)
                    {
                        // -1 marks the folder as unreadable for the view model; any thumbnails
                        // already found are still passed on.
                        numfolders = numfiles = -1;
                    }

                    // Invoke blocks this thread until the UI thread, at idle priority, has applied
                    // the results, so the next folder is not scanned before then.
                    MainWindow.instance.Dispatcher.Invoke(
                        new Action(() =>
                        {
                            if (f.Fsfolder == old_fsfolder)
                            {
                                // The folder icon is dimmed only when at least one thumbnail was
                                // found.
                                if (img1 != null)
                                    f.iconOpacity = 0.4;
                                f.img1 = img1;
                                f.img2 = img2;
                                f.img3 = img3;
                                f.subFiles = numfiles;
                                f.subFolders = numfolders;
                                // Called last, after the images and counts have been stored on the
                                // view model.
                                f.updateDescription();
                            }
                        }),
                            System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                }

                // Sleeps only when the queue is empty; AddFolder sets the event to wake the
                // thread. The queue is checked again after the reset, so a folder added in between
                // is not slept through.
                if (list.Count == 0)
                {
                    wait.Reset();
                    if (list.Count == 0)
                        wait.WaitOne();
                }
            }

        }

    }
}
