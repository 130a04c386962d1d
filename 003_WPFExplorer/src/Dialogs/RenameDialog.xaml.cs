/*
 * Renames the single selected entry. The name without its extension is preselected, and each edit
 * is validated. The rename goes through FileOperation, after which the tab is refreshed and the
 * dialog closes. A touch or stylus tap shows the on-screen keyboard.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using NativeOp;
using WPFExplorer;

namespace WPFExplorer.Dialogs
{
	public partial class RenameDialog : UserControl
	{
		public RenameDialog()
		{
			this.InitializeComponent();

			tbTitle.Text = UI.getText("RENAME").ToUpper();
			lbCurrentName.Text = UI.getText("CURRENTNAME");
			lbRenameAs.Text = UI.getText("RENAMEAS");
			btnClose.Content = UI.getText("CANCEL");
			btnRename.Content = UI.getText("RENAME");

			var items = MainWindow.instance.currentTabLbFiles.SelectedItems;
			if (items.Count == 1)
			{
				entry = (items[0] as FileSystemEntry);
				tbOldName.Text = entry.FName;
				tbNewName.Text = entry.FName;

				// For "report.txt", lastDot is 6, so "report" is selected. A name with no dot is
				// selected in full.
				int lastDot = entry.FName.LastIndexOf('.');
				if (lastDot == -1) lastDot = entry.FName.Length;
				tbNewName.Select(0, lastDot);
			}
			else if (items.Count > 1)
			{
				// With several items, entry stays null, so rename does nothing.
				tbOldName.Text = "(multiple items)";
			}
		}

		public void focusDefault()
		{
			tbNewName.Focus();
		}

		private void btnClose_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		public event Action Close;

		private void btnRename_Click(object sender, RoutedEventArgs e)
		{
			rename();
		}

		public void rename()
		{
			if (entry != null)
			{
				btnRename.IsEnabled = false;
				btnClose.IsEnabled = false;
				tbNewName.IsEnabled = false;

				try
				{
					using (var fo = new FileOperation())
					{
						fo.RenameItem(entry.fullname, tbNewName.Text);
						fo.PerformOperations();
					}
				}
				catch (Exception ex)
				{
					// After an error the dialog still refreshes and closes.
					System.Windows.MessageBox.Show(ex.Message);
				}

				MainWindow.instance.currentTabFS.refresh();
				Close();
			}
		}

		private void tbNewName_KeyDown(object sender, KeyEventArgs e)
		{
			if(e.Key == Key.Return)
			{
				// Return only renames when validation has enabled the button.
				if (btnRename.IsEnabled) rename();
				e.Handled = true;
			}
		}

		FileSystemEntry entry;

		readonly char[] invalid = Path.GetInvalidFileNameChars();
		 
		/// <summary>
		/// Reports the first forbidden character it finds. An empty or unchanged name disables the
		/// rename button without a message.
		/// </summary>
		private void validate()
		{
			string text = tbNewName.Text;
			bool valid = true;

			tbWarning.Text = "";

			for (int i = 0; i < text.Length; i++)
			{
				char c = text[i];
				if (invalid.Contains(c))
				{
					valid = false;
					tbWarning.Text = UI.getText("FILENAMEFORBIDDENCHAR") + " " + c;
					break;
				}
			}

			if (text.Length == 0 || text == tbOldName.Text)
			{
				valid = false;
			}

			btnRename.IsEnabled = valid;
		}

		private void tbNewName_TextChanged(object sender, TextChangedEventArgs e)
		{
			validate();
		}

		private void tbNewName_TouchUp_1(object sender, TouchEventArgs e)
		{
			DisplayTouchKeyboard();
		}

		private void tbNewName_StylusUp_1(object sender, StylusEventArgs e)
		{
			DisplayTouchKeyboard();
		}

		public void DisplayTouchKeyboard()
		{
			// The keyboard program starts only if it exists, but the storyboard runs either way,
			// with its first animation's target set to the window height.
			string tabTipPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
					+ "\\Common Files\\microsoft shared\\ink\\TabTip.exe";
			if (File.Exists(tabTipPath))
			{
				System.Diagnostics.Process.Start(tabTipPath);
			}
			Storyboard sb = mainSP.Resources["sb"] as Storyboard;
			(sb.Children[0] as DoubleAnimation).To = MainWindow.instance.Height;
			sb.Begin();
		}
	}
}
