/*
 * IUnknown COM callback whose two parameters both arrive as unmanaged pointers.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[ComVisible(true)]
[Guid("D4C185FE-C81C-4989-97AF-2D3FA7AB5651")]
public interface INewWindow {
    /// <summary>
    /// The int result reaches the native caller exactly as returned.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int Invoke(nint sender, nint args);
}
