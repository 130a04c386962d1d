/*
 * Builds a popup menu on a transparent Canvas layer added to the window's mainContainer and
 * anchors it to a given element, either below it or above it. show must run before AddItem,
 * because it creates the StackPanel that items go into. Clicking the layer outside the menu, or
 * clicking any item, removes the layer.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace WPFExplorer
{
    class FMenu
    {
        MainWindow instance;
        Canvas layer;
        StackPanel sp;
        public FMenu(MainWindow instance)
        {
            this.instance=instance;
        }

        public void show(UIElement element, bool below)
        {
            layer = new Canvas();
            instance.mainContainer.Children.Add(layer);

            sp = new StackPanel();
            sp.Orientation = Orientation.Vertical;
            sp.Background = new SolidColorBrush(Colors.White);

            // The element's top-left corner in window coordinates; topMargin is its bottom edge,
            // and bottomMargin is the distance from its top to the window's bottom.
            Point relativePoint = element.TransformToAncestor(instance).Transform(new Point(0, 0));
            double relX = relativePoint.X;
            double bottomMargin = instance.Height - relativePoint.Y;
            double topMargin = relativePoint.Y + element.RenderSize.Height;
            // A transparent background, unlike none, lets clicks on empty parts of the layer reach
            // layer_MouseDown.
            layer.Background = new SolidColorBrush(Colors.Transparent);
            layer.MouseDown += new MouseButtonEventHandler(layer_MouseDown);
            Border b = new Border();
            b.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF3E8EE5"));
            b.BorderThickness = new Thickness(2);
            b.Child = sp;
            layer.Children.Add(b);

            Canvas.SetLeft(b, relX);
            if (below)
                Canvas.SetTop(b, topMargin);
            else
                Canvas.SetBottom(b, bottomMargin);
        }

        void layer_MouseDown(object sender, MouseButtonEventArgs e)
        {
            close();
        }

        public void AddItem(string text, Action command)
        {
            Button button = new Button();
            button.Style = Application.Current.FindResource("mnuButton") as Style;
            button.Content = text;
            button.Background = new SolidColorBrush(Colors.White);
            // The menu closes before the command runs.
            button.Click += (object sender, RoutedEventArgs e) => {
                close();
                command();
            };
            sp.Children.Add(button);
        }

        /// <summary>
        /// Removing the layer also discards the menu, so a later show builds a new one.
        /// </summary>
        public void close()
        {
            instance.mainContainer.Children.Remove(layer);
        }
    }
}
