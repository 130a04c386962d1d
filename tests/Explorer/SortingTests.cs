/*
 * Checks the two comparisons used to order a folder's entries. Each name is put under one shared
 * parent path, the list is sorted, and the prefix is stripped again, so only the last path segment
 * decides the order.
 */
using System.Collections.Generic;
using WPFExplorer;
using Xunit;

namespace Tests.Explorer
{
    public class SortingTests
    {
        // FSNavigator.LoadFolder sorts the full paths of a folder's entries with these comparisons.
        private static List<string> Sorted(System.Comparison<string> comparison, params string[] names)
        {
            var paths = new List<string>();
            // Every name gets the same prefix, as with the full paths the callers sort. The digit
            // in the prefix is equal across all entries.
            foreach (string n in names) paths.Add(@"C:\Data\Item 7\" + n);
            paths.Sort(comparison);
            for (int i = 0; i < paths.Count; i++) paths[i] = paths[i].Substring(@"C:\Data\Item 7\".Length);
            return paths;
        }

        [Fact]
        public void NamesSortNaturallyIgnoringCase()
        {
            // Digit runs compare by value (2 before 10, file2 before FILE10), case is ignored, and
            // names made of digits come before names made of letters.
            Assert.Equal(new[] { "2", "10", "a", "b", "file", "File1", "file01a", "file2", "FILE10", "x 9 z", "X 10 y" },
                Sorted(Sorting.compareText, "FILE10", "file2", "b", "X 10 y", "File1", "10", "a", "file", "x 9 z", "2", "file01a"));
        }

        [Fact]
        public void TypesGroupByExtensionThenName()
        {
            // Names without an extension come first, then names grouped by extension ignoring case
            // (jpg, JPG2, txt). Within one extension they sort by name, naturally (a9 before A10).
            Assert.Equal(new[] { "readme", "b.jpg", "A.JPG2", "a9.txt", "A10.TXT", "b.txt" },
                Sorted(Sorting.compareFileNameExtension, "b.txt", "A10.TXT", "readme", "A.JPG2", "a9.txt", "b.jpg"));
        }
    }
}
