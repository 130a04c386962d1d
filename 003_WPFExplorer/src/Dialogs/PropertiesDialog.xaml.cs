/*
 * A small dialog that raises Close and opens the native properties sheet for the folder it is
 * bound to.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace WPFExplorer.Dialogs
{
	public partial class PropertiesDialog : UserControl
	{
		public PropertiesDialog()
		{
			this.InitializeComponent();
		}
		
		private void btnClose_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}
		 
		public event Action Close;
		 
		private void btnOpenProperties_Click(object sender, RoutedEventArgs e)
		{
			// The DataContext must be an FSFolder.
			NativePropertiesDialog.Open((this.DataContext as FSFolder).fullname);
		}
	}
}
