using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Windows;
using System.Xml;
using Microsoft.Win32;

namespace WPFExplorer
{
    class Utils
    {
        /// <summary>
        /// Shown by the handler of unhandled exceptions, before the exception's own message.
        /// </summary>
        public static string errorMsg = "Sorry, Immersive Explorer has encountered an error and must close.";

        /// <summary>
        /// Opens url with the shell's default handler, then retries with iexplore.exe under Program
        /// Files, the URL quoted as a single argument. Only when both attempts fail is the user
        /// told.
        /// </summary>
        public static void OpenWebBrowser(String url)
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(url);
                startInfo.UseShellExecute = true;
                Process.Start(startInfo);
            }
            catch (Exception)
            {
                try
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) +
                        "\\Internet Explorer\\iexplore.exe", "\"" + url + "\"");
                    startInfo.UseShellExecute = true;
                    Process.Start(startInfo);
                }
                catch (Exception)
                {
                    System.Windows.MessageBox.Show("Unable to start the web browser");
                }
            }
        }

        public static void copyToClipboard(string text)
        {
            Clipboard.SetText(text);
        }

        /// <summary>
        /// Shows the Windows "Open with" dialog for the file; a failure to start it reaches the
        /// caller.
        /// </summary>
        public static void OpenWith(FSFile f)
        {
            Process.Start("rundll32.exe", "shell32.dll,OpenAs_RunDLL " + f.fullname);
        }

        /// <summary>
        /// The desktop wallpaper file, or null when none is set.
        /// </summary>
        public static string GetWindowsWallpaper()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop"))
            {
                return key == null ? null : key.GetValue("Wallpaper") as string;
            }
        }

        /// <summary>
        /// Downloads today's Bing picture into the wallpaper folder as bing_yyyyMMdd.jpg, removes the
        /// older ones, and shows it. A new name each day makes SetWallpaper rebuild the blurred copy.
        /// Network errors reach the caller, which then leaves the wallpaper as it was.
        /// </summary>
        public static void setBingWallpaper()
        {
            string wallpaperFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\wallpaper\";
            string bingPath = wallpaperFolder + "bing_" + DateTime.Now.ToString("yyyyMMdd") + ".jpg";
            if (!File.Exists(bingPath))
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://www.bing.com/HPImageArchive.aspx?format=xml&idx=0&n=1");
                request.Timeout = 5000;
                XmlDocument doc = new XmlDocument();
                using (WebResponse response = request.GetResponse())
                {
                    doc.Load(response.GetResponseStream());
                }
                string url = "https://www.bing.com" + doc.SelectSingleNode("/images/image/url").InnerText;
                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(url, bingPath);
                }
                foreach (string old in Directory.GetFiles(wallpaperFolder, "bing_*.jpg"))
                {
                    if (old != bingPath) File.Delete(old);
                }
            }
            MainWindow.instance.SetWallpaper(bingPath);
        }
    }
}
