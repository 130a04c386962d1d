using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WPFExplorer
{
    /// <summary>
    /// Toolbar button showing an icon above its text; the icon is swapped by code when the colours
    /// switch between light and dark, and set from XAML as icon="images/….png".
    /// </summary>
    public class ToolbarButton : Button
    {
        public static readonly DependencyProperty iconProperty = DependencyProperty.Register("icon", typeof(ImageSource), typeof(ToolbarButton), new PropertyMetadata(null));

        public ImageSource icon
        {
            get { return (ImageSource)GetValue(iconProperty); }
            set { SetValue(iconProperty, value); }
        }
    }
}
