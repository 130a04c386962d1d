/*
 * Holds navigation UI state as dependency properties, so bindings update whenever a setter runs.
 * It carries two brushes, for the bottom area and the background, and four flags telling whether
 * going up, back, forward or to My Computer is currently possible.
 */
using System.Windows;
using System.Windows.Media;

namespace WPFExplorer
{
    public class UIFSNavigator : DependencyObject
    {
        /// <summary>
        /// Registered with no metadata, so the value is null until a brush is set.
        /// </summary>
        public static readonly DependencyProperty BottomColorProperty = DependencyProperty.Register("BottomColor", typeof(Brush), typeof(UIFSNavigator), null);

        public Brush BottomColor
        {
            get { return (Brush)GetValue(BottomColorProperty); }
            set { SetValue(BottomColorProperty, value); }
        }

        /// <summary>
        /// The default black brush is created once at registration and is the value every instance
        /// reports until BackgroundColor is set.
        /// </summary>
        public static readonly DependencyProperty BackgroundColorProperty = DependencyProperty.Register("BackgroundColor", typeof(SolidColorBrush), typeof(UIFSNavigator), new PropertyMetadata(new SolidColorBrush(Colors.Black)));

        public SolidColorBrush BackgroundColor
        {
            get { return (SolidColorBrush)GetValue(BackgroundColorProperty); }
            set { SetValue(BackgroundColorProperty, value); }
        }

        /// <summary>
        /// Registered with no metadata, so the flag reads false until set; the same holds for the
        /// other three navigation flags.
        /// </summary>
        public static readonly DependencyProperty CanGoUpProperty = DependencyProperty.Register("CanGoUp", typeof(bool), typeof(UIFSNavigator), null);

        public bool CanGoUp
        {
            get
            {
                return (bool)GetValue(CanGoUpProperty);
            }
            set
            {
                SetValue(CanGoUpProperty, value);
            }
        }

        public static readonly DependencyProperty CanGoBackProperty = DependencyProperty.Register("CanGoBack", typeof(bool), typeof(UIFSNavigator), null);

        public bool CanGoBack
        {
            get
            {
                return (bool)GetValue(CanGoBackProperty);
            }
            set
            {
                SetValue(CanGoBackProperty, value);
            }
        }

        public static readonly DependencyProperty CanGoForwardProperty = DependencyProperty.Register("CanGoForward", typeof(bool), typeof(UIFSNavigator), null);

        public bool CanGoForward
        {
            get
            {
                return (bool)GetValue(CanGoForwardProperty);
            }
            set
            {
                SetValue(CanGoForwardProperty, value);
            }
        }

        public static readonly DependencyProperty CanGoToMyComputerProperty = DependencyProperty.Register("CanGoToMyComputer", typeof(bool), typeof(UIFSNavigator), null);

        public bool CanGoToMyComputer
        {
            get
            {
                return (bool)GetValue(CanGoToMyComputerProperty);
            }
            set
            {
                SetValue(CanGoToMyComputerProperty, value);
            }
        }
    }
}
