/*
 * Lays out the items of its owning ListBox as tiles in groups and implements IScrollInfo itself.
 * It scrolls either horizontally, with columns filled top to bottom and groups side by side, or
 * vertically, with rows filled left to right and groups stacked. MeasureOverride splits lb.Items
 * into Group runs, each starting at a Separator, and computes the scroll extent.
 * SetHorizontalOffset, SetVerticalOffset and ArrangeOverride then call requestVisibleItems or
 * requestVisibleItemsVertical to turn the offset into an index range and realize containers for
 * that range only. Containers leaving the range go back to the generator, and their
 * FolderViewModel and FileViewModel objects are pooled for reuse. Every child shares one
 * TranslateTransform, so a scroll that stays inside the realized range needs no new arrange.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace WPFExplorer.CustomPanels {

    public class MetroWrapPanel : AnimatedPanel, IScrollInfo {

        /// <summary>
        /// One run of lb.Items headed by a Separator. startIndex is the separator's own index, and
        /// the items at startIndex+1 through startIndex+itemsCount belong to the group. In vertical
        /// mode cols holds the group's row count, and posXstart and posXend hold y positions.
        /// </summary>
        public class Group {
            public string name;
            public int itemsCount;
            public int cols;
            /// <summary>
            /// Pixel span along the scroll axis, recomputed from cols and separatorSpace on every
            /// visible-range request.
            /// </summary>
            public int posXstart;
            public int posXend;
            public int startIndex = -1;

            public Group(string name) {
                this.name = name;
            }
        }

        /// <summary>
        /// Tiles per column in horizontal mode and tiles per row in vertical mode. MeasureOverride
        /// recomputes them from the available size and never lets them fall below 1.
        /// </summary>
        public int itemsPerColumn = 1;
        public int itemsPerRow = 1;
        /// <summary>
        /// Count of lb.Items after MeasureOverride has added the leading separator and any
        /// empty-folder placeholder; it caps lastVisible.
        /// </summary>
        private int totalitems;

        /// <summary>
        /// Read from MainWindow on every call, so switching the mode there changes how the next
        /// measure, arrange and offset call behave; with no window it reports vertical.
        /// </summary>
        public bool verticalScrolling {
            get {
                if (MainWindow.instance == null)
                    return true;
                return MainWindow.instance.verticalScrolling;
            }
        }

        /// <summary>
        /// Set by init to true only when the current tab shows FSNavigator.MyComputer; in vertical
        /// mode it picks separatorSpace instead of margin as the top offset.
        /// </summary>
        private bool displayHeaders = true;
        /// <summary>
        /// Pools of detached view models: cleanVirtualizedItems fills them, and the requests take
        /// from the front when they realize containers, so scrolling reuses objects instead of
        /// allocating new ones.
        /// </summary>
        private List<FolderViewModel> recycledFolderElement = new List<FolderViewModel>();
        private List<FileViewModel> recycledFileElement = new List<FileViewModel>();
        /// <summary>
        /// Item indices last realized, generated as the half-open range [firstVisible,
        /// lastVisible). A value of -1 for both means no range is cached, which makes the next
        /// request regenerate.
        /// </summary>
        private int firstVisible;
        private int lastVisible;
        private int totalcols;
        private int totalrows;
        /// <summary>
        /// Gap between groups along the scroll axis; it stays -1 until refreshScrollingOrientation
        /// or MeasureOverride assigns it.
        /// </summary>
        private int separatorSpace = -1;
        public int margin = 15;
        public List<Group> groups = new List<Group>();
        /// <summary>
        /// Owning ListBox, found through the templated parents in MeasureOverride. Both requests
        /// read its Items, so they depend on a measure having run first.
        /// </summary>
        private ListBox lb;
        /// <summary>
        /// Every child uses this as its RenderTransform, so setting X or Y moves all tiles at once.
        /// </summary>
        private TranslateTransform tr;
        /// <summary>
        /// switchLabels copies this to each realized FileViewModel's infoVisibility, including view
        /// models assigned after it was set.
        /// </summary>
        public Visibility descVisibility = Visibility.Collapsed;

        public MetroWrapPanel() {
            // Created before init, because init writes its X and Y.
            tr = new TranslateTransform(0, 0);
            init();
        }

        /// <summary>
        /// Resets the scroll state and groups before the base class clears the children.
        /// </summary>
        protected override void OnClearChildren() {
            init();
            base.OnClearChildren();
        }

        /// <summary>
        /// Empties only the view-model pools; containers already realized keep their content.
        /// </summary>
        public void Reinit() {
            recycledFileElement.Clear();
            recycledFolderElement.Clear();
        }

        /// <summary>
        /// Finds the ScrollViewer hosting this panel through its ItemsPresenter and leaves only the
        /// active axis scrollable. It also sets separatorSpace: 20 for vertical list view, 50 for
        /// vertical tiles and 10 for horizontal.
        /// </summary>
        public void refreshScrollingOrientation() {
            ScrollViewer sco = null;

            var panel = VisualTreeHelper.GetParent(this) as ItemsPresenter;
            if (panel != null) {
                sco = panel.Parent as ScrollViewer;
            }

            if (verticalScrolling) {

                if (sco != null) {
                    sco.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                    sco.VerticalScrollBarVisibility = ScrollBarVisibility.Visible;
                    sco.PanningMode = PanningMode.VerticalOnly;
                }
                if (MainWindow.instance.listView) {
                    separatorSpace = 20;
                } else {
                    separatorSpace = 50;
                }
            } else {
                if (sco != null) {
                    sco.HorizontalScrollBarVisibility = ScrollBarVisibility.Visible;
                    sco.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                    sco.PanningMode = PanningMode.HorizontalOnly;
                }
                separatorSpace = 10;
            }
        }

        /// <summary>
        /// Returns the panel to its starting state: transform at the origin, no groups, both
        /// offsets zero and no cached visible range.
        /// </summary>
        private void init() {
            tr.X = 0;
            tr.Y = 0;

            if (MainWindow.instance != null) {
                displayHeaders = MainWindow.instance.currentTabFS.CurrentPath == FSNavigator.MyComputer;
                refreshScrollingOrientation();
            }

            groups.Clear();
            // Goes through the setters, so the active axis also clamps its offset and updates tr;
            // the inactive axis just stores 0.
            SetHorizontalOffset(0.0f);
            SetVerticalOffset(0.0f);
            // Cleared after the setters, so the next request cannot treat an old range as still
            // covering the view.
            firstVisible = -1;
            lastVisible = -1;
        }

        /// <summary>
        /// Only FileViewModel contents get the flag; folders and separators are left as they are.
        /// </summary>
        public void switchLabels(bool visible) {
            descVisibility = visible ? Visibility.Visible : Visibility.Collapsed;
            foreach (ListBoxItem cur in InternalChildren) {
                if (cur.Content is FileViewModel) {
                    (cur.Content as FileViewModel).infoVisibility = descVisibility;
                }
            }
        }

        /// <summary>
        /// Walks the children from the end, so RemoveInternalChildRange doesn't shift positions
        /// still to be visited. A child whose item index lies outside [firstVisible, lastVisible]
        /// returns its view model to the matching pool, has its Content cleared and goes back to
        /// the generator for recycling.
        /// </summary>
        protected void cleanVirtualizedItems(int firstVisible, int lastVisible) {
            IRecyclingItemContainerGenerator generator = ItemContainerGenerator as IRecyclingItemContainerGenerator;
            for (int i = InternalChildren.Count - 1; i >= 0; i--) {
                GeneratorPosition childPosition = new GeneratorPosition(i, 0);
                int itemIndex = generator.IndexFromGeneratorPosition(childPosition);
                if (itemIndex < firstVisible || itemIndex > lastVisible) {
                    var nfo = InternalChildren[i] as ListBoxItem;
                    if (nfo.Content is FolderViewModel) {
                        recycledFolderElement.Add(nfo.Content as FolderViewModel);
                        // Clearing Content here also makes the FileViewModel check below see null,
                        // so a child goes into at most one pool.
                        nfo.Content = null;
                    }
                    if (nfo.Content is FileViewModel) {
                        recycledFileElement.Add(nfo.Content as FileViewModel);
                        nfo.Content = null;
                    }
                    generator.Recycle(childPosition, 1);
                    RemoveInternalChildRange(i, 1);
                }
            }
        }

        /// <summary>
        /// Maps the pixel window [xstart, xend] to item indices, realizes containers for that range
        /// and fills them with view models. It returns true when the new range lies inside the one
        /// already realized and leaves everything as it is. It returns false after generating, with
        /// a new measure queued.
        /// </summary>
        protected bool requestVisibleItems(int xstart, int xend) {
            //Computing visible items
            IItemContainerGenerator generator = ItemContainerGenerator;
            if (generator == null)
                return false;

            int oldFirstVisible = this.firstVisible;
            int oldLastVisible = this.lastVisible;

            firstVisible = -1;
            lastVisible = -1;

            int totalPosXstart = 0;

            // Example with itemWidth 100, separatorSpace 10 and 3 items per column: a separator
            // plus 7 items (3 cols) spans 0 to 300, and the next group, starting at index 8 with 4
            // items (2 cols), spans 310 to 510. For the window 150 to 450, the first group gives
            // firstVisible = 0 + (150/100)*3 = 3. Every group ending after xstart overwrites
            // lastVisible, so the second group sets it to min(13, 8 + (1+2)*3) = 13.
            for (int i = 0; i < groups.Count; i++) {
                Group g = groups[i];
                g.posXstart = totalPosXstart;
                g.posXend = g.posXstart + g.cols * itemWidth;
                totalPosXstart = g.posXend + separatorSpace;

                // The first group that lies in the view sets firstVisible; later groups leave it as
                // it is.
                if (xstart <= g.posXend && g.posXstart <= xend) {
                    if (firstVisible == -1) {
                        int firstColVisible = (xstart - g.posXstart) / itemWidth;
                        firstVisible = g.startIndex + firstColVisible * itemsPerColumn;
                    }
                }
                if (xstart <= g.posXend) {
                    // The window width in columns is truncated and floored at 1, then 2 is added,
                    // so at least three columns' worth of items past the group start are covered.
                    int countcolslastvisible = (int)Math.Max((xend - g.posXstart) / (double)itemWidth, 1) + 2;
                    lastVisible = Math.Min(totalitems, g.startIndex + countcolslastvisible * itemsPerColumn);
                }
            }
            // When the cached range already covers the new one, the wider cached range is kept, so
            // its children are not cleaned away.
            if (oldFirstVisible <= firstVisible && oldLastVisible >= lastVisible) {
                this.firstVisible = oldFirstVisible;
                this.lastVisible = oldLastVisible;
                return true;
            }

            GeneratorPosition generatorStartPosition = generator.GeneratorPositionFromIndex(firstVisible);

            // An Offset of zero means the position names an existing child, where generation
            // starts; otherwise the first new child goes just after child Index.
            int childPosition = (generatorStartPosition.Offset == 0) ? generatorStartPosition.Index : generatorStartPosition.Index + 1;
            // Starting at an already realized item is allowed; GenerateNext then returns that item
            // with newlyRealized false.
            using (generator.StartAt(generatorStartPosition, GeneratorDirection.Forward, true)) {
                bool newlyRealized;
                for (int itemNumber = firstVisible; itemNumber < lastVisible; itemNumber++) {
                    UIElement child = generator.GenerateNext(out newlyRealized) as UIElement;
                    bool added = false;
                    // Fresh containers are inserted at childPosition to keep InternalChildren in
                    // item order, then prepared by the generator. A container the generator
                    // already had is inserted only if it isn't a child yet, and it is not prepared
                    // again.
                    if (newlyRealized) {
                        if (childPosition >= InternalChildren.Count) {
                            AddInternalChild(child);
                        }
                        else {
                            InsertInternalChild(childPosition, child);
                        }
                        generator.PrepareItemContainer(child);
                        added = true;
                    }
                    else {
                        if (!InternalChildren.Contains(child)) {
                            if (childPosition >= InternalChildren.Count) {
                                AddInternalChild(child);
                            }
                            else {
                                InsertInternalChild(childPosition, child);
                            }
                            added = true;
                        }
                    }

                    ListBoxItem childContainer = child as ListBoxItem;
                    // Only containers just added get content; children already present keep
                    // theirs.
                    if (added) {
                        FileSystemEntry fse = lb.Items[itemNumber] as FileSystemEntry;

                        if (fse is FSFolder) {
                            FSFolder fsFolder = fse as FSFolder;
                            FolderViewModel folderVM = null;
                            // Takes the oldest pooled FolderViewModel if there is one, otherwise
                            // creates a new one.
                            if (recycledFolderElement.Count > 0) {
                                folderVM = recycledFolderElement[0];
                                recycledFolderElement.RemoveAt(0);
                            }
                            else {
                                folderVM = new FolderViewModel();
                            }
                            folderVM.Fsfolder = fsFolder;
                            childContainer.Content = folderVM;
                            // A container that last held a separator was left disabled and maybe
                            // collapsed, so it is restored before showing a folder.
                            if (!childContainer.IsEnabled) {
                                childContainer.IsEnabled = true;
                                childContainer.Visibility = System.Windows.Visibility.Visible;
                            }
                        }
                        else {
                            if (fse is FSFile) {
                                FileViewModel fileVM = null;
                                if (recycledFileElement.Count > 0) {
                                    fileVM = recycledFileElement[0];
                                    recycledFileElement.RemoveAt(0);
                                }
                                else {
                                    fileVM = new FileViewModel();
                                }
                                fileVM.FsFile = fse as FSFile;
                                childContainer.Content = fileVM;
                                if (!childContainer.IsEnabled) {
                                    childContainer.IsEnabled = true;
                                    childContainer.Visibility = System.Windows.Visibility.Visible;
                                }
                            }
                            else {
                                // Anything else, such as a Separator or the empty-folder
                                // placeholder, is shown as the item itself; an existing TextBlock
                                // content is kept rather than replaced.
                                childContainer.Visibility = System.Windows.Visibility.Visible;
                                if (!(childContainer.Content is TextBlock)) {
                                    childContainer.Content = lb.Items[itemNumber];
                                }
                                // Separators are disabled, and one without a header is collapsed.
                                if (childContainer.Content is Separator) {
                                    childContainer.IsEnabled = false;
                                    if ((childContainer.Content as Separator).header == null)
                                        childContainer.Visibility = System.Windows.Visibility.Collapsed;
                                    else
                                        childContainer.Visibility = System.Windows.Visibility.Visible;
                                }
                            }
                        }
                    }
                    // Advances for every item, including children already present, so the next
                    // item's slot stays aligned.
                    childPosition++;
                }
            }
            // Uses the new range, so children realized earlier but now outside it are dropped.
            // InvalidateMeasure schedules another layout pass; at the same offset the range is
            // then unchanged, so ArrangeOverride goes on to place the children.
            cleanVirtualizedItems(firstVisible, lastVisible);
            InvalidateMeasure();
            // Reapplies the label setting so the view models assigned above pick it up.
            switchLabels(descVisibility == Visibility.Visible);
            return false;
        }

        /// <summary>
        /// Vertical counterpart of requestVisibleItems, with the same steps using itemHeight and
        /// itemsPerRow and groups stacked top to bottom.
        /// </summary>
        protected bool requestVisibleItemsVertical(int ystart, int yend) {
            // Shifts the window by the same header offset that SetVerticalOffset adds to tr.Y,
            // mapping the screen top back to content coordinates. With margin 15 and no headers,
            // an offset of 300 looks at content from y 285.
            ystart -= displayHeaders ? separatorSpace : margin;
            yend -= displayHeaders ? separatorSpace : margin;

            //Computing visible items
            IItemContainerGenerator generator = ItemContainerGenerator;
            if (generator == null)
                return false;

            int oldFirstVisible = this.firstVisible;
            int oldLastVisible = this.lastVisible;

            firstVisible = -1;
            lastVisible = -1;

            int totalPosXstart = 0;

            for (int i = 0; i < groups.Count; i++) {
                Group g = groups[i];
                g.posXstart = totalPosXstart;
                g.posXend = g.posXstart + g.cols * itemHeight;
                totalPosXstart = g.posXend + separatorSpace;

                // Example with itemHeight 100 and 4 items per row: a window starting 250 px into a
                // group whose separator is at index 8 gives firstVisible = 8 + (250/100)*4 = 16.
                if (ystart <= g.posXend && g.posXstart <= yend) {
                    if (firstVisible == -1) {
                        int firstColVisible = (ystart - g.posXstart) / itemHeight;
                        firstVisible = g.startIndex + firstColVisible * itemsPerRow;
                    }
                }
                if (ystart <= g.posXend) {
                    int countcolslastvisible = (int)Math.Max((yend - g.posXstart) / (double)itemHeight, 1) + 2;
                    lastVisible = Math.Min(totalitems, g.startIndex + countcolslastvisible * itemsPerRow);
                }
            }
            if (oldFirstVisible <= firstVisible && oldLastVisible >= lastVisible) {
                this.firstVisible = oldFirstVisible;
                this.lastVisible = oldLastVisible;
                return true;
            }

            GeneratorPosition generatorStartPosition = generator.GeneratorPositionFromIndex(firstVisible);

            int childPosition = (generatorStartPosition.Offset == 0) ? generatorStartPosition.Index : generatorStartPosition.Index + 1;
            using (generator.StartAt(generatorStartPosition, GeneratorDirection.Forward, true)) {
                bool newlyRealized;
                for (int itemNumber = firstVisible; itemNumber < lastVisible; itemNumber++) {
                    UIElement child = generator.GenerateNext(out newlyRealized) as UIElement;
                    bool added = false;
                    if (newlyRealized) {
                        if (childPosition >= InternalChildren.Count) {
                            AddInternalChild(child);
                        }
                        else {
                            InsertInternalChild(childPosition, child);
                        }
                        generator.PrepareItemContainer(child);
                        added = true;
                    }
                    else {
                        if (!InternalChildren.Contains(child)) {
                            if (childPosition >= InternalChildren.Count) {
                                AddInternalChild(child);
                            }
                            else {
                                InsertInternalChild(childPosition, child);
                            }
                            added = true;
                        }
                    }

                    ListBoxItem childContainer = child as ListBoxItem;
                    if (added) {
                        FileSystemEntry fse = lb.Items[itemNumber] as FileSystemEntry;

                        if (fse is FSFolder) {
                            FSFolder fsFolder = fse as FSFolder;
                            FolderViewModel folderVM = null;
                            if (recycledFolderElement.Count > 0) {
                                folderVM = recycledFolderElement[0];
                                recycledFolderElement.RemoveAt(0);
                            }
                            else {
                                folderVM = new FolderViewModel();
                            }
                            folderVM.Fsfolder = fsFolder;
                            childContainer.Content = folderVM;
                            if (!childContainer.IsEnabled) {
                                childContainer.IsEnabled = true;
                                childContainer.Visibility = System.Windows.Visibility.Visible;
                            }
                        } else {
                            if (fse is FSFile) {
                                FileViewModel fileVM = null;
                                if (recycledFileElement.Count > 0) {
                                    fileVM = recycledFileElement[0];
                                    recycledFileElement.RemoveAt(0);
                                }
                                else {
                                    fileVM = new FileViewModel();
                                }
                                fileVM.FsFile = fse as FSFile;
                                childContainer.Content = fileVM;
                                if (!childContainer.IsEnabled) {
                                    childContainer.IsEnabled = true;
                                    childContainer.Visibility = System.Windows.Visibility.Visible;
                                }
                            } else {
                                childContainer.Visibility = System.Windows.Visibility.Visible;
                                if (!(childContainer.Content is TextBlock)) {
                                    childContainer.Content = lb.Items[itemNumber];
                                }
                                if (childContainer.Content is Separator) {
                                    childContainer.IsEnabled = false;
                                    if ((childContainer.Content as Separator).header == null)
                                        childContainer.Visibility = System.Windows.Visibility.Collapsed;
                                    else
                                        childContainer.Visibility = System.Windows.Visibility.Visible;
                                }
                            }
                        }
                    }
                    childPosition++;
                }
            }
            cleanVirtualizedItems(firstVisible, lastVisible);
            InvalidateMeasure();
            switchLabels(descVisibility == Visibility.Visible);
            return false;
        }

        #region Size measuring

        // Here we compute how many columns or rows we can have
        // from the tile size and apply it to a total size
        protected override Size MeasureOverride(Size availableSize) {
            // Both branches rebuild the groups from lb.Items on every measure. The size returned
            // is always the full available size, while the scrollable size goes to _extent for
            // IScrollInfo.
            Size extent;
            if (!verticalScrolling) {
                // Tiles per column from the height: a 450 px panel with itemHeight 100 gives 4. At
                // My Computer this is capped to 3, and separatorSpace becomes 40.
                itemsPerColumn = Math.Max(1, (int)availableSize.Height / itemHeight);
                if (MainWindow.instance.currentTabFS.CurrentPath == FSNavigator.MyComputer) {
                    //Make up for the lack of items to virtualize here.
                    if (itemsPerColumn > 3)
                        itemsPerColumn = 3;
                    separatorSpace = 40;
                }

                // The panel must sit in an ItemsPresenter whose templated parent is a ListBox.
                lb = (TemplatedParent as ItemsPresenter).TemplatedParent as ListBox;

                groups.Clear();

                totalitems = lb.Items.Count;

                Group currentGroup = null;

                // An empty folder gets a disabled placeholder ListBoxItem holding a TextBlock with
                // the FOLDEREMPTY text from UI.getText, so there is always at least one item.
                if (totalitems == 0) {
                    TextBlock txt = new TextBlock();
                    txt.Text = UI.getText("FOLDEREMPTY");
                    txt.TextWrapping = TextWrapping.Wrap;
                    txt.FontSize = 16;
                    txt.Opacity = 0.5;
                    txt.Margin = new Thickness(0, 50, 0, 0);
                    txt.Foreground = new SolidColorBrush(Colors.White);
                    ListBoxItem dummyLbi = new ListBoxItem();
                    dummyLbi.Content = txt;
                    dummyLbi.IsEnabled = false;
                    lb.Items.Add(dummyLbi);
                    totalitems++;
                }

                // Keeps a Separator at index 0, so every item falls into a group and currentGroup
                // is set before the counting loop first uses it.
                if (!(lb.Items[0] is Separator)) {
                    Separator sep = new Separator();
                    lb.Items.Insert(0, sep);
                }
                totalitems = lb.Items.Count;

                // Each Separator opens a Group at its own index, and every following non-separator
                // adds one to that group's count.
                for (int i = 0; i < totalitems; i++) {
                    if (lb.Items[i] is Separator) {
                        currentGroup = new Group((lb.Items[i] as Separator).header);
                        currentGroup.startIndex = i;
                        groups.Add(currentGroup);
                    }
                    else {
                        currentGroup.itemsCount++;
                    }
                }

                totalcols = 0;
                for (int i = 0; i < groups.Count; i++) {
                    Group g = groups[i];
                    // Columns per group, rounded up: 7 items at 3 per column need 3 columns.
                    g.cols = (int)Math.Ceiling(g.itemsCount / (double)itemsPerColumn);
                    totalcols += g.cols;
                }

                Size desiredButtonSize = new Size(MainWindow.TileWidth + 4, MainWindow.TileHeight + 4);
                // Measures the realized children at the tile size plus 4 in each direction.
                foreach (ListBoxItem child in InternalChildren) {
                    child.Measure(desiredButtonSize);
                }

                // Width is all columns plus one separatorSpace between each pair of groups; the
                // example groups of 3 and 2 columns, with itemWidth 100 and spacing 10, give 510.
                extent = new Size(totalcols * itemWidth + (groups.Count - 1) * separatorSpace, itemsPerColumn * itemHeight);
            }
            else {
                // Tiles per row from the width, at least 1.
                itemsPerRow = Math.Max(1, (int)availableSize.Width / itemWidth);
                bool stackHeaders = MainWindow.instance.currentTabFS.CurrentPath == FSNavigator.MyComputer;

                lb = (TemplatedParent as ItemsPresenter).TemplatedParent as ListBox;

                groups.Clear();

                totalitems = lb.Items.Count;

                Group currentGroup = null;

                if (totalitems == 0) {
                    TextBlock txt = new TextBlock();
                    txt.Text = UI.getText("FOLDEREMPTY");
                    txt.TextWrapping = TextWrapping.Wrap;
                    txt.FontSize = 16;
                    txt.Opacity = 0.5;
                    txt.Margin = new Thickness(0, 50, 0, 0);
                    txt.Foreground = new SolidColorBrush(Colors.White);
                    ListBoxItem dummyLbi = new ListBoxItem();
                    dummyLbi.Content = txt;
                    dummyLbi.IsEnabled = false;
                    lb.Items.Add(dummyLbi);
                    totalitems++;
                }

                if (!(lb.Items[0] is Separator)) {
                    Separator sep = new Separator();
                    lb.Items.Insert(0, sep);
                }
                totalitems = lb.Items.Count;

                for (int i = 0; i < totalitems; i++) {
                    if (lb.Items[i] is Separator) {
                        currentGroup = new Group((lb.Items[i] as Separator).header);
                        currentGroup.startIndex = i;
                        groups.Add(currentGroup);
                    }
                    else {
                        currentGroup.itemsCount++;
                    }
                }

                totalrows = 0;
                for (int i = 0; i < groups.Count; i++) {
                    Group g = groups[i];
                    // Rows per group, rounded up: 10 items at 4 per row take 3 rows.
                    g.cols = (int)Math.Ceiling(g.itemsCount / (double)itemsPerRow);
                    totalrows += g.cols;
                }

                Size desiredButtonSize = new Size(MainWindow.TileWidth + 4, MainWindow.TileHeight + 4);
                foreach (ListBoxItem child in InternalChildren) {
                    child.Measure(desiredButtonSize);
                }

                // Height is margin, plus separatorSpace or margin, then all rows and the gaps
                // between groups, and never less than the viewport. With margin 15, no headers,
                // one group and 3 rows of 100, it is 330.
                extent = new Size(itemsPerRow * itemWidth, margin + (displayHeaders? separatorSpace:margin) + totalrows * itemHeight + (groups.Count - 1) * separatorSpace);
                if (extent.Height < availableSize.Height)
                    extent.Height = availableSize.Height;
            }

            // ScrollOwner is told to re-read the scroll info only when the extent or the viewport
            // actually changed.
            bool updateScrollInfo = false;
            if (extent != _extent) {
                _extent = extent;
                updateScrollInfo = true;
            }

            if (availableSize != _availableSize) {
                _availableSize = availableSize;
                updateScrollInfo = true;
            }

            _availableSize = availableSize;

            if (updateScrollInfo) {
                ScrollOwner.InvalidateScrollInfo();
            }

            return availableSize;
        }
        #endregion

        #region Layout
        // Here we layout our controls
        // and apply the scrolling transformation to each child
        protected override Size ArrangeOverride(Size finalSize) {

            // Clamps the offset against the latest extent first, since a re-measure can shrink the
            // extent below the current offset.
            doOffsetValidation();
            if (_availableSize != finalSize) {
                _availableSize = finalSize;

                ScrollOwner.InvalidateScrollInfo();
            }

            Size resultSize;
            if (!verticalScrolling) {
                int xStart = (int)_HorizontalOffset;
                int xEnd = xStart + (int)_availableSize.Width;
                // A false result means containers were just realized and a measure is pending, so
                // placing the children waits for that pass.
                if (!requestVisibleItems(xStart, xEnd)) {
                    return _availableSize;
                }

                int index = -1;
                int i = 0;
                int row = 0;
                int col = 0;

                // Child i maps to generator position (i, 0), which gives its item index;
                // requestVisibleItems inserts children by position, which keeps them in item
                // order.
                foreach (ListBoxItem child in InternalChildren) {
                    index = ItemContainerGenerator.IndexFromGeneratorPosition(new GeneratorPosition(i, 0));
                    Group g = null;
                    // Takes the first group whose range, from its separator to its last item,
                    // holds the index; if none matches, g ends as the last group.
                    for (int currentgroup = 0; currentgroup < groups.Count; currentgroup++) {
                        g = groups[currentgroup];
                        if (g.startIndex <= index && index <= g.startIndex + g.itemsCount) {
                            break;
                        }
                    }
                    // Position within the group, with the separator itself at -1. Item 4 of a
                    // group starting at 0 becomes 3, which at 3 per column is column 1, row 0. The
                    // separator gets column 0, because integer division truncates toward zero, and
                    // row -1.
                    index = (index - g.startIndex - 1);
                    col = index / itemsPerColumn;
                    row = index % itemsPerColumn;

                    // These locals shadow itemWidth and itemHeight with the tile size plus 4, as
                    // doubles.
                    double itemWidth = MainWindow.TileWidth + 4;
                    double itemHeight = MainWindow.TileHeight + 4;

                    double posX = g.posXstart + itemWidth * col;
                    double posY = itemHeight * row;

                    // Because tr is shared, later offset changes move this child without a new
                    // arrange.
                    child.RenderTransform = tr;

                    // A separator sits one tile height above row 0, in the group's first column.
                    if (child.Content is Separator) {
                        posY = itemHeight * -1;
                    }
                    AnimatedArrange(child, new Rect(posX, posY, itemWidth, itemHeight));
                    i++;
                }
                resultSize = new Size(totalcols * itemWidth + (groups.Count - 1) * separatorSpace, itemsPerColumn * itemHeight);
            }
            else {
                int yStart = (int)_VerticalOffset;
                int yEnd = yStart + (int)_availableSize.Height;
                if (!requestVisibleItemsVertical(yStart, yEnd)) {
                    return _availableSize;
                }

                int index = -1;
                int i = 0;
                int row = 0;
                int col = 0;

                foreach (ListBoxItem child in InternalChildren) {
                    index = ItemContainerGenerator.IndexFromGeneratorPosition(new GeneratorPosition(i, 0));
                    Group g = null;
                    for (int currentgroup = 0; currentgroup < groups.Count; currentgroup++) {
                        g = groups[currentgroup];
                        if (g.startIndex <= index && index <= g.startIndex + g.itemsCount) {
                            break;
                        }
                    }
                    index = (index - g.startIndex - 1);
                    // In vertical mode row holds the tile's place across the row and col holds its
                    // row within the group, so posX uses row and posY uses col.
                    col = index / itemsPerRow;
                    row = index % itemsPerRow;

                    double itemWidth = MainWindow.TileWidth + 4;
                    double itemHeight = MainWindow.TileHeight + 4;

                    double posX = itemWidth * row;
                    double posY = g.posXstart + itemHeight * col;

                    child.RenderTransform = tr;

                    if (child.Content is Separator) {
                        // A separator is placed 44 px above the group's first row, at the left
                        // edge.
                        posY = g.posXstart - 44;
                        posX = 0;
                    }
                    AnimatedArrange(child, new Rect(posX, posY, itemWidth, itemHeight));
                    i++;
                }
                // Matches the measured extent, except that the top uses 0 instead of margin when
                // headers are off.
                resultSize = new Size(itemsPerRow * itemWidth, margin + 0+(displayHeaders ? separatorSpace : 0) + totalrows * itemHeight + (groups.Count - 1) * separatorSpace);
                if (resultSize.Height < finalSize.Height)
                    resultSize.Height = finalSize.Height;
            }
            // The base result is not used; resultSize is returned instead.
            base.ArrangeOverride(finalSize);
            return resultSize;
        }
        #endregion

        #region IScrollInfo
        // This part is all about IScrollInfo implementation
        // it defines how control reacts to scrolling
        // and how and when its viewport is changed

        public bool CanHorizontallyScroll {
            get { return _CanHorizontallyScroll; }
            set { _CanHorizontallyScroll = value; }
        }

        public bool CanVerticallyScroll {
            get { return _CanVerticallyScroll; }
            set { _CanVerticallyScroll = value; }
        }

        public double ExtentHeight {
            get { return _extent.Height; }
        }

        public double ExtentWidth {
            get { return _extent.Width; }
        }

        public double HorizontalOffset {
            get { return _HorizontalOffset; }
        }

        /// <summary>
        /// Line steps move 45 px and only along the active axis; calls for the other axis do
        /// nothing.
        /// </summary>
        public void LineDown() {
            if (verticalScrolling)
                SetVerticalOffset(_VerticalOffset + 45);
        }

        public void LineLeft() {
            if (!verticalScrolling)
                SetHorizontalOffset(_HorizontalOffset - 45);
        }

        public void LineRight() {
            if (!verticalScrolling)
                SetHorizontalOffset(_HorizontalOffset + 45);
        }

        public void LineUp() {
            if (verticalScrolling)
                SetVerticalOffset(_VerticalOffset - 45);
        }

        /// <summary>
        /// Returns the rectangle unchanged and never changes the offset.
        /// </summary>
        public Rect MakeVisible(Visual visual, Rect rectangle) {
            return rectangle;
        }

        /// <summary>
        /// The wheel scrolls whichever axis is active, 45 px per call.
        /// </summary>
        public void MouseWheelDown() {
            if (!verticalScrolling)
                SetHorizontalOffset(_HorizontalOffset + 45);
            else
                SetVerticalOffset(_VerticalOffset + 45);
        }

        /// <summary>
        /// Horizontal wheel input is ignored.
        /// </summary>
        public void MouseWheelLeft() { }
        public void MouseWheelRight() { }

        public void MouseWheelUp() {
            if (!verticalScrolling)
                SetHorizontalOffset(_HorizontalOffset - 45);
            else
                SetVerticalOffset(_VerticalOffset - 45);
        }

        /// <summary>
        /// Page steps move half the viewport along the active axis, so an 800 px viewport moves
        /// 400. PageRight matches PageDown, and PageLeft matches PageUp.
        /// </summary>
        public void PageDown() {
            if (!verticalScrolling)
                SetHorizontalOffset(_HorizontalOffset + _availableSize.Width / 2);
            else
                SetVerticalOffset(_VerticalOffset + _availableSize.Height / 2);
        }

        public void PageLeft() {
            if (!verticalScrolling)
                SetHorizontalOffset(_HorizontalOffset - _availableSize.Width / 2);
            else
                SetVerticalOffset(_VerticalOffset - _availableSize.Height / 2);
        }

        public void PageRight() {
            if (!verticalScrolling)
                SetHorizontalOffset(_HorizontalOffset + _availableSize.Width / 2);
            else
                SetVerticalOffset(_VerticalOffset + _availableSize.Height / 2);
        }

        public void PageUp() {
            if (!verticalScrolling)
                SetHorizontalOffset(_HorizontalOffset - _availableSize.Width / 2);
            else
                SetVerticalOffset(_VerticalOffset - _availableSize.Height / 2);
        }

        public ScrollViewer ScrollOwner {
            get { return _scrollOwner; }
            set { _scrollOwner = value; }
        }

        #region Offset

        /// <summary>
        /// Clamps the active offset into [0, extent - viewport]: an extent of 1000, viewport of 400
        /// and offset of 700 gives 600. A changed value goes through the setter, whose own
        /// validation then finds nothing to change, so the calls stop there.
        /// </summary>
        protected void doOffsetValidation() {
            if (!verticalScrolling) {
                double oldHorizontalOffset = _HorizontalOffset;
                // Let's compute visible offset
                // sometimes changing header visibility can lead to situation,
                // when _HorizontalOffset + availableSize is greater than _extent.Width
                // Let's validate that and scroll left in such case
                if (_HorizontalOffset + _availableSize.Width > _extent.Width) {
                    _HorizontalOffset = _extent.Width - _availableSize.Width;
                }
                // Because the upper clamp runs first, this check also catches the negative value
                // it produces when the extent is smaller than the viewport.
                if (_HorizontalOffset < 0 || _extent.Width <= _availableSize.Width) {
                    _HorizontalOffset = 0;
                }
                if (_HorizontalOffset != oldHorizontalOffset) {
                    SetHorizontalOffset(_HorizontalOffset);
                }
            }
            else {
                double oldVerticalOffset = _VerticalOffset;
                // Let's compute visible offset
                // sometimes changing header visibility can lead to situation,
                // when _VerticalOffset + availableSize is greater than _extent.Height
                // Let's validate that and scroll up in such case
                if (_VerticalOffset + _availableSize.Height > _extent.Height) {
                    _VerticalOffset = _extent.Height - _availableSize.Height;
                }
                if (_VerticalOffset < 0 || _extent.Height <= _availableSize.Height) {
                    _VerticalOffset = 0;
                }
                if (_VerticalOffset != oldVerticalOffset) {
                    SetVerticalOffset(_VerticalOffset);
                }
            }
        }

        /// <summary>
        /// In horizontal mode this stores and clamps the offset, moves every child through tr.X and
        /// realizes newly visible items. Arrange is invalidated only when new containers were
        /// generated. In vertical mode the value is just stored.
        /// </summary>
        public void SetHorizontalOffset(double offset) {

            if (!verticalScrolling) {
                animated = true;
                _HorizontalOffset = offset;
                doOffsetValidation();

                // Negative because the content moves left as the offset grows.
                tr.X = -_HorizontalOffset;

                if (ScrollOwner != null) {
                    ScrollOwner.InvalidateScrollInfo();
                }

                //Determine which children have to become visible
                int xStart = (int)_HorizontalOffset;
                int xEnd = xStart + (int)_availableSize.Width;
                if (!requestVisibleItems(xStart, xEnd)) {
                    InvalidateArrange();
                    return;
                }
            }
            else {
                _HorizontalOffset = offset;
            }
        }

        /// <summary>
        /// Vertical counterpart of SetHorizontalOffset.
        /// </summary>
        public void SetVerticalOffset(double offset) {
            if (verticalScrolling) {
                animated = true;
                _VerticalOffset = offset;
                doOffsetValidation();
                // Adds the header offset so the top row starts below the margin or header space;
                // requestVisibleItemsVertical subtracts the same amount.
                tr.Y = -_VerticalOffset + (displayHeaders ? separatorSpace : margin);

                if (ScrollOwner != null) {
                    ScrollOwner.InvalidateScrollInfo();
                }

                //Determine which children have to become visible
                int yStart = (int)_VerticalOffset;
                int yEnd = yStart + (int)_availableSize.Height;
                if (!requestVisibleItemsVertical(yStart, yEnd)) {
                    InvalidateArrange();
                    return;
                }
            }
            else {
                _VerticalOffset = offset;
            }
        }

        public double VerticalOffset {
            get { return _VerticalOffset; }
        }

        public double ViewportHeight {
            get { return _availableSize.Height; }
        }

        public double ViewportWidth {
            get { return _availableSize.Width; }
        }

        #endregion
        #endregion

        #region IScrollInfo fields
        /// <summary>
        /// Stored for the ScrollViewer; nothing in this panel reads them.
        /// </summary>
        protected bool _CanHorizontallyScroll = false;
        protected bool _CanVerticallyScroll;
        protected ScrollViewer _scrollOwner;
        #endregion

    }
}
