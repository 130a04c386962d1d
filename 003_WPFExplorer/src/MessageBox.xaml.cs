/*
 * Hosts a message control whose close button raises the Close event, leaving subscribers to remove
 * or hide it.
 */
namespace WPFExplorer {
    using System;
    using System.Windows;
    using System.Windows.Controls;

    public partial class MessageBox : UserControl {

        public MessageBox()
        {
            this.InitializeComponent();
        }

        void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public event Action Close;
    }
}
