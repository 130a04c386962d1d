/*
 * Holds one language entry for a list box: its display name, its code and whether it is installed
 * locally. It shows as, and sorts by, its display name.
 */
using System;

namespace WPFExplorer
{
    public class LanguageListBoxItem : IComparable
    {
        private string fullName;
        private string code;
        private bool installed;
        public string FullName
        {
            get { return fullName;  }
            set { fullName = value;  }
        }
        public string Code
        {
            get { return code; }
            set { code = value; }
        }
        public bool Installed
        {
            get { return installed; }
            set { installed = value; }
        }
        public override string ToString()
        {
            return fullName;
        }

        public int CompareTo(object obj)
        {
            // Compares the ToString text of both objects with culture-sensitive string comparison,
            // so the order follows the current culture.
            return this.ToString().CompareTo(obj.ToString());
        }

    }
}
