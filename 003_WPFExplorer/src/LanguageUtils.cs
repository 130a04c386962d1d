/*
 * Fetches language data from the language server. getLanguageList reads an XML catalog into the
 * shared static languageList. checkLanguage runs only while no Language setting exists: it asks
 * for a pack matching the current culture, reads a key=value reply and shows a message box through
 * the window's dispatcher. The OK action of that box calls downloadLanguage, which saves the pack
 * beside the executable and reports the result. Network, parsing and file errors are caught in
 * each method rather than thrown to callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml;
using System.IO;
using System.Windows;

namespace WPFExplorer
{
    class LanguageUtils
    {
        /// <summary>
        /// Null until getLanguageList first runs, and replaced by a new list on each call; a
        /// failure partway through the read leaves the entries read so far.
        /// </summary>
        public static List<LanguageListBoxItem> languageList;

        /// <summary>
        /// Returns true once the whole catalog has been read, and false on any network or XML
        /// error.
        /// </summary>
        public static bool getLanguageList()
        {
            HttpWebResponse response = null;
            try { 
                HttpWebRequest request = (HttpWebRequest) WebRequest.Create("https://www.shellapp.example/app/languages/List.xml");
                response = (HttpWebResponse) request.GetResponse();
                Stream stream = response.GetResponseStream();
                XmlTextReader reader = new XmlTextReader(new StreamReader(stream));
                languageList = new List<LanguageListBoxItem>();

                // The outer loop finds the languages element, then the inner loop consumes the
                // rest of the document, so every language node after it is taken at any depth.
                while (reader.Read())
                {
                    if (reader.LocalName == "languages")
                    {
                        while (reader.Read())
                        {
                            if (reader.LocalName == "language")
                            {
                                // GetAttribute returns null for a missing attribute, so an entry
                                // may carry a null FullName or Code.
                                String displayname = reader.GetAttribute("displayname");
                                String name = reader.GetAttribute("name");

                                LanguageListBoxItem item = new LanguageListBoxItem();
                                // Catalog entries are marked not installed;
                                // UI.listInstalledLanguages builds the installed ones from local
                                // files.
                                item.Installed = false;
                                item.FullName = displayname;
                                item.Code = name;
                                languageList.Add(item);
                                
                            }
                        }
                    }
                }
                reader.Close();
                return true;
                
            }
            catch (Exception)
            {
                // Any error ends the read and reports false to the caller.
                if (response != null)
                    response.Close();
                return false;
            }
        }


        /// <summary>
        /// Uses window.Dispatcher.Invoke for the message box, so it can be called from a worker
        /// thread; any error ends the check silently.
        /// </summary>
        public static void checkLanguage(Window window)
        {
            if (MainWindow.settingsStorage.entries.Keys.ToList().Contains("Language"))
            {
                return;
            }
            try { 
                // Example: with culture fr-FR and revision 0 the query carries lang=fr-FR and
                // revision=0; UI.init supplies 0 when the loaded language file has no revision.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://www.shellapp.example/app/languages/?lang="+System.Threading.Thread.CurrentThread.CurrentCulture.Name + "&revision="+UI.getText("TRANSLATIONREVISION"));
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                Stream stream = response.GetResponseStream();
                StreamReader reader = new StreamReader(stream);
                Dictionary<String, String> dic = new Dictionary<String, String>();
                // Reads the reply line by line, split at the first '='; lines without '=' are
                // skipped, and a NOT FOUND line ends the check with no prompt.
                while (true)
                {
                    String line = reader.ReadLine();
                    if (line == null)
                        break;
                    line = line.Trim();
                    if (line == "NOT FOUND")
                    {
                        response.Close();
                        return;
                    }
                    int index;
                    if ((index = line.IndexOf("=")) != -1)
                    {
                        string key = line.Substring(0, index);
                        string value = line.Substring(index + 1);
                        // Dictionary.Add throws on a repeated key, and the catch below then drops
                        // the whole check without a prompt.
                        dic.Add(key, value);
                    }
                }
                reader.Close();
                response.Close();
                // Both filename and text are required; a reply missing either throws
                // KeyNotFoundException, which is also swallowed.
                String filename = dic["filename"];
                String text = dic["text"];

                window.Dispatcher.Invoke(new Action(() =>
                {
                    MetroMessageBox msg = new MetroMessageBox((MainWindow)window);
                    Action OKAction = new Action(() =>
                    {
                        // Passes the server's filename on unchanged; downloadLanguage checks where
                        // it may be written.
                        downloadLanguage(filename, window);
                    });
                    msg.show("Language pack available : " + filename, text, OKAction);
                }));
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// lang is both the name of the file written beside the executable and the query value of
        /// the download.
        /// </summary>
        public static void downloadLanguage(String lang, Window window)
        {
            HttpWebResponse response = null;
            FileStream Fs = null;
            try
            {
                String baseDir = Path.GetFullPath(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location));
                String targetFile = Path.GetFullPath(baseDir + "\\" + lang);
                // The target must sit directly in baseDir: lang fr.lang gives baseDir\fr.lang and
                // passes, while ..\x.lang resolves to the parent folder and throws before any
                // request is made.
                if (!String.Equals(Path.GetDirectoryName(targetFile), baseDir, StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException("Invalid language file name.");
                }
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://www.shellapp.example/download/app/?lang="+lang);
                response = (HttpWebResponse)request.GetResponse();
                Stream stream = response.GetResponseStream();
    
                // File.Create overwrites an existing file of the same name.
                Fs = File.Create(targetFile);
                int total = 0;
                int size;
                // Copies 128-byte chunks until the byte count equals ContentLength, or until Read
                // returns 0 at the end of the reply. A reply that ends short of its length fails.
                do
                {
                    byte[] data = new byte[128];
                    size = stream.Read(data, 0, data.Length);
                    if (size == 0)
                    {
                        // A zero-byte Read also ends the loop through the while condition below.
                        Thread.Sleep(1);
                    }
                    total += size;
                    Fs.Write(data, 0, size);
                } while (total != response.ContentLength && size != 0);
                // ContentLength is -1 when the server sends none, and then any byte count is
                // accepted. Example: ContentLength 1000 with 900 bytes read before Read returns 0
                // throws here.
                if (response.ContentLength >= 0 && total != response.ContentLength)
                {
                    throw new IOException("Incomplete download.");
                }
                Fs.Close();
                stream.Close();
                response.Close();
                // Shown directly on the calling thread, with no dispatcher hop, and window must be
                // a MainWindow for the cast to succeed.
                MetroMessageBox msg = new MetroMessageBox((MainWindow)window);
                msg.show("Download completed", "The language pack has been downloaded successfully.\r\nPlease restart Immersive Explorer.", null);
            }
            catch (Exception ex)
            {
                // A partly written file is not left behind as a language.
                if (Fs != null)
                {
                    Fs.Close();
                    File.Delete(Fs.Name);
                }
                if (response != null)
                    response.Close();
                MetroMessageBox msg = new MetroMessageBox((MainWindow)window);
                msg.show("Download error", "Unable to download " + lang, null);
            }

        }
    }
}
