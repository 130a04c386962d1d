/*
 * Asks the user to confirm deletion of the current tab's selected items, using localized text.
 * When they confirm, it locks its controls, passes the permanent or recycle-bin choice to
 * MainWindow.deleteSelectedItems, and raises Close.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using WPFExplorer;

namespace WPFExplorer.Dialogs
{
	public partial class DeleteDialog : UserControl
	{
		public DeleteDialog()
		{
			this.InitializeComponent();

			tbTitle.Text = UI.getText("DELETE").ToUpper();
			btnDelete.Content = UI.getText("DELETE");
			btnClose.Content = UI.getText("CANCEL");
			rbDeletePermanently.Content = UI.getText("DELETEPERMANENTLY");
			rbRecycleBin.Content = UI.getText("SENDTORECYCLEBIN");

			var items = MainWindow.instance.currentTabLbFiles.SelectedItems;

			// One item names the file or folder in the message. Any other count puts the number of
			// items into the text.
			if (items.Count == 1)
			{
				if (items[0] is FSFile) tbMsg.Text = UI.getText("DELETECONFIRMATIONFILE").Replace("%filename%", (items[0] as FSFile).FName);
				else if (items[0] is FSFolder) tbMsg.Text = UI.getText("DELETECONFIRMATIONFOLDER").Replace("%filename%", (items[0] as FSFolder).FName);
			}
			else
			{
				tbMsg.Text = UI.getText("DELETECONFIRMATIONITEMS").Replace("%nbitems%", items.Count + "");
			}

			// Sending to the recycle bin is the default choice.
			rbRecycleBin.IsChecked = true;
		}

		private void btnClose_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		public event Action Close;

		private void btnDelete_Click(object sender, RoutedEventArgs e)
		{
			bool permanent = rbDeletePermanently.IsChecked.Value;
			// Controls are disabled before the delete call so that nothing can be clicked while it
			// runs.
			btnClose.IsEnabled = false;
			btnDelete.IsEnabled = false;
			rbDeletePermanently.IsEnabled = false;
			rbRecycleBin.IsEnabled = false;
			MainWindow.instance.deleteSelectedItems(permanent);
			Close();
		}
	}
}
