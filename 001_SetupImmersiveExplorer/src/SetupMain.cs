using System;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Reflection;
using System.Net;
using System.Diagnostics;
using SetupImmersiveExplorer.Properties;

namespace SetupImmersiveExplorer
{
    public partial class SetupMain : Form
    {


        /// <summary>
        /// Consulted only when the update server cannot be reached. Once this moment has passed, an
        /// offline check blocks the install instead of allowing it.
        /// </summary>
        public static readonly DateTime expiresOn = new DateTime(2017, 11, 15);

        public static readonly string updateText = "This beta version has expired. \r\n" +
                    "Do you want to download the latest version from https://www.product-site.example ?";

        private delegate void ExecDelegate();

        public SetupMain()
        {
            InitializeComponent();
            
        }

        private void SetupMain_Load(object sender, EventArgs e)
        {

            lbMain.Text = "Welcome to Immersive Explorer!\r\n\r\n"+
                          "You must accept the terms of use in order to use this software.\r\n"+
                          "Please visit this page to read them :";

        }

        private void linkLicense_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            OpenWebBrowser("https://www.product-site.example/license/"+
                           "?src=setup&version=" + version.Major + "." + version.Minor + "." + version.Build);
        }

        /// <summary>
        /// Writes the embedded zip unchanged to the desktop as a portable copy. If the desktop
        /// folder does not exist nothing happens, and declining the overwrite prompt leaves the
        /// existing file untouched.
        /// </summary>
        private void linkExtract_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {


            byte[] bytes = Resources.ImmersiveExplorer;


            string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

            if(Directory.Exists(desktopPath))
            {
                string filePath = desktopPath + "\\ImmersiveExplorer.zip";
                if(File.Exists(filePath))
                {
                    if (MessageBox.Show(this, "The file " + filePath + " already exists. Do you want to replace it?",
                        "",MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes)
                    {
                        File.Delete(filePath);
                    }
                    else
                    {
                        return;
                    }

                }

                FileStream fs = File.OpenWrite(filePath);
                fs.Write(bytes, 0,bytes.Length);
                fs.Close();

                MessageBox.Show(this,"ImmersiveExplorer.zip has been copied on your Desktop.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);


                this.Close();

            }

        }

        private void btnInstall_Click(object sender, EventArgs e)
        {
            // Stays disabled, since both outcomes of check end by closing the form. A second click
            // would otherwise start a second check.
            btnInstall.Enabled = false;

            check();

        }

  



        /// <summary>
        /// Runs on the UI thread through Invoke, so the form stays unresponsive until
        /// SetupUtils.Install returns. That includes waiting for the app's first run to exit.
        /// </summary>
        private void install()
        {

            lbStatus.Text = "Installing ...";

            SetupUtils.Install();

            lbStatus.Text = "";

            MessageBox.Show(this, "Install complete", "", MessageBoxButtons.OK, MessageBoxIcon.Information);

            ProcessStartInfo startInfo = new ProcessStartInfo(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)+ "\\product-site.example\\Immersive Explorer.exe");
            // Starts the installed executable directly rather than through the shell.
            startInfo.UseShellExecute = false;
            Process.Start(startInfo);


            this.Close();

        }

        /// <summary>
        /// Both answers close the form. Yes only opens the download page first, tagged with this
        /// setup's major.minor.build.
        /// </summary>
        private void updateAvailable()
        {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;


            if(MessageBox.Show(this,updateText,"Update available",MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                OpenWebBrowser("https://www.product-site.example/?src=v" + version.Major + "." + version.Minor + "." + version.Build);

                this.Close();
            }
            else
            {
                this.Close();
            }
        }

        /// <summary>
        /// Asks the update server whether to proceed, off the UI thread. A reply of exactly "OK"
        /// after trimming installs. Any other reply, including an empty one, offers the download
        /// instead.
        /// </summary>
        private void check()
        {
            lbStatus.Text = "Checking for updates ...";

            Thread t = new Thread(() =>
           {

               String updateUrl;


               string serverReply = null;
               Version version = Assembly.GetExecutingAssembly().GetName().Version;


               try
               {
                   updateUrl = "https://www.product-site.example/updates/" + "?product=" + "immersive_explorer" +
                                   "&version=" + version.Major + "." + version.Minor + "." + version.Build +
                                   "&osversion=" + (Environment.OSVersion.Version.Major + "." + Environment.OSVersion.Version.Minor) +
                                   "&culture=" + Thread.CurrentThread.CurrentCulture.Name +
                                   "&uiculture=" + Thread.CurrentThread.CurrentUICulture.Name;


                   var request = (HttpWebRequest)WebRequest.Create(updateUrl);


                   // Bounds the wait for a response to 5000 ms before the offline rule below takes
                   // over.
                   request.Timeout = 5000;


                   serverReply = new StreamReader(request.GetResponse().GetResponseStream()).ReadToEnd().Trim();


               }
               catch (Exception)
               {

                   // Any failure, from name lookup to a timeout, counts as approval unless the
                   // beta has expired, so installing still works offline.
                   serverReply = "OK";

                   if (expiresOn < DateTime.Now)
                   {
                       serverReply = "BLOCK";
                   }

               }

               if(serverReply=="OK")
               {
                   // install and updateAvailable change controls and show dialogs owned by the
                   // form, so they must run on the UI thread through Invoke.
                   this.Invoke(new ExecDelegate(this.install));
               }
               else
               {
                   this.Invoke(new ExecDelegate(this.updateAvailable));
               }

               
           }
            );

            // Lets the process exit when the form closes even if the request is still waiting.
            t.IsBackground = true;

            t.Start();



         }




        /// <summary>
        /// Opens url with the shell's default handler, then retries with iexplore.exe under Program
        /// Files. The URL is quoted there so it reaches the browser as a single argument. Only when
        /// both attempts fail is the user told.
        /// </summary>
        public static void OpenWebBrowser(String url)
        {
            try
            {

                ProcessStartInfo startInfo =
                new ProcessStartInfo(url);

                startInfo.UseShellExecute = true;
                Process.Start(startInfo);

                

            }
            catch(Exception ex)
            {

                try
                {
                    ProcessStartInfo startInfo =
                    new ProcessStartInfo(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) +
                        "\\Internet Explorer\\iexplore.exe", "\"" + url + "\"");

                    startInfo.UseShellExecute = true;
                    Process.Start(startInfo);


                }
                catch(Exception ex1)
                {
                    MessageBox.Show("Unable to start the web browser");
                }


            }

        }

        private void linkUninstall_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            SetupUtils.Uninstall();

            MessageBox.Show(this, "Uninstall completed", "", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
