/*
 * IUnknown COM callback that delivers an int code and a wide-character result string.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[Guid("49511172-CC67-4BCA-9923-137112F4C4CC")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[ComVisible(true)]
public interface IScriptResult {
    /// <summary>
    /// LPWStr marshals a null-terminated UTF-16 pointer, and a null pointer arrives as null.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int Invoke(int errorCode, [MarshalAs(UnmanagedType.LPWStr)] string result);
}
