/*
 * Holds what one tab strip entry shows; each setter stores its value, then raises PropertyChanged
 * with that property's name so bound views refresh.
 */
using System.ComponentModel;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WPFExplorer
{
    /// <summary>
    /// One entry of the tab strip (lbTabButtons); its template binds these properties, so every
    /// change is announced through PropertyChanged.
    /// </summary>
    public class TabButton : INotifyPropertyChanged
    {
        private string tabTitle;
        private int tabWidth;
        private BitmapImage imgCloseBtn;
        private Brush foregroundColor;

        public event PropertyChangedEventHandler PropertyChanged;

        public string TabTitle
        {
            get { return tabTitle; }
            // The string passed must match the property name exactly, or bindings to it never
            // update; a change is raised even when the new value equals the old one.
            set { tabTitle = value; NotifyPropertyChanged("TabTitle"); }
        }

        public int TabWidth
        {
            get { return tabWidth; }
            set { tabWidth = value; NotifyPropertyChanged("TabWidth"); }
        }

        public BitmapImage ImgCloseBtn
        {
            get { return imgCloseBtn; }
            set { imgCloseBtn = value; NotifyPropertyChanged("ImgCloseBtn"); }
        }

        public Brush ForegroundColor
        {
            get { return foregroundColor; }
            set { foregroundColor = value; NotifyPropertyChanged("ForegroundColor"); }
        }

        private void NotifyPropertyChanged(string name)
        {
            // With no subscribers nothing is raised, but the setter has already stored the value.
            if (PropertyChanged != null)
                PropertyChanged.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
