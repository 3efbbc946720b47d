// Stand-in for the WinRT (Windows.*) APIs that these machines lack.
namespace Windows.Foundation { internal delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args); }
namespace Windows.Foundation.Metadata { }
namespace Windows.Globalization { }
namespace Windows.Graphics { }
namespace Windows.Graphics.Capture
{
    internal sealed class GraphicsCaptureItem { }
    internal sealed class GraphicsCaptureSession { }
    internal sealed class Direct3D11CaptureFramePool { }
}
namespace Windows.Graphics.DirectX { }
namespace Windows.Graphics.DirectX.Direct3D11 { internal interface IDirect3DDevice { } }
namespace Windows.Graphics.Imaging { }
namespace Windows.Media.Ocr
{
    internal sealed class OcrEngine { }
    internal sealed class OcrResult { }
    internal sealed class OcrLine { }
}
namespace Windows.Security.Authorization.AppCapabilityAccess { }
namespace Windows.Storage.Streams { }
