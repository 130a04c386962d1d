/*
 * A user control that asks for a new folder name, checks it, and creates the folder through the
 * navigator in fs. Every text change reruns validate. It shows a warning and enables OK only for a
 * non-empty name that has none of the characters Path.GetInvalidFileNameChars reports and that is
 * not already a folder in fs.CurrentPath. OK or Enter calls createFolder. Success raises Close, so
 * the host must subscribe to it. Failure leaves the dialog open with a warning.
 */
using System;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WPFExplorer;

namespace WPFExplorer
{
    /// <summary>
    /// Logique d'interaction pour CreateFolderDialog.xaml
    /// </summary>
    public partial class CreateFolderDialog : UserControl
    {
        /// <summary>
        /// Supplies CurrentPath and CreateFolder. validate reads it as soon as a non-empty name
        /// passes the character check, so it must be assigned before the user types.
        /// </summary>
        public FSNavigator fs=null;
        public event Action Close;
        /// <summary>
        /// Characters forbidden in file names; validate tests each typed character against this
        /// array.
        /// </summary>
        private readonly char[] invalid = Path.GetInvalidFileNameChars();

        #region consructor and close stuff
        public CreateFolderDialog()
        {
            InitializeComponent();
            
            tbTitle.Text = UI.getText("FOLDERCREATION").ToUpper();
            lbName.Text = UI.getText("NAME");
            btnClose.Content = UI.getText("CANCEL");
            btnOK.Content = UI.getText("OK");

            // With the box empty, the length check makes valid false, so the Directory.Exists
            // branch is skipped and fs may still be null at this point; OK starts disabled.
            validate();
        }
        public void focusDefault()
        {
            tbName.Focus();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            createFolder();
        }
        #endregion
        /// <summary>
        /// Passes the raw textbox text to fs.CreateFolder. A true result closes the dialog; false
        /// keeps it open and shows a warning instead.
        /// </summary>
        private void createFolder()
        {
            if (this.fs.CreateFolder(tbName.Text))
            {
                Close();
            }
            else
            {
                tbWarning.Text = UI.getText("UNABLETOCREATEFOLDER");
            }
        }
        /// <summary>
        /// checks the folder name for invalid things
        /// </summary>
        private void validate()
        {
            string name = tbName.Text;
            bool valid = true;

            // Cleared first so that a warning about earlier text does not outlive the change that
            // fixed it.
            this.tbWarning.Text = "";
            // Stops at the first forbidden character, so only that one is named; typing "a?b"
            // reports "?".
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (invalid.Contains(c))
                {
                    valid = false;
                    tbWarning.Text = UI.getText("FILENAMEFORBIDDENCHARFOLDER") + " " + c.ToString();
                    break;
                }
            }
            if (name.Length == 0) valid = false;
            // The existence check runs only for a name that already passed both earlier checks.
            // The lookup below swaps the typed name for the stored directory name, so the warning
            // shows the name as it exists on disk.
            if (valid && Directory.Exists(fs.CurrentPath + "\\" + name))
            {
                valid = false;
                // try get the real name
                try
                {
                    DirectoryInfo dir = new DirectoryInfo(this.fs.CurrentPath);
                    // The name is used as the search pattern and the first match's Name is taken;
                    // any exception is swallowed and the warning keeps the typed name.
                    name = dir.EnumerateDirectories(name, SearchOption.TopDirectoryOnly).First().Name;
                }
                catch (Exception) { }
                tbWarning.Text = UI.getText("FOLDERALREADYEXISTS").Replace("%foldername%", name);
            }
            
            // The enabled state is the only gate on creation, since the Enter handler also tests
            // it before calling createFolder.
            this.btnOK.IsEnabled = valid;
        }

        #region TF keyboard stuff
        private void tbName_KeyDown(object sender, KeyEventArgs e)
        {
            //simulates the OK button when the user presses enter, only while OK is enabled
            if (e.Key == Key.Return && btnOK.IsEnabled)
            {
                createFolder();
            }
        }
        private void tbName_TextChanged(object sender, TextChangedEventArgs e)
        {
            validate();
        }
        #endregion

        /// <summary>
        /// Starts TabTip.exe only if it exists under Program Files\Common Files\microsoft
        /// shared\ink. Then it sets the To value of the first DoubleAnimation in the "sb"
        /// storyboard of mainSP to the main window's height and begins that storyboard.
        /// </summary>
        public void DisplayTouchKeyboard()
        {
            string tabTip = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\Common Files\\microsoft shared\\ink\\TabTip.exe";
            if (File.Exists(tabTip))
            {
                System.Diagnostics.Process.Start(tabTip);
            }
            System.Windows.Media.Animation.Storyboard sbTouchKeyboard = mainSP.Resources["sb"] as System.Windows.Media.Animation.Storyboard;
            (sbTouchKeyboard.Children[0] as System.Windows.Media.Animation.DoubleAnimation).To = MainWindow.instance.Height;
            sbTouchKeyboard.Begin();
        }
        /// <summary>
        /// Touch and stylus releases on the name box both lead to the same keyboard display.
        /// </summary>
        private void tbName_TouchUp_1(object sender, TouchEventArgs e)
        {
            DisplayTouchKeyboard();
        }

        private void tbName_StylusUp_1(object sender, StylusEventArgs e)
        {
            DisplayTouchKeyboard();
        }
    }
}
