/*
 * Attaches to a native window handle and captures client rectangles as Bitmaps.
 */
using System;
using System.Drawing;
namespace Automation;
internal interface IWindowCapture: IDisposable {
    void Attach(nint hwnd);
    Bitmap Capture(Rectangle client);
    bool Closed { get; }
}
