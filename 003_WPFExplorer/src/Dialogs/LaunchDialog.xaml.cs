/*
 * Offers Open, Open With and Close buttons and raises the matching events. Open With is hidden for
 * executables.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace WPFExplorer.Dialogs
{
	public partial class LaunchDialog : UserControl
	{
		public LaunchDialog(bool isExe)
		{
			this.InitializeComponent();

			btnClose.Content = UI.getText("CLOSE");
			btnOpen.Content = UI.getText("OPEN");

			if (isExe)
			{
				btnOpenWith.Visibility = Visibility.Collapsed;
			}
			else
			{
				btnOpenWith.Content = UI.getText("OPENWITH");
			}
			
		}

		private void btnClose_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		public event Action Close;
		public event Action Open;
		public event Action OpenWith;

		/// <summary>
		/// Shared by both open buttons. The sender picks Open or OpenWith, and Close is raised
		/// after either.
		/// </summary>
		private void btnOpen_Click(object sender, RoutedEventArgs e)
		{
			if (sender == btnOpen)
			{
				Open();
			}
			else
			{
				OpenWith();
			}
			Close();
		}
	}
}
