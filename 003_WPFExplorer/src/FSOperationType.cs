/*
 * Lists file operation kinds: none, copy, move or delete; internal enum.
 */
namespace WPFExplorer
{
    enum FSOperationType
    {
        None,
        Copy,
        Move, // cut
        Delete
    }
}
