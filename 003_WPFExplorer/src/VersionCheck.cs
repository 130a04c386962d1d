using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;

namespace WPFExplorer
{
    class VersionCheck
    {
        /// <summary>
        /// Consulted only when the update server cannot be reached. Once this moment has passed, an
        /// offline check offers the download and closes the window instead of letting it run.
        /// </summary>
        public static readonly DateTime expiresOn = new DateTime(2017, 11, 15);

        public static readonly string updateText = "This beta version has expired. \r\n" +
                    "Do you want to download the latest version from https://www.shellapp.example ?";

        /// <summary>
        /// Windows Vista (6.0) or later is needed for the DWM frame and the shell property system.
        /// On an older system the user is told and the application shuts down.
        /// </summary>
        public static bool OSCheck()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6)
            {
                return true;
            }
            System.Windows.MessageBox.Show("Immersive Explorer requires Windows Vista or later.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            Application.Current.Shutdown();
            return false;
        }

        /// <summary>
        /// Asks the update server, off the UI thread, whether this version may run. A reply of
        /// exactly "OK" after trimming lets it run; any other reply shows the update prompt and
        /// closes the window. An unreachable server counts as "OK" until expiresOn has passed.
        /// </summary>
        public static void check(MainWindow mw)
        {
            Thread t = new Thread(() =>
            {
                String buf = null;
                Version v = Assembly.GetExecutingAssembly().GetName().Version;
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://www.shellapp.example/updates/?product=app&version=" + v.Major + "." + v.Minor + "." + v.Build + "&osversion=" + Environment.OSVersion.Version.Major + "." + Environment.OSVersion.Version.Minor + "&culture=" + Thread.CurrentThread.CurrentCulture.Name + "&uiculture=" + Thread.CurrentThread.CurrentUICulture.Name);
                    request.Timeout = 5000;
                    buf = new StreamReader(request.GetResponse().GetResponseStream()).ReadToEnd().Trim();
                }
                catch (Exception)
                {
                    buf = "OK";
                    if (expiresOn < DateTime.Now)
                    {
                        buf = "BLOCK";
                    }
                }
                if (buf != "OK")
                {
                    mw.Dispatcher.Invoke(new Action(() =>
                    {
                        if (System.Windows.MessageBox.Show(mw, updateText, "Update available", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                        {
                            Utils.OpenWebBrowser("https://www.shellapp.example/?src=v" + v.Major + "." + v.Minor + "." + v.Build);
                        }
                        mw.Close();
                    }));
                }
            }) { IsBackground = true };
            t.Start();
        }

        /// <summary>
        /// Posts an error report to the update server. Failures are ignored, since the callers are
        /// error handlers that still have work to do.
        /// </summary>
        public static void SendReport(string report)
        {
            try
            {
                Version v = Assembly.GetExecutingAssembly().GetName().Version;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://www.shellapp.example/reports/?product=app&version=" + v.Major + "." + v.Minor + "." + v.Build);
                request.Timeout = 5000;
                request.Method = "POST";
                request.ContentType = "text/plain; charset=utf-8";
                byte[] data = Encoding.UTF8.GetBytes(report);
                using (Stream s = request.GetRequestStream())
                {
                    s.Write(data, 0, data.Length);
                }
                request.GetResponse().Close();
            }
            catch (Exception)
            {
            }
        }
    }
}
