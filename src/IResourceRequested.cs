/*
 * IUnknown COM callback that receives the sender and the arguments as native pointers.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[Guid("AB00B74C-15F1-4646-80E8-E76341D25D71")]
[ComVisible(true)]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IResourceRequested {
    /// <summary>
    /// PreserveSig keeps this exact int-returning vtable signature for native callers.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int Invoke(nint sender, nint args);
}
