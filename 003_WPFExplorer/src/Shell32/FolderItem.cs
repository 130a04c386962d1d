using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Shell32
{
    /// <summary>
    /// COM Shell automation item; InvokeVerb runs a shell verb on it, and the verb argument may be
    /// left out.
    /// </summary>
    [ComImport, TypeIdentifier, DefaultMember("Name"), Guid("FAC32C80-CBE4-11CE-8350-444553540000")]
    public interface FolderItem
    {
        // Application and Parent come before Name in the interface's table.
        void _VtblGap1_2();

        [DispId(0)]
        string Name { [DispId(0), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(0), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }

        // Path to Verbs (twelve entries) come between Name and InvokeVerb.
        void _VtblGap2_12();

        [DispId(0x60020010), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void InvokeVerb([In, Optional, MarshalAs(UnmanagedType.Struct)] object vVerb);
    }
}
