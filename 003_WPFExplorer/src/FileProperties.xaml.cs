/*
 * A user control that shows an FSFile's size, creation and modification times and, for images, a
 * thumbnail. On request it computes MD5, SHA1 and SHA256 hashes of the file. The FSFile must
 * already be the DataContext when the control loads. btnHash_Click starts run on a background
 * thread with the file path. run reads the file once, feeds every block to all three hashers, and
 * posts progress and results back with Dispatcher.Invoke. Closing aborts a running hash thread
 * before raising Close, and the hyperlinks copy a shown value to the clipboard.
 */
using System.Windows;
using System.IO;
using System.Security.Cryptography;
using System;
using System.Threading;
using System.Windows.Controls;

namespace WPFExplorer
{
    /// <summary>
    /// Logique d'interaction pour FileProperties.xaml
    /// </summary>
    public partial class FileProperties : UserControl
    {
        /// <summary>
        /// Thread from the latest hash request; null until the first click. btnClose_Click reads it
        /// to stop a running computation.
        /// </summary>
        Thread t = null;
        
        public FileProperties()
        {
            InitializeComponent();
            // Details are filled on Loaded, reading DataContext at that moment rather than in the
            // constructor.
            this.Loaded += FileProperties_Loaded;

            lbDateCreated.Text = UI.getText("DATECREATED");
            lbDateModified.Text = UI.getText("DATEMODIFIED");
            lbSize.Text = UI.getText("SIZE");
            lbName.Text = UI.getText("NAME");
            tbTitle.Text = UI.getText("FILEPROPERTIES").ToUpper();
            btnClose.Content = UI.getText("CLOSE");
            hpMD5Text.Text = UI.getText("COPYTOCLIPBOARDSHORT");
            hpSHA1Text.Text = UI.getText("COPYTOCLIPBOARDSHORT");
            hpSHA256Text.Text = UI.getText("COPYTOCLIPBOARDSHORT");
            hpNameText.Text = UI.getText("COPYTOCLIPBOARDSHORT");
            btnOpenProperties.Content = UI.getText("OPENCLASSICPROPERTIES");
        }

        private void FileProperties_Loaded(object sender, RoutedEventArgs e)
        {
            // Each load resets the hash fields to placeholders and hides their copy links until
            // run fills them.
            tbMD5.Text = "---";
            hpMD5Text.Visibility = Visibility.Collapsed;
            tbSHA1.Text = "---";
            hpSHA1Text.Visibility = Visibility.Collapsed;
            tbSHA256.Text = "---";
            hpSHA256Text.Visibility = Visibility.Collapsed;

            FSFile f = this.DataContext as FSFile;
            System.IO.FileInfo fi = new System.IO.FileInfo(f.fullname);
            // Size comes from a fresh FileInfo, not from FSFile.size.
            tbSize.Text = FSNavigator.getSizeText(fi.Length);
            DateTime dc = fi.CreationTime; DateTime dm = fi.LastWriteTime;
            tbDateCreated.Text = dc.ToLongDateString() + ", " + dc.ToLongTimeString();
            tbDateModified.Text = dm.ToLongDateString() + ", " + dm.ToLongTimeString();

            // Only extensions that extIsImage accepts get a thumbnail; the returned pixel size in
            // s is not used.
            if (f.IsImage)
            {
                System.Windows.Size s;
                img.Source = ImageCacheManager.GetImageFromPath(f.fullname, ImageCacheManager.ImageSize.Thumbnail, out s);
            }
        }
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            if (t != null)
            {
                if (t.IsAlive)
                {
                    // Aborting raises ThreadAbortException inside run, where the catch closes the
                    // file stream without touching the UI.
                    t.Abort();
                }
            }
            Close();
        }

        public event Action Close;

