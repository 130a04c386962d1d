using System;
using System.IO;

namespace WPFExplorer
{
    /// <summary>
    /// Name comparisons for folder listings, in the order an explorer shows names: case is ignored,
    /// text follows the current culture and runs of digits compare by value, so "file2" comes
    /// before "file10".
    /// </summary>
    public static class Sorting
    {
        public static int compareText(string a, string b)
        {
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                int si = i, sj = j;
                bool digits = char.IsDigit(a[i]) && char.IsDigit(b[j]);
                while (i < a.Length && char.IsDigit(a[i]) == digits) i++;
                while (j < b.Length && char.IsDigit(b[j]) == digits) j++;
                int c;
                if (digits)
                {
                    // Leading zeros are dropped, then the longer number is the bigger one.
                    string na = a.Substring(si, i - si).TrimStart('0');
                    string nb = b.Substring(sj, j - sj).TrimStart('0');
                    c = na.Length != nb.Length ? na.Length.CompareTo(nb.Length) : string.CompareOrdinal(na, nb);
                }
                else
                {
                    c = string.Compare(a.Substring(si, i - si), b.Substring(sj, j - sj), StringComparison.CurrentCultureIgnoreCase);
                }
                if (c != 0)
                {
                    return c;
                }
            }
            // Equal so far: the name with nothing left comes first, and names that differ only in
            // leading zeros or case still get a fixed order.
            int rest = (a.Length - i).CompareTo(b.Length - j);
            return rest != 0 ? rest : string.Compare(a, b, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Groups files by extension, and by name within the same extension.
        /// </summary>
        public static int compareFileNameExtension(string a, string b)
        {
            int c = compareText(Path.GetExtension(a), Path.GetExtension(b));
            if (c != 0)
            {
                return c;
            }
            return compareText(a, b);
        }
    }
}
