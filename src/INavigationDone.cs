/*
 * IUnknown COM callback that receives raw sender and argument pointers.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[ComVisible(true)]
[Guid("D33A35BF-1C49-4F98-93AB-006E0533FE1C")]
public interface INavigationDone {
    /// <summary>
    /// PreserveSig stops the runtime from rewriting this signature into a void-returning form.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int Invoke(nint sender, nint args);
}
