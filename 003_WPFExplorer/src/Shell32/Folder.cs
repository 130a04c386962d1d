/*
 * Declares the Windows Shell's Folder COM interface for interop. Title, the default member, reads
 * the folder's title, and ParseName takes a name and returns the matching FolderItem. These two
 * are the only callable members; the gap entry keeps ParseName in its proper slot.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Shell32
{
    [ComImport, TypeIdentifier, DefaultMember("Title"), Guid("BBCBDE60-C3FF-11CE-8350-444553540000")]
    public interface Folder
    {
        [DispId(0)]
        string Title { [DispId(0), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)] [return: MarshalAs(UnmanagedType.BStr)] get; }
        // Application, Parent, ParentFolder and Items come between Title and ParseName in the
        // interface's table.
        void _VtblGap1_4();

        [DispId(0x60020005), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Interface)]
        FolderItem ParseName([In, MarshalAs(UnmanagedType.BStr)] string bName);
    }
}
