/*
 * Four one-way WPF binding converters. A positive int, a non-null value or true becomes Visible,
 * and anything else becomes Collapsed. A Size becomes "WxH" text. Each ConvertBack returns null,
 * so none of them converts back.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;

namespace WPFExplorer
{
    public class NumToVisibilityConverter:IValueConverter
    {
        object IValueConverter.Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The value must be a boxed int, or the cast throws; zero and negative counts both
            // collapse.
            if ((int)value > 0)
                return Visibility.Visible;
            return Visibility.Collapsed;
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
    public class SizeToStringConverter : IValueConverter
    {
        object IValueConverter.Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            Size s = (Size)value;
            // A zero width counts as no size and gives "". Both sides are truncated, so 1920.7 by
            // 1080 gives "1920x1080".
            if (s.Width != 0)
                return ((int)s.Width).ToString() + "x" + ((int)s.Height).ToString();
            return "";
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
    public class NullToVisibilityConverter:IValueConverter
    {
        object IValueConverter.Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value != null)
                return Visibility.Visible;
            return Visibility.Collapsed;
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
    public class BoolToVisibilityConverter: IValueConverter
    {
        object IValueConverter.Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The value must be a boxed bool; false collapses.
            if ((bool)value == true)
                return Visibility.Visible;
            return Visibility.Collapsed;
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
