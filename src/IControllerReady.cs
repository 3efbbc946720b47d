/*
 * IUnknown COM callback that takes an int code and a native pointer.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[ComVisible(true)]
[Guid("6C4819F3-C9B7-4260-8127-C9F5BDE7F68C")]
public interface IControllerReady {
    /// <summary>
    /// PreserveSig means the returned int is itself the HRESULT.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int Invoke(int error, nint controller);
}
