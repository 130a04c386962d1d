/*
 * Three hidden-file visibility levels, with None as the zero default.
 */
namespace WPFExplorer
{
    public enum HiddenFilesVisibility
    {
        None,
        HiddenVisible,
        ProtectedVisible,
    }
}
