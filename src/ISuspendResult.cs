/*
 * IUnknown COM callback that reports an int error code and an int success flag.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[Guid("00F206A7-9D17-4605-91F6-4E8E4DE192E3")]
[ComVisible(true)]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface ISuspendResult {
    /// <summary>
    /// Both values stay plain ints, so no boolean marshaling is applied to isSuccessful.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int Invoke(int errorCode, int isSuccessful);
}