        /// <summary>
        /// Thread entry point; o is the file path string passed by btnHash_Click. It builds all
        /// three hashes in one pass, so the file is read only once.
        /// </summary>
        public void run(object o)
        {
            FileStream file = null;
            try
            {
                file = File.OpenRead(o as string);

                // Define variables for reading the stream
                int currentBlockSize = -1;
                // One 8192-byte buffer is reused for every block.
                byte[] data = new byte[8192];
                long bytesRead = 0;
                long fileLength = file.Length;

                int pct = 0; int oldpct = 0;

                SHA1 mySha1 = SHA1.Create(); SHA256 mySha256 = SHA256.Create(); MD5 myMd5 = MD5.Create();
                // Read the stream in blocks and update the hash value.
                while (currentBlockSize != 0)
                {
                    // Read returns 0 at end of file. That pass transforms zero bytes, and the loop
                    // then exits.
                    currentBlockSize = file.Read(data, 0, 8192);

                    mySha1.TransformBlock(data, 0, currentBlockSize, null, 0);
                    mySha256.TransformBlock(data, 0, currentBlockSize, null, 0);
                    myMd5.TransformBlock(data, 0, currentBlockSize, null, 0);
                    bytesRead += currentBlockSize;
                    // Whole percent read; for example, 4096 of 16384 bytes gives 25.
                    pct = (int)(((double)bytesRead / (double)fileLength) * 100);
                    // The UI is updated only when the whole percent changes, not once per block.
                    if (oldpct != pct)
                    {
                        // Invoke blocks the worker until the UI thread has applied the value.
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            this.pb.Value = pct;
                        }));
                        oldpct = pct;
                    }
                }
                file.Close();

                // The file stream is at its end, complete the hash value calculation
                byte[] resultSha1 = null; byte[] resultSha256 = null; byte[] resultMd5 = null;
                // A zero-length final block completes each hash. Hash is read only after this
                // step.
                mySha1.TransformFinalBlock(data, 0, 0); mySha256.TransformFinalBlock(data, 0, 0); myMd5.TransformFinalBlock(data, 0, 0);

                resultSha1 = mySha1.Hash; resultSha256 = mySha256.Hash; resultMd5 = myMd5.Hash;
                // Convert the result to string
                // MSDN documentation: The hexadecimal string representation of the elements in value
                string sSha1 = BitConverter.ToString(resultSha1);
                string sSha256 = BitConverter.ToString(resultSha256);
                string sMd5 = BitConverter.ToString(resultMd5);

                // BitConverter yields pairs joined by dashes, such as "AB-CD"; removing the dashes
                // leaves one continuous uppercase hex string.
                sSha1 = sSha1.Replace("-", "");
                sSha256 = sSha256.Replace("-", "");
                sMd5 = sMd5.Replace("-", "");

                // A single UI-thread call shows all three results and their copy links, hides the
                // progress bar and re-enables the button.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.pb.Visibility = Visibility.Collapsed;
                    this.tbSHA1.Text = sSha1;
                    this.tbSHA256.Text = sSha256;
                    this.tbMD5.Text = sMd5;
                    this.hpMD5Text.Visibility = Visibility.Visible;
                    this.hpSHA1Text.Visibility = Visibility.Visible;
                    this.hpSHA256Text.Visibility = Visibility.Visible;
                    this.tbMD5Parent.Visibility = Visibility.Visible;
                    this.tbSHA1Parent.Visibility = Visibility.Visible;
                    this.tbSHA256Parent.Visibility = Visibility.Visible;
                    btnHash.IsEnabled = true;
                }));
            }
            catch (ThreadAbortException)
            {
                // On abort, only the stream is closed; the control is being closed, so the UI is
                // left as it is.
                if (file != null) file.Close();
            }
            catch (Exception)
            {
                // A file that cannot be read gives no hashes; the button is enabled again.
                if (file != null) file.Close();
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.pb.Visibility = Visibility.Collapsed;
                    btnHash.IsEnabled = true;
                }));
            }
        }
        /// <summary>
        /// Hides any previous results and disables the button so that a second thread cannot start
        /// while one runs; run re-enables it when it finishes or fails.
        /// </summary>
        private void btnHash_Click(object sender, RoutedEventArgs e)
        {
            // hide hyperlink and values
            this.tbMD5Parent.Visibility = Visibility.Collapsed;
            
            this.tbSHA1Parent.Visibility = Visibility.Collapsed;

            this.tbSHA256Parent.Visibility = Visibility.Collapsed;

            FSFile f = this.DataContext as FSFile;
            
            // show progressbar and compute hashes
            pb.Visibility = Visibility.Visible;
            
            t = new Thread(run);
            // A background thread does not keep the process alive on exit.
            t.IsBackground = true;
            btnHash.IsEnabled = false;
            t.Start(f.fullname);
        }


        /// <summary>
        /// The sender's identity chooses which textbox is copied; a sender that is not one of the
        /// four links returns before anything is copied. The message then puts a label in place of
        /// %text% and appends the copied value.
        /// </summary>
        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            string text = "";
            if (sender == hpMD5)
                text = tbMD5.Text;
            else if (sender == hpSHA1)
                text = tbSHA1.Text;
            else if (sender == hpSHA256)
                text = tbSHA256.Text;
            else if (sender == hpName)
                text = tbName.Text;
            else
                return;
            Utils.copyToClipboard(text);

            string msg = "";

            if (sender == hpMD5)
                msg = UI.getText("TEXTCOPIED").Replace("%text%","MD5")+"\r\n"+text;
            else if (sender == hpSHA1)
                msg = UI.getText("TEXTCOPIED").Replace("%text%", "SHA1") + "\r\n" + text;
            else if (sender == hpSHA256)
                msg = UI.getText("TEXTCOPIED").Replace("%text%", "SHA256") + "\r\n" + text;
            else if (sender == hpName)
                msg = UI.getText("TEXTCOPIED").Replace("%text%", "File name") + "\r\n" + text;
            System.Windows.MessageBox.Show(msg, "", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        private void btnOpenProperties_Click(object sender, RoutedEventArgs e)
        {
            string filepath = (this.DataContext as FSFile).fullname;
            // Opens the platform's own properties dialog for the same file path.
            Dialogs.NativePropertiesDialog.Open(filepath);
        }
    }

}
