/*
 * IUnknown COM callback that takes an int code and an environment pointer.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[Guid("4E8A3389-C9D8-4BD2-B6B5-124FEE6CC14D")]
[ComVisible(true)]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IEnvironmentReady {
    /// <summary>
    /// The returned int goes back to the caller unchanged as its HRESULT.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int Invoke(int error, nint environment);
}
