/*
 * Declares the Shell dispatch COM interface for interop, extending IShellDispatch4. NameSpace
 * takes a folder as a variant and returns a Folder, whose ParseName then yields FolderItem
 * objects.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Shell32
{
    [ComImport, TypeIdentifier, Guid("866738B9-6CF2-4DE8-8767-F794EBE74F4E")]
    public interface IShellDispatch5 : IShellDispatch4
    {
        // Application and Parent come before NameSpace in the interface's table.
        void _VtblGap1_2();

        [DispId(0x60020002), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Folder NameSpace([In, MarshalAs(UnmanagedType.Struct)] object vDir);
    }
}
