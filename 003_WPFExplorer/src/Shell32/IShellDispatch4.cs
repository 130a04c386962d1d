using System.Runtime.InteropServices;

namespace Shell32
{
    /// <summary>
    /// Shell dispatch interface that IShellDispatch5 extends; nothing on it is called.
    /// </summary>
    [ComImport, TypeIdentifier, Guid("EFD84B2D-4BCF-4298-BE25-EB542A59FBDA")]
    public interface IShellDispatch4
    {
    }
}
