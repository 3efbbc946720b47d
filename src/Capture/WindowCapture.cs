/*
 * Captures a window's client area into Bitmaps through Windows.Graphics.Capture. Attach must run
 * first: it creates a Direct3D 11 device and immediate context, wraps it as a WinRT device, builds
 * a capture item for the window handle, a two-buffer free-threaded frame pool and a session, and
 * then starts capture. Capture drains the pool to its newest frame, crops it to the client
 * rectangle by copying into a reusable staging texture that is mapped and read row by row, and
 * caches a copy for when no new frame is waiting. Raw COM calls go through vtable slots read by
 * GetComDelegate, and Dispose tears everything down once.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation.Metadata;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;

namespace Capture
{
    internal sealed class WindowCapture : Automation.IWindowCapture, IDisposable, Automation.IErrorSink, Automation.IFrameReuse
    {
        /// <summary>
        /// Native device, immediate context and staging texture are owned here and released through
        /// ReleaseComObject in Dispose; staging is rebuilt whenever the crop size changes.
        /// </summary>
        internal IntPtr device;
        internal IntPtr context;
        internal IntPtr staging;
        IDirect3DDevice winDevice;
        GraphicsCaptureItem item;
        Direct3D11CaptureFramePool pool;
        GraphicsCaptureSession session;
        IntPtr target;
        /// <summary>
        /// poolSize is the size the frame pool was last created or recreated with; stagingSize is
        /// the size staging was created for.
        /// </summary>
        Size poolSize;
        Size stagingSize;
        /// <summary>
        /// Copy of the most recent cropped image, handed back as a fresh copy when no new frame is
        /// queued.
        /// </summary>
        Bitmap last;
        /// <summary>
        /// Last value applied by Report; it starts at 0, below the clamp floor, so the first call
        /// with a session always applies.
        /// </summary>
        int interval;
        bool disposed;
        bool closedRegistered;
        /// <summary>
        /// Written by OnItemClosed and read by Closed; volatile so the write is seen without a
        /// lock.
        /// </summary>
        volatile bool closed;
        /// <summary>
        /// The same delegate instance is kept so Dispose can remove it from item.Closed.
        /// </summary>
        Windows.Foundation.TypedEventHandler<GraphicsCaptureItem, object> closedHandler;
        /// <summary>
        /// True only when the latest Capture call returned a copy of the cached frame.
        /// </summary>
        public bool ReusedFrame { get; private set; }

        [DllImport("d3d11.dll", EntryPoint = "D3D11CreateDevice")]
        internal static extern int CreateD3D11Device(IntPtr adapter, uint driverType, IntPtr software, uint flags, IntPtr featureLevels, uint featureLevelCount, uint sdkVersion, out IntPtr createdDevice, out uint featureLevel, out IntPtr immediateContext);

        [DllImport("d3d11.dll", EntryPoint = "CreateDirect3D11DeviceFromDXGIDevice")]
        static extern int CreateDirect3D11DeviceFromDXGIDevice(IntPtr dxgiDevice, out IntPtr graphicsDevice);

        [DllImport("user32.dll", EntryPoint = "IsWindow")]
        static extern bool IsWindow(IntPtr hwnd);

        [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
        static extern bool GetWindowRect(IntPtr hwnd, out WindowRect rect);

        [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")]
        static extern int DwmGetWindowAttribute(IntPtr hwnd, int attribute, out WindowRect value, int size);

        [StructLayout(LayoutKind.Sequential)]
        struct WindowRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
            public Rectangle Value
            {
                get { return Rectangle.FromLTRB(Left, Top, Right, Bottom); }
            }
        }

        /// <summary>
        /// Reads the object's vtable pointer, then the function pointer at slot times pointer size,
        /// and wraps it as delegate T; slot 5 on 64-bit reads offset 40.
        /// </summary>
        internal static T GetComDelegate<T>(IntPtr comObject, int slot) where T : class
        {
            return Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(Marshal.ReadIntPtr(comObject), slot * IntPtr.Size), typeof(T)) as T;
        }
        /// <summary>
        /// Negative HRESULTs become exceptions; zero and positive codes pass.
        /// </summary>
        internal static void ThrowIfFailed(int hr)
        {
            if (hr < 0) Marshal.ThrowExceptionForHR(hr);
        }
        /// <summary>
        /// The caller's variable is zeroed after Release, so a second call on it does nothing.
        /// </summary>
        internal static void ReleaseComObject(ref IntPtr pointer)
        {
            if (pointer != IntPtr.Zero)
            {
                Marshal.Release(pointer);
                pointer = IntPtr.Zero;
            }
        }
        /// <summary>
        /// True after the Closed event, after Dispose clears target, before Attach sets it, or once
        /// the handle no longer names a window.
        /// </summary>
        public bool Closed { get { return closed || target == IntPtr.Zero || !IsWindow(target); } }

        public void Attach(IntPtr hwnd)
        {
            if (!GraphicsCaptureSession.IsSupported()) throw new NotSupportedException("Window capture is unavailable");
            target = hwnd;
            uint featureLevel;
            // The out parameters fill the device and context fields directly, so they stay set for
            // Dispose to release even if a later step in Attach throws.
            ThrowIfFailed(CreateD3D11Device(IntPtr.Zero, 1u, IntPtr.Zero, 32u,
                IntPtr.Zero, 0u, 7u, out device, out featureLevel, out context));
            // Intermediate pointers start at zero so the finally block releases only those
            // actually obtained.
            var dxgiDevice = IntPtr.Zero;
            var graphicsDevice = IntPtr.Zero;
            var itemPointer = IntPtr.Zero;
            try
            {
                var iid = new Guid("54EC77FA-1377-44E6-8C32-88FD5F44C84C");
                ThrowIfFailed(Marshal.QueryInterface(device, ref iid, out dxgiDevice));
                ThrowIfFailed(CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice, out graphicsDevice));
                winDevice = (IDirect3DDevice)Marshal.GetObjectForIUnknown(graphicsDevice);
                var interop = (IGraphicsCaptureItemInterop)WindowsRuntimeMarshal.GetActivationFactory(typeof(GraphicsCaptureItem));
                iid = new Guid("79C3F95B-31F7-4EC2-A464-632EF5D30760");
                itemPointer = interop.CreateForWindow(hwnd, ref iid);
                item = (GraphicsCaptureItem)Marshal.GetObjectForIUnknown(itemPointer);
            }
            finally
            {
                // The managed wrappers from GetObjectForIUnknown hold their own references, so the
                // raw pointers are released whether or not the block succeeded.
                ReleaseComObject(ref itemPointer);
                ReleaseComObject(ref graphicsDevice);
                ReleaseComObject(ref dxgiDevice);
            }
            // closedRegistered lets Dispose unsubscribe only when this point was reached.
            closedHandler = OnItemClosed;
            item.Closed += closedHandler;
            closedRegistered = true;
            var size = item.Size;
            ValidateSize(size.Width, size.Height);
            poolSize = new Size(size.Width, size.Height);
            // Two buffers at the item's size; the Recreate call in Capture uses the same format
            // and count.
            pool = Direct3D11CaptureFramePool.CreateFreeThreaded(winDevice, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, size);
            session = pool.CreateCaptureSession(item);
            // Each optional session property is set only when ApiInformation reports it on this
            // system, and any failure is ignored so capture still starts.
            try { if (IsSessionPropertyPresent("IsCursorCaptureEnabled")) DisableCursorCapture(); } catch { }
            try { if (IsSessionPropertyPresent("IncludeSecondaryWindows")) DisableSecondaryWindows(); } catch { }
            // Applies an initial 100 ms minimum update interval before capture starts.
            Report(100);
            var permission = Automation.CaptureAccess.RequestAccess();
            // If access is already granted the border is turned off at once; otherwise
            // DisableBorderWhenPermitted waits for the task.
            if (permission.Status == TaskStatus.RanToCompletion && permission.Result) TryDisableBorder();
            else DisableBorderWhenPermitted(permission);
            session.StartCapture();
        }
        static void ValidateSize(int width, int height)
        {
            if (width < 1 || height < 1 || width > 16384 || height > 16384) throw new InvalidOperationException("Invalid window capture dimensions");
        }
        /// <summary>
        /// Checks the property by type name at run time, so one build can run on systems with and
        /// without each member.
        /// </summary>
        static bool IsSessionPropertyPresent(string property)
        {
            return ApiInformation.IsPropertyPresent("Windows.Graphics.Capture.GraphicsCaptureSession", property);
        }
        /// <summary>
        /// NoInlining keeps each property access in its own method, so the member is bound only
        /// when that method runs, after the presence check.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void DisableCursorCapture() { session.IsCursorCaptureEnabled = false; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        void DisableSecondaryWindows() { session.IncludeSecondaryWindows = false; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        void SetMinUpdateInterval(int milliseconds) { session.MinUpdateInterval = TimeSpan.FromMilliseconds(milliseconds); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        void DisableBorder() { session.IsBorderRequired = false; }
        void TryDisableBorder()
        {
            // The async path can finish after Dispose has cleared session, so both are checked
            // first.
            if (disposed || session == null) return;
            try { if (IsSessionPropertyPresent("IsBorderRequired")) DisableBorder(); } catch { }
        }
        /// <summary>
        /// async void lets Attach carry on without waiting; a faulted permission task is caught
        /// here because there is no returned task to carry the exception.
        /// </summary>
        async void DisableBorderWhenPermitted(Task<bool> permission)
        {
            try
            {
                if (await permission) TryDisableBorder();
            }
            catch
            {
            }
        }

        public void Report(int milliseconds)
        {
            // Clamps to 33..1000 ms: 10 becomes 33 and 5000 becomes 1000.
            milliseconds = Math.Max(33, Math.Min(1000, milliseconds));
            // Equal values, and calls made before Attach creates a session, skip the session
            // update.
            if (interval == milliseconds || session == null) return;
            interval = milliseconds;
            try { if (IsSessionPropertyPresent("MinUpdateInterval")) SetMinUpdateInterval(milliseconds); } catch { }
        }
        internal static Rectangle ComputeCropRegion(Size frameSize, Rectangle client, Rectangle extendedFrame, Rectangle windowRect)
        {
            // A frame already the client's size is used whole.
            if (frameSize == client.Size) return new Rectangle(Point.Empty, client.Size);
            // The extended frame is tried before the window rectangle; the first whose size equals
            // the frame and whose client offset fits gives the crop. Frame 1936x1119 at (-8,0)
            // with client 1920x1080 at (0,31) gives crop (8,31,1920,1080). Client must use the
            // same screen coordinates as both frames.
            Rectangle[] candidates = { extendedFrame, windowRect };
            foreach (var frame in candidates)
            {
                if (frame.Size != frameSize) continue;
                var crop = new Rectangle(client.Left - frame.Left, client.Top - frame.Top, client.Width, client.Height);
                if (new Rectangle(Point.Empty, frameSize).Contains(crop)) return crop;
            }
            throw new InvalidOperationException("Window frame/client geometry mismatch");
        }
        public Bitmap Capture(Rectangle client)
        {
            // Cleared first so a throw or null return never keeps the previous flag.
            ReusedFrame = false;
            if (disposed || Closed) throw new InvalidOperationException("Capture window closed");
            Direct3D11CaptureFrame frame = null;
            try
            {
                // Takes at most two queued frames, disposing the older, so the newest available
                // one is used.
                for (var i = 0; i < 2; i++)
                {
                    var next = pool.TryGetNextFrame();
                    if (next == null) break;
                    if (frame != null) frame.Dispose();
                    frame = next;
                }
                if (frame == null)
                {
                    // With no new frame, a copy of the cache is returned only while the requested
                    // client size still matches; otherwise null.
                    if (last != null && last.Size == client.Size)
                    {
                        ReusedFrame = true;
                        return new Bitmap(last);
                    }
                    return null;
                }
                var size = frame.ContentSize;
                ValidateSize(size.Width, size.Height);
                // On a size change the frame is dropped, the cached bitmap of the old size is
                // discarded and the pool recreated; null is returned until a frame of the new size
                // arrives.
                if (size.Width != poolSize.Width || size.Height != poolSize.Height)
                {
                    frame.Dispose();
                    frame = null;
                    if (last != null)
                    {
                        last.Dispose();
                        last = null;
                    }
                    pool.Recreate(winDevice, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, size);
                    poolSize = new Size(size.Width, size.Height);
                    // Only a permission already granted turns the border off here; this path has
                    // no asynchronous retry.
                    var permission = Automation.CaptureAccess.RequestAccess();
                    if (permission.Status == TaskStatus.RanToCompletion && permission.Result) TryDisableBorder();
                    return null;
                }
                WindowRect windowRect;
                if (!GetWindowRect(target, out windowRect)) throw new InvalidOperationException("Window geometry unavailable");
                WindowRect extendedFrame;
                // The window rectangle stands in when the DWM query fails.
                if (DwmGetWindowAttribute(target, 9, out extendedFrame, Marshal.SizeOf(typeof(WindowRect))) < 0) extendedFrame = windowRect;
                // poolSize equals this frame's size here, since mismatches returned above.
                var crop = ComputeCropRegion(poolSize, client, extendedFrame.Value, windowRect.Value);
                var surface = (IDirect3DDxgiInterfaceAccess)frame.Surface;
                var textureIid = new Guid("6F15AAF2-D208-4E89-9AB4-489535D34F9C");
                // GetInterface returns a referenced texture pointer, released in the inner finally
                // after the copy.
                var texture = surface.GetInterface(ref textureIid);
                Bitmap image;
                try
                {
                    image = CropFrame(texture, crop);
                    // The caller gets image while a separate copy is cached, so disposing one
                    // leaves the other intact.
                    if (last != null) last.Dispose();
                    last = new Bitmap(image);
                    return image;
                }
                finally
                {
                    ReleaseComObject(ref texture);
                }
            }
            finally
            {
                // Disposes the frame on every exit; the resize path already set it to null.
                if (frame != null) frame.Dispose();
            }
        }
        internal Bitmap CropFrame(IntPtr texture, Rectangle crop)
        {
            Texture2DDesc desc;
            // The source texture's size is read to confirm the crop lies inside it.
            GetComDelegate<TextureGetDesc>(texture, 10).Invoke(texture, out desc);
            if (!new Rectangle(0, 0, (int)desc.Width, (int)desc.Height).Contains(crop))
                throw new InvalidOperationException("Crop outside capture texture");
            // Staging is reused while the crop size stays the same and is rebuilt when it changes.
            if (staging == IntPtr.Zero || stagingSize != crop.Size)
            {
                ReleaseComObject(ref staging);
                desc = new Texture2DDesc
                {
                    Width = (uint)crop.Width,
                    Height = (uint)crop.Height,
                    MipLevels = 1u,
                    ArraySize = 1u,
                    Format = 87u,
                    SampleCount = 1u,
                    Usage = 3u,
                    CpuAccess = 131072u
                };
                ThrowIfFailed(GetComDelegate<CreateTexture>(device, 5).Invoke(device, ref desc, IntPtr.Zero, out staging));
                stagingSize = crop.Size;
            }
            // The box selects the crop in the source; Front stays 0 and Back 1 spans a single
            // depth slice.
            var box = new BoxRegion { Left = (uint)crop.Left, Top = (uint)crop.Top, Right = (uint)crop.Right, Bottom = (uint)crop.Bottom, Back = 1u };
            // The region lands at the staging origin, so staging holds exactly the crop.
            GetComDelegate<CopyRegion>(context, 46).Invoke(context, staging, 0u, 0u, 0u, 0u, texture, 0u, ref box);
            MappedSubresource mapped;
            // A failed map throws before the try, so Unmap runs only after a successful map.
            ThrowIfFailed(GetComDelegate<TextureMap>(context, 14).Invoke(context, staging, 0u, 1u, 0u, out mapped));
            try
            {
                var image = new Bitmap(crop.Width, crop.Height, PixelFormat.Format32bppArgb);
                try
                {
                    var bits = image.LockBits(new Rectangle(Point.Empty, image.Size), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                    try
                    {
                        var row = new byte[crop.Width * 4];
                        for (var y = 0; y < crop.Height; y++)
                        {
                            // Rows are read at RowPitch, which can exceed the row width, and
                            // written at the bitmap's Stride; checked turns an overflowing offset
                            // into an exception.
                            Marshal.Copy(IntPtr.Add(mapped.Data, checked(y * (int)mapped.RowPitch)), row, 0, row.Length);
                            // Every fourth byte from index 3 is the alpha of a Format32bppArgb
                            // pixel, set to 255 so each pixel is opaque whatever alpha the frame
                            // carried.
                            for (var x = 3; x < row.Length; x += 4) row[x] = 255;
                            Marshal.Copy(row, 0, IntPtr.Add(bits.Scan0, y * bits.Stride), row.Length);
                        }
                    }
                    finally
                    {
                        image.UnlockBits(bits);
                    }
                    return image;
                }
                catch
                {
                    // The half-built bitmap is disposed before rethrowing; the outer finally still
                    // unmaps staging.
                    image.Dispose();
                    throw;
                }
            }
            finally
            {
                GetComDelegate<UnmapTexture>(context, 15).Invoke(context, staging, 0u);
            }
        }

        public void Dispose()
        {
            // Repeat calls return at once; closed is set so Closed reports true afterwards.
            if (disposed) return;
            disposed = true;
            closed = true;
            if (closedRegistered && item != null)
            {
                // Unsubscribe failures are ignored so the remaining cleanup still runs.
                try { item.Closed -= closedHandler; } catch { }
                closedRegistered = false;
            }
            try { if (session != null) session.Dispose(); } catch { }
            session = null;
            try { if (pool != null) pool.Dispose(); } catch { }
            pool = null;
            if (last != null)
            {
                last.Dispose();
                last = null;
            }
            // Staging and context are released before the device that created them.
            ReleaseComObject(ref staging);
            ReleaseComObject(ref context);
            try { if (winDevice != null) winDevice.Dispose(); } catch { }
            winDevice = null;
            ReleaseComObject(ref device);
            item = null;
            closedHandler = null;
            // Clearing target also makes Closed true apart from the flag.
            target = IntPtr.Zero;
        }

        void OnItemClosed(GraphicsCaptureItem sender, object args)
        {
            // Only sets the flag; the next Capture call then throws.
            closed = true;
        }

        [ComImport]
        [Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IGraphicsCaptureItemInterop
        {
            IntPtr CreateForWindow(IntPtr window, ref Guid iid);
            IntPtr CreateForMonitor(IntPtr monitor, ref Guid iid);
        }
        /// <summary>
        /// Field order must follow the native descriptor layout, since the struct is passed by
        /// reference to native calls.
        /// </summary>
        internal struct Texture2DDesc
        {
            public uint Width;
            public uint Height;
            public uint MipLevels;
            public uint ArraySize;
            public uint Format;
            public uint SampleCount;
            public uint SampleQuality;
            public uint Usage;
            public uint BindFlags;
            public uint CpuAccess;
            public uint MiscFlags;
        }
        internal struct BoxRegion
        {
            public uint Left;
            public uint Top;
            public uint Front;
            public uint Right;
            public uint Bottom;
            public uint Back;
        }
        /// <summary>
        /// Delegates for vtable entries fetched by GetComDelegate; their parameter lists must match
        /// the native signatures exactly.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal delegate void TextureGetDesc(IntPtr texture, out Texture2DDesc desc);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal delegate int TextureMap(IntPtr context, IntPtr resource, uint subresource, uint mapType, uint mapFlags, out MappedSubresource mapped);
        [ComImport]
        [Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IDirect3DDxgiInterfaceAccess
        {
            IntPtr GetInterface(ref Guid iid);
        }
        internal struct MappedSubresource
        {
            public IntPtr Data;
            public uint RowPitch;
            public uint DepthPitch;
        }
        internal struct MappedVolume
        {
            public IntPtr Data;
            public uint RowPitch;
            public uint SlicePitch;
        }
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal delegate int CreateTexture(IntPtr device, ref Texture2DDesc desc, IntPtr initialData, out IntPtr texture);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal delegate void CopyRegion(IntPtr context, IntPtr destination, uint destinationSubresource, uint destinationX, uint destinationY, uint destinationZ, IntPtr source, uint sourceSubresource, ref BoxRegion box);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal delegate void UnmapTexture(IntPtr context, IntPtr resource, uint subresource);
    }
}
