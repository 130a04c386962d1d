/*
 * A ListBox that drives keyboard navigation and scrolling for the MetroWrapPanel found in its
 * visual tree. The panel lays items out in groups: a group's header sits at startIndex, and its
 * itemsCount items sit at startIndex+1 through startIndex+itemsCount. Arrow keys go through
 * SendKey to MoveCurrentTo, which hands off to MoveCurrentToV when the panel scrolls vertically.
 * Each move computes a new index, scrolls it into view with ScrollToItem, and then selects it. A
 * scroll requested before the panel has built its groups is kept in pendingItemScroll and retried
 * on each panel layout update.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WPFExplorer.CustomPanels;

namespace WPFExplorer
{
    public class MetroListBox : ListBox
    {
        public MetroListBox()
        {
            // The panel is looked up only when Loaded fires, because before then the template's
            // visual tree does not exist.
            Loaded += MetroListBox_Loaded;
        }

        void MetroListBox_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded comes again after each unload, so the handler is removed before it is added.
            panel.LayoutUpdated -= Panel_LayoutUpdated;
            panel.LayoutUpdated += Panel_LayoutUpdated;
        }

        /// <summary>
        /// -1 means no scroll is waiting; otherwise it holds the item index to retry.
        /// </summary>
        private int pendingItemScroll = -1;

        void Panel_LayoutUpdated(object sender, EventArgs e)
        {
            // ScrollToItem clears the pending value first and sets it again only if the panel
            // still has no groups, so the retry repeats until layout produces groups.
            if (pendingItemScroll != -1)
                ScrollToItem(pendingItemScroll);
        }

        private ScrollViewer _scrollviewer;
        public ScrollViewer scrollViewer
        {
            get
            {
                // Takes the first visual child as the ScrollViewer. If that child is something
                // else the result is null, and the lookup is tried again on the next access.
                if (_scrollviewer == null)
                {
                    _scrollviewer = VisualTreeHelper.GetChild(this, 0) as ScrollViewer;
                }
                return _scrollviewer;
            }
        }

        private MetroWrapPanel _panel;

        /// <summary>
        /// Depth-first search that returns the first MetroWrapPanel in child order, or null if
        /// there is none.
        /// </summary>
        private MetroWrapPanel GetChildPanel(DependencyObject v)
        {
            MetroWrapPanel result = null;
            for (int i = 0, count = VisualTreeHelper.GetChildrenCount(v); i < count;i++ )
            {
                var child = VisualTreeHelper.GetChild(v, i);
                if (child is MetroWrapPanel)
                {
                    result = child as MetroWrapPanel;
                    break;
                }
                else
                {
                    child = GetChildPanel(child);
                    if (child is MetroWrapPanel)
                    {
                        result = child as MetroWrapPanel;
                        break;
                    }
                }
            }
            return result;
        }

        public MetroWrapPanel panel
        {
            get
            {
                // Cached once found; while the search returns null it is repeated on every access.
                if (_panel == null)
                {
                    _panel = GetChildPanel(this);
                }
                return _panel;
            }
        }
        
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // While MainWindow.instance.pnlHost holds a child, key presses are neither handled
            // here nor passed to the base ListBox.
            if (MainWindow.instance.pnlHost.Child != null)
                return;
            // Arrow keys are marked handled so the base ListBox's own arrow navigation does not
            // also run. Other keys go to the base class.
            if (SendKey(e))
                e.Handled = true;
            else
                base.OnKeyDown(e);
        }

        /// <summary>
        /// Selects the first FileSystemEntry or FSDrive whose fullname matches exactly. Other item
        /// types are skipped, and if nothing matches the selection is left unchanged.
        /// </summary>
        public void SelectItemFromFullname(String fullname)
        {
            for (int i = 0; i < Items.Count; i++)
            {
                if (Items[i] is FileSystemEntry)
                {
                    if ((Items[i] as FileSystemEntry).fullname == fullname)
                    {
                        SelectedItem = Items[i];
                        break;
                    }
                }
                else if (Items[i] is FSDrive)
                {
                    if ((Items[i] as FSDrive).fullname == fullname)
                    {
                        SelectedItem = Items[i];
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns null unless exactly one item is selected and it is an FSFolder, FSFile or
        /// FSDrive.
        /// </summary>
        public string GetSelectedItemFullname()
        {
            string selected = null;
            if (SelectedItems.Count == 1)
            {
                if(SelectedItems[0] is FSFolder)
                {
                    selected = ((FSFolder)SelectedItems[0]).fullname;
                }
                else if (SelectedItems[0] is FSFile)
                {
                    selected = ((FSFile)SelectedItems[0]).fullname;
                }
                else if (SelectedItems[0] is FSDrive)
                {
                    selected = ((FSDrive)SelectedItems[0]).fullname;
                }
            }
            return selected;
        }

        /// <summary>
        /// Items are matched by reference; an item not in the list causes no scroll.
        /// </summary>
        public void ScrollToItem(object item)
        {
            int index = -1;
            for (int i = 0; i < Items.Count; i++)
            {
                if (Items[i] == item)
                {
                    index = i;
                    break;
                }
            }
            if (index != -1)
            {
                ScrollToItem(index);
            }
        }

        public void ScrollToItem(int i)
        {
            try
            {
                //i: selected item index
                pendingItemScroll = -1;
                MetroWrapPanel.Group groupToScroll = null;

                if (panel.groups.Count == 0)
                {
                    pendingItemScroll = i;
                    return;
                }

                foreach (var g in panel.groups)
                {
                    // The strict < leaves out the header index. For example, with startIndex 5 and
                    // itemsCount 3, only indexes 6, 7 and 8 match. For a header index, or an index
                    // in no group, groupToScroll stays null; the later dereference then throws and
                    // the catch ends the call without scrolling.
                    if (g.startIndex < i && i <= g.startIndex + g.itemsCount)
                    {
                        groupToScroll = g;
                        break;
                    }
                }

                if (panel.verticalScrolling)
                {
                    // Turns the list index into a zero-based position inside the group.
                    i -= groupToScroll.startIndex + 1;

                    //vertical ScrollToItem
                    int itemsPerRow = panel.itemsPerRow, itemHeight = panel.itemHeight;
                    // In vertical mode posXstart is used as the group's vertical start, so groupY
                    // is how far the viewport top lies inside the group.
                    double groupY = scrollViewer.VerticalOffset - groupToScroll.posXstart; int containerViewHeight = (int)this.ActualHeight;
                    // minRow is the first row whose top is in view, and maxRow the last row that
                    // fits entirely. For example, with itemHeight 100, groupY 250 and a height of
                    // 600, minRow is 3 and maxRow is 7.
                    int minRow = (int)(groupY / itemHeight + ((groupY % itemHeight > 0) ? 1 : 0));
                    int maxRow = (int)((groupY + containerViewHeight) / itemHeight) - 1;
                    int myRow = i / itemsPerRow;
                    int myrowY = myRow * itemHeight;
                    int ydest = 0;
                    // A row above the view is aligned with the top edge, and a row below the view
                    // with the bottom edge. A row already in view causes no scroll.
                    if (myRow < minRow)
                    {
                        ydest = groupToScroll.posXstart + myrowY;
                    }
                    else if (myRow > maxRow)
                    {
                        ydest = groupToScroll.posXstart + myrowY - ((int)this.ActualHeight - itemHeight);
                    }
                    else
                        return;
                    // panel.margin is added only in vertical mode.
                    scrollViewer.ScrollToVerticalOffset(ydest + panel.margin);
                    return;
                }

                i -= groupToScroll.startIndex + 1;

                //ScrollToItem
                int itemsPerColumn = panel.itemsPerColumn, itemWidth = panel.itemWidth;
                // The horizontal layout fills columns of itemsPerColumn items, so the same
                // visibility test is done with columns and widths.
                double groupX = scrollViewer.HorizontalOffset - groupToScroll.posXstart, containerViewWidth = (int)this.ActualWidth;
                int minColumn = (int)(groupX / itemWidth + ((groupX % itemWidth > 0) ? 1 : 0));
                int maxColumn = (int)((groupX + containerViewWidth) / itemWidth) - 1;
                int myColumn = i / itemsPerColumn;
                int myColumnX = myColumn * itemWidth;
                int xdest = 0;
                if (myColumn < minColumn)
                {
                    xdest = groupToScroll.posXstart + myColumnX;
                }
                else if (myColumn > maxColumn)
                {
                    xdest = groupToScroll.posXstart + myColumnX - ((int)this.ActualWidth - itemWidth);
                }
                else
                    return;
                scrollViewer.ScrollToHorizontalOffset(xdest);
            }
            catch (Exception)
            {
            }
        }

        public enum Direction
        {
            Right, Left, Top, Bottom
        }

        /// <summary>
        /// Returns true for all four arrow keys even when no move is possible, so those keys are
        /// always consumed.
        /// </summary>
        public bool SendKey(KeyEventArgs e)
        {
            if (e.Key == Key.Down)
            {
                //item belowe or next item of same group
                MoveCurrentTo(Direction.Bottom);
            }
            else if (e.Key == Key.Up)
            {
                //item above or previous item of same group
                MoveCurrentTo(Direction.Top);
            }
            else if (e.Key == Key.Right)
            {
                //next item
                MoveCurrentTo(Direction.Right);
            }
            else if (e.Key == Key.Left)
            {
                //previous item
                MoveCurrentTo(Direction.Left);
            }
            else
                return false;
            return true;
        }
        
        /// <summary>
        /// Handles the vertical layout, where items fill rows of itemsPerRow. Left and Right step
        /// through the flat item list, while Up and Down move by row within a group and cross into
        /// the neighbouring group at its edge.
        /// </summary>
        public void MoveCurrentToV(Direction direction) //VERTICAL ORIENTATION
        {
            try
            {
                int mSelectedIndex = SelectedIndex;
                int itemsPerRow = panel.itemsPerRow;

                List<MetroWrapPanel.Group> groups = panel.groups;
                MetroWrapPanel.Group myGroup = null, groupP = null, groupN = null;
                int gi = 0;
                // The test uses <=, so a header index counts as part of its group. gi ends up as
                // the position of that group, or as groups.Count if no group matches, in which
                // case myGroup stays null.
                foreach (var g in groups)
                {
                    if (mSelectedIndex >= g.startIndex && mSelectedIndex <= (g.startIndex + g.itemsCount))
                    {
                        myGroup = g;
                        break;
                    }
                    gi++;
                }

                if (direction == Direction.Left || direction == Direction.Right)
                {
                    if (direction == Direction.Left) //Left
                    {
                        if (mSelectedIndex == -1)
                        {
                            return;
                        }
                        mSelectedIndex--;
                        // Only one Separator is skipped. Stepping left from a group's first item
                        // therefore skips its header and lands on the previous group's last item;
                        // for example, from 6 with a header at 5 it goes to 4.
                        if (Items[mSelectedIndex] is Separator)
                            mSelectedIndex--;
                    }
                    else //Right
                    {
                        if (mSelectedIndex == Items.Count - 1)
                        {
                            return;
                        }
                        mSelectedIndex++;
                        if (Items[mSelectedIndex] is Separator)
                            mSelectedIndex++;
                    }
                }
                else
                {
                    if (mSelectedIndex == -1) //nothing selected yet
                    {
                        // The first Up or Down with nothing selected picks index 1, the item just
                        // after the first header.
                        mSelectedIndex = 1;
                    }
                    else
                    {
                        // gi+1 gives the next group, and the following −2 gives the previous one.
                        gi++;
                        if (gi < groups.Count) //if not the latest group
                            groupN = groups[gi]; //next group for precaution
                        gi -= 2;
                        if (gi >= 0)
                            groupP = groups[gi]; //previous group for precaution

                        // For example, with itemsPerRow 4, startIndex 10, itemsCount 10 and index
                        // 17 selected: index is 6, y is 1, x is 2, and rowsCount is 3. Down gives
                        // res = 2*4+2+1 = 11, which is capped to 10, so the selection becomes 20,
                        // the group's last item.
                        int index = (mSelectedIndex - (myGroup.startIndex + 1));
                        int y = index / itemsPerRow;
                        int x = index % itemsPerRow;
                        int rowsCount = (int)Math.Ceiling((double)myGroup.itemsCount / itemsPerRow);
                        if (direction == Direction.Bottom) //next row
                        {
                            if (y >= rowsCount - 1)
                            {
                                if (groupN == null)
                                    return;
                                myGroup = groupN;
                                y = 0;
                                rowsCount = (int)Math.Ceiling((double)myGroup.itemsCount / itemsPerRow);
                                // When the next group has a single row, the column is capped at
                                // the column of its last item. For example, with 2 items and x =
                                // 3, x becomes 1.
                                if (rowsCount == 1) //for the optimization on end of list
                                {
                                    x = Math.Min(x, (myGroup.itemsCount - 1) % itemsPerRow);
                                }
                            }
                            else
                                y++;
                        }
                        else //previous row
                        {
                            if (y == 0)
                            {
                                if (groupP == null)
                                    return;
                                myGroup = groupP;

                                rowsCount = (int)Math.Ceiling((double)myGroup.itemsCount / itemsPerRow);
                                // Moving up into the previous group lands on its last row, with
                                // the column capped at the column of that group's last item.
                                y = rowsCount - 1;
                                x = Math.Min(x, (myGroup.itemsCount - 1) % itemsPerRow);
                            }
                            else
                                y--;
                        }
                        int res = y * itemsPerRow + x + 1;

                        if (res < 1)
                        {
                            return;
                        }
                        // Caps a target that falls past a short last row to the group's last item.
                        if (res >= myGroup.itemsCount)
                        {
                            res = myGroup.itemsCount;
                        }
                        mSelectedIndex = res + myGroup.startIndex;
                    }
                }

                if (mSelectedIndex == -1)
                    return;

                // The target is scrolled into view before it is selected.
                ScrollToItem(mSelectedIndex);

                // Items that are themselves ListBoxItem objects are scrolled to but not selected.
                if (Items[mSelectedIndex] is ListBoxItem)
                    return;
                SelectedIndex = mSelectedIndex;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Handles the horizontal layout, where items fill columns. The roles of the keys are
        /// swapped: Up and Down step through the flat list, while Left and Right move a whole
        /// column. When the panel scrolls vertically, the call is handed to MoveCurrentToV instead.
        /// </summary>
        public void MoveCurrentTo(Direction direction) //HORIZONTAL ORIENTATION
        {
            try
            {
                if (panel.verticalScrolling)
                {
                    MoveCurrentToV(direction);
                    return;
                }

                int mSelectedIndex = SelectedIndex;
                // itemsPerRow here holds the per-column count, so below y counts columns and x is
                // the position within a column.
                int itemsPerRow = panel.itemsPerColumn;

                List<MetroWrapPanel.Group> groups = panel.groups;
                MetroWrapPanel.Group myGroup = null, groupP = null, groupN = null;
                int gi = 0;
                foreach (var g in groups)
                {
                    if (mSelectedIndex >= g.startIndex && mSelectedIndex <= (g.startIndex + g.itemsCount))
                    {
                        myGroup = g;
                        break;
                    }
                    gi++;
                }

                if (direction == Direction.Top || direction == Direction.Bottom)
                {
                    if (direction == Direction.Top) //Top
                    {
                        if (mSelectedIndex == -1)
                        {
                            return;
                        }
                        mSelectedIndex--;
                        if (Items[mSelectedIndex] is Separator)
                            mSelectedIndex--;
                    }
                    else //Bottom
                    {
                        if (mSelectedIndex == Items.Count - 1)
                        {
                            return;
                        }
                        mSelectedIndex++;
                        if (Items[mSelectedIndex] is Separator)
                            mSelectedIndex++;
                    }
                }
                else
                {
                    if (mSelectedIndex == -1) //nothing selected yet
                    {
                        mSelectedIndex = 1; 
                    }
                    else
                    {
                        gi++;
                        if (gi < groups.Count) //if not the latest group
                            groupN = groups[gi]; //next group for precaution
                        gi -= 2;
                        if (gi >= 0)
                            groupP = groups[gi]; //previous group for precaution

                        // For example, with 3 items per column, startIndex 0, itemsCount 7 and
                        // index 5 selected: index is 4, so y is 1 and x is 1. Right gives res =
                        // 2*3+1+1 = 8, which is capped to 7.
                        int index = (mSelectedIndex - (myGroup.startIndex + 1));
                        int y = index / itemsPerRow;
                        int x = index % itemsPerRow;
                        int rowsCount = (int)Math.Ceiling((double)myGroup.itemsCount / itemsPerRow);
                        if (direction == Direction.Right) //next row
                        {
                            if (y >= rowsCount - 1)
                            {
                                if (groupN == null)
                                    return;
                                myGroup = groupN;
                                y = 0;
                                rowsCount = (int)Math.Ceiling((double)myGroup.itemsCount / itemsPerRow);
                                // When the next group has a single column, the position is capped
                                // at that of the group's last item.
                                if (rowsCount == 1) //for the optimization on end of list
                                {
                                    x = Math.Min(x, (myGroup.itemsCount - 1) % itemsPerRow);
                                }
                            }
                            else
                                y++;
                        }
                        else //previous row
                        {
                            if (y == 0)
                            {
                                if (groupP == null)
                                    return;
                                myGroup = groupP;

                                rowsCount = (int)Math.Ceiling((double)myGroup.itemsCount / itemsPerRow);
                                // Moving left into the previous group lands on its last column,
                                // with the position capped at that of the group's last item.
                                y = rowsCount - 1;
                                x = Math.Min(x, (myGroup.itemsCount - 1) % itemsPerRow);
                            }
                            else
                                y--;
                        }
                        int res = y * itemsPerRow + x + 1;

                        if (res < 1)
                        {
                            return;
                        }
                        if (res >= myGroup.itemsCount)
                        {
                            res = myGroup.itemsCount;
                        }
                        mSelectedIndex = res + myGroup.startIndex;
                    }
                }

                if (mSelectedIndex == -1)
                    return;

                // The target is scrolled into view before the selection changes.
                ScrollToItem(mSelectedIndex);

                if (Items[mSelectedIndex] is ListBoxItem)
                    return;
                SelectedIndex = mSelectedIndex;
            }
            catch (Exception)
            {
            }
        }

    }
}
