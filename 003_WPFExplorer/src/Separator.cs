/*
 * A separator item that takes its alignment, pixel snapping and line thickness from
 * MainWindow.instance when it is constructed. It recomputes its text colour on every read.
 */
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows;

namespace WPFExplorer
{
    public class Separator
    {
        public int nbItems = 0;
        public double totalItemsWidth = 0;
        public double thickness { get; set; }
        public string header { get; set; }
        public bool snaptopixel
        {
            get;set;
        }
        public SolidColorBrush TextColor
        {
            get
            {
                // isWhite is nullable; null counts as not white and gives white text.
                if (MainWindow.instance.isWhite.GetValueOrDefault() == true)
                    return new SolidColorBrush(Colors.Black);
                else
                return new SolidColorBrush(Colors.White);
            }
        }
        public VerticalAlignment vAlign { get; set; }
        public Separator()
        {
            vAlign = MainWindow.instance.verticalScrolling ? VerticalAlignment.Top : VerticalAlignment.Bottom;
            snaptopixel = MainWindow.instance.dpi > 1 ? true : false;
            // Thickness is one over dpi, with 0.005 added when below 1. For example, dpi 1.5 gives
            // about 0.667 + 0.005 = 0.672, while dpi 1 stays at 1.
            thickness = 1/MainWindow.instance.dpi;
            if (thickness < 1)
                thickness += .005;
        }
    }
}
