/*
 * Serves the explorer's icon loading and favorites. BgProcess starts a helper executable next to
 * the entry assembly, linked by two anonymous pipes. It sends a file path and gets back a
 * length-prefixed image, which it caches in IconObject wrappers; their access times drive
 * eviction. FavoriteFolders reads and writes a "::"-separated settings file beside the assembly,
 * swapping the personal and shared folder roots for placeholder tokens. FSOperationInfo holds the
 * items, source and destination of a file operation and releases the items when disposed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using Microsoft.WindowsAPICodePack.Shell;
using System.Windows.Threading;
using System.IO.Pipes;
using NativeOp;
using System.Windows.Media.Media3D;
using System.Windows.Media.Animation;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Shapes;
using System.Windows.Media.Effects;
using System.Windows.Forms;

namespace WPFExplorer
{
    /// <summary>
    /// Wraps a cached image together with the time it was created or last read; purgeCache uses
    /// that time to pick which entry to evict.
    /// </summary>
    class IconObject
    {
        public DateTime lastAccess;

        private ImageSource _icon;
        public IconObject(ImageSource icon)
        {
            lastAccess = DateTime.Now;
            _icon = icon;
        }

        public ImageSource Icon
        {
            get
            {
                // Every read refreshes the stamp, so eviction goes by last use rather than by
                // insertion order.
                lastAccess = DateTime.Now;
                return _icon;
            }
        }

    }
    class BgProcess
    {
        /// <summary>
        /// Created lazily by the first requestThumbnail call and shared by every later call.
        /// </summary>
        public static BgProcess instance;

        Process p;
        AnonymousPipeServerStream serverOut;
        AnonymousPipeServerStream serverIn;
        System.IO.StreamWriter sw;
        System.IO.StreamReader sr;
        bool stopped;
        // Filled and purged by requestThumbnail on the icon loader's thread and the UI thread.
        public ConcurrentDictionary<string, IconObject> iconCache;

        public BgProcess()
        {
            // Both ends are inheritable so the child process can open the handles passed on its
            // command line; serverOut carries requests to the helper and serverIn carries replies
            // back.
            serverOut = new AnonymousPipeServerStream(PipeDirection.Out, HandleInheritability.Inheritable);
            serverIn = new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.Inheritable);
            iconCache = new ConcurrentDictionary<string, IconObject>();

        }

        /// <summary>
        /// Removes the least recently read entry, one full scan per removal, until fewer than 200
        /// remain. Since this runs after each insert, a cache that reaches 200 drops back to 199.
        /// </summary>
        public void purgeCache()
        {
            while(iconCache.Count >= 200) {
                string oldest = null;
                // Starting from the latest possible time makes every entry a candidate, even one
                // stamped after a clock change.
                DateTime t = DateTime.MaxValue;

                foreach (var element in iconCache)
                    if (element.Value.lastAccess < t)
                    {
                        t = element.Value.lastAccess;
                        oldest = element.Key;
                    }
                IconObject removed;
                iconCache.TryRemove(oldest, out removed);

            }
        }

        public void Start()
        {
            p = new Process();
            var path = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
            p.StartInfo.FileName = path + "\\ImrsvExBackground.exe";
            // The helper receives two handle strings: first the end it reads requests from, then
            // the end it writes replies to.
            p.StartInfo.Arguments = serverOut.GetClientHandleAsString() + " " + serverIn.GetClientHandleAsString();
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.CreateNoWindow = true;
            p.Start();

            // The server keeps no copy of the client handles once the child owns them, so the
            // pipes can report the helper closing its ends.
            serverOut.DisposeLocalCopyOfClientHandle();
            serverIn.DisposeLocalCopyOfClientHandle();


            sw = new System.IO.StreamWriter(serverOut);
            sw.AutoFlush = true;
            sw.WriteLine("ImmersiveExplorer");
            serverOut.WaitForPipeDrain();
            sr = new System.IO.StreamReader(serverIn);
            //cut the first comm.
            sr.ReadLine();
        }

        public void Stop()
        {
            // Once set, requestThumbnail returns null for any key not already cached. The finally
            // block closes the reader and the process handle even if closing the writer throws;
            // Process.Close releases the handle without ending the helper.
            stopped = true;
            try {
                sw.Close();
                sw.Dispose();
            } catch (Exception)
            {
            }
            finally
            {
                sr.Close();
                sr.Dispose();
                p.Close();
                p.Dispose();
            }
        }

        /// <summary>
        /// The cache key is the full path, or only the extension when byExt is true, so "a.txt" and
        /// "b.txt" share the entry ".txt". Hits are served without touching the pipe. Misses run
        /// under a lock on the instance, so only one request/reply exchange uses the pipe at a
        /// time.
        /// </summary>
        static public ImageSource requestThumbnail(string path, bool byExt)
        {
            string key = path;
            if (byExt)
            {
                key = System.IO.Path.GetExtension(path);
            }
            if(instance == null)
            {
                instance = new BgProcess();
                lock(instance)
                {
                    instance.Start();
                }
            }
            ImageSource res = null;
            if(instance.iconCache.ContainsKey(key))
            {
                res = instance.iconCache[key].Icon;
            } else
            {
                // After the helper has stopped or exited, cached keys are still served but new
                // keys get null.
                if (instance.stopped || instance.p.HasExited)
                    return null;
              
                lock (instance) 
                {
                    res = instance._requestThumbnail(path);
                    IconObject obj = new IconObject(res);
                    // A null result from a failed exchange is cached too, so later lookups of that
                    // key return null without asking the helper again.
                    instance.iconCache[key] = obj;
                }
            }
            instance.purgeCache();
            return res;   
        }
        /// <summary>
        /// Protocol: write the path as one line, wait for the helper to drain it, read the byte
        /// count as a decimal line, then read exactly that many raw image bytes.
        /// </summary>
        ImageSource _requestThumbnail(string path)
        {
            BitmapImage bi = null;
            try
            {
                sw.WriteLine(path);
                serverOut.WaitForPipeDrain();
                int length = int.Parse(sr.ReadLine());

                byte[] buff = new byte[length];
                // A single Read may return fewer bytes than requested, hence the loop.
                int offset = 0;
                while (offset < length)
                {
                    int read = serverIn.Read(buff, offset, length - offset);
                    // A zero-byte read means the pipe has closed; the loop stops and the rest of
                    // the buffer stays zero.
                    if (read == 0) break;
                    offset += read;
                }

                bi = new BitmapImage();
                bi.BeginInit();
                // OnLoad decodes everything during EndInit, which is why the memory stream can be
                // disposed right after. Freeze lets the image be used on a thread other than the
                // one that loaded it.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                var ms = new MemoryStream(buff);
                bi.StreamSource = ms;
                bi.EndInit();
                bi.Freeze();
                ms.Dispose();

            } catch (Exception)
            {
                // Any failure in the exchange shuts down the helper; the caller then gets null,
                // and so do later requests.
                Stop();
            }

            return bi;
        }
    }

    public class FavoriteFolders
    {
        private string path;
        /// <summary>
        /// Maps a folder path to a value string; keys hold fully expanded paths.
        /// </summary>
        public Dictionary<string, string> entries;

        public string GetValue(string key)
        {
            // Unknown keys yield null instead of throwing.
            if (entries.Keys.Contains(key))
                return entries[key];

            return null;
        }

        /// <summary>
        /// Seeds the personal and shared root folders with empty values and writes the file
        /// immediately, so the next Load finds it.
        /// </summary>
        public void LoadDefault()
        {
            entries = new Dictionary<string, string>();

            var public_path = FSNavigator.pathSharedFolders;
            var user_path = FSNavigator.pathPersonalFolders;

            entries.Add(user_path, "");
            entries.Add(public_path, "");



            Save();
        }

        /// <summary>
        /// A missing file falls back to the defaults. Each line is split on "::"; lines without the
        /// separator are skipped, and anything after a second "::" is ignored. For example,
        /// "%userprofile%\Docs::x" becomes the personal folder path plus "\Docs", with value "x".
        /// </summary>
        public void Load()
        {
            FileStream f = null;
            try { 
            if (!File.Exists(path))
            {
                LoadDefault();
                return;
            }
            
            entries = new Dictionary<string, string>();
            f = File.Open(path, FileMode.OpenOrCreate, FileAccess.ReadWrite);

            StreamReader r = new StreamReader(f);
            while(true)
            {
                string line = r.ReadLine();
                if (line == null)
                    break;
                string[] tokens = line.Split(new string[] { "::" }, StringSplitOptions.None);


                if(tokens.Length>1)
                {
                    var folderPath = tokens[0];
                        if (folderPath.StartsWith("%userprofile%"))
                        {
                            folderPath = ReplaceBeginningOfString(folderPath, "%userprofile%", FSNavigator.pathPersonalFolders);
                        }
                        if (folderPath.StartsWith("%public%"))
                        {
                            folderPath = ReplaceBeginningOfString(folderPath, "%public%", FSNavigator.pathSharedFolders);
                        }
                    
                        // A repeated path keeps the value of its last line.
                        entries[folderPath] = tokens[1];
                }
            }
            
            r.Close();
            f.Close();
            }
            catch (Exception)
            {
                if (f != null)
                    f.Close();
            }
        }

        /// <summary>
        /// Replaces only a leading match, unlike string.Replace, which would also hit later
        /// occurrences. For example, ("%public%\x", "%public%", R) gives R + "\x", and a string
        /// without that prefix is returned unchanged.
        /// </summary>
        static public string ReplaceBeginningOfString(string s, string oldValue, string newValue)
        {
            if (s.StartsWith(oldValue))
                s = newValue + s.Substring(oldValue.Length);
            return s;
        }

        /// <summary>
        /// FileMode.Create truncates any existing file. The roots are written back as tokens so
        /// Load can expand them against whatever the current folders are. After the personal root
        /// is replaced, the key starts with the token, so the shared check cannot also match.
        /// </summary>
        public void Save()
        {
            try { 
            FileStream f = File.Open(path, FileMode.Create, FileAccess.Write);
            StreamWriter w = new StreamWriter(f);
            
            foreach(var entry in entries)
            {
                    string key = entry.Key;
                    if (key.StartsWith(FSNavigator.pathPersonalFolders))
                        key = ReplaceBeginningOfString(key, FSNavigator.pathPersonalFolders, "%userprofile%");
                    if (key.StartsWith(FSNavigator.pathSharedFolders))
                        key = ReplaceBeginningOfString(key, FSNavigator.pathSharedFolders, "%public%");

                    w.WriteLine(key + "::" + entry.Value);
            }

            w.Close();
            f.Close();
            }
            catch (Exception)
            {
                System.Windows.MessageBox.Show("Immersive Explorer must be installed in a write-accessible location to be able to save settings.", "Settings can't be saved", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        public FavoriteFolders()
        {
            // The settings file lives beside the executing assembly, so saving requires write
            // access to the install folder.
            var dir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            path = dir + System.IO.Path.DirectorySeparatorChar + "ImmersiveExplorerFavoriteFolders.conf";
        }
    }

    class FSOperationInfo : IDisposable
    {
        public EnumShellItems opItems;
        public string sourceLocation;
        public string destination;
        private FSOperationType _operation;

        public FSOperationInfo(FSOperationType operation)
        {
            _operation = operation;
        }

        public FSOperationType Operation
        {
            get
            {
                return _operation;
            }
        }



        /// <summary>
        /// Nulling opItems after cleanup makes a second Dispose do nothing.
        /// </summary>
        public void Dispose()
        {
            if(opItems != null)
            {
                opItems.cleanup();
                opItems = null;
            }

        }

    }




}
