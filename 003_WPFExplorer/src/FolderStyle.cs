/*
 * Folder styles: Standard (the zero default), Documents, Pictures and Music.
 */
namespace WPFExplorer
{
    public enum FolderStyle
    {
        Standard,
        Documents,
        Pictures,
        Music,
    }
}
