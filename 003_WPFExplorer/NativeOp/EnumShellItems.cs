using System.Collections.Generic;

namespace NativeOp
{
    /// <summary>
    /// A file or folder named for a file operation, made by FileOperation.CreateShellItemObject.
    /// </summary>
    public class ShellItem
    {
        internal ShellItem(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }

    /// <summary>
    /// The items one file operation works on. cleanup() releases them; operations already queued
    /// keep their own copy.
    /// </summary>
    public class EnumShellItems
    {
        internal readonly List<ShellItem> items;

        public EnumShellItems(int count)
        {
            items = new List<ShellItem>(count);
        }

        public void addItem(ShellItem item)
        {
            items.Add(item);
        }

        public void cleanup()
        {
            items.Clear();
        }
    }
}
