/*
 * Holds an entry's display name, full path and a navigator reference.
 */
namespace WPFExplorer
{
    public class FileSystemEntry
    {
        // Properties
        public string FName
        { get; set; }

        public string fullname;

        public FSNavigator fsnav;
    }
}
