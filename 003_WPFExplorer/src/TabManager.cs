using System;
using System.Collections.Generic;

namespace WPFExplorer
{
    /// <summary>
    /// Ties each tab button to its list box, its navigator and its saved state, so any of them can
    /// be found from the tab button or from the list box.
    /// </summary>
    public class TabManager
    {
        private List<TabButton> tabs = new List<TabButton>();
        private List<MetroListBox> listBoxes = new List<MetroListBox>();
        private List<FSNavigator> navigators = new List<FSNavigator>();
        private List<TabInfo> infos = new List<TabInfo>();

        public void AddTab(TabButton tab, MetroListBox listBox, FSNavigator fs)
        {
            // Locked because folder watchers call MarkTabsRefresh from their own threads.
            lock (tabs)
            {
                tabs.Add(tab);
                listBoxes.Add(listBox);
                navigators.Add(fs);
                infos.Add(new TabInfo());
            }
        }

        public void DeleteTab(TabButton tab)
        {
            lock (tabs)
            {
                int i = tabs.IndexOf(tab);
                if (i < 0) return;
                tabs.RemoveAt(i);
                listBoxes.RemoveAt(i);
                navigators.RemoveAt(i);
                infos.RemoveAt(i);
            }
        }

        public FSNavigator GetFS(TabButton tab)
        {
            int i = tabs.IndexOf(tab);
            return i < 0 ? null : navigators[i];
        }

        public FSNavigator GetFS(MetroListBox listBox)
        {
            int i = listBoxes.IndexOf(listBox);
            return i < 0 ? null : navigators[i];
        }

        public MetroListBox GetListBox(TabButton tab)
        {
            int i = tabs.IndexOf(tab);
            return i < 0 ? null : listBoxes[i];
        }

        public TabInfo GetTabInfo(TabButton tab)
        {
            int i = tabs.IndexOf(tab);
            return i < 0 ? null : infos[i];
        }

        /// <summary>
        /// Every tab rebuilds its list when it is shown next.
        /// </summary>
        public void MarkAllTabsRefresh()
        {
            lock (tabs)
            {
                foreach (TabInfo info in infos)
                {
                    info.mustRefresh = true;
                }
            }
        }

        /// <summary>
        /// Tabs showing the folder at path (compared without case, as Windows paths are) rebuild
        /// their list when they are shown next.
        /// </summary>
        public void MarkTabsRefresh(string path)
        {
            lock (tabs)
            {
                for (int i = 0; i < navigators.Count; i++)
                {
                    if (string.Equals(navigators[i].CurrentPath, path, StringComparison.OrdinalIgnoreCase))
                    {
                        infos[i].mustRefresh = true;
                    }
                }
            }
        }
    }
}
