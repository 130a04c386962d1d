/*
 * Location kinds: Local (zero), External, and External read-only.
 */
namespace WPFExplorer
{
    public enum LocationType
    {
        Local,
        External,
        ExternalReadOnly,
    }
}
