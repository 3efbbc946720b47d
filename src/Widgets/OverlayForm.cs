/*
 * Shows a bitmap as a borderless, topmost, click-through window whose pixels, alpha included, are
 * pushed with UpdateLayeredWindow instead of WinForms painting. The form keeps its own copy of the
 * image. Moving, resizing, showing or replacing the image all lead to Render, which composes a
 * premultiplied bitmap, selects it into a memory DC and hands it to the window. In native mode the
 * image keeps its own pixel size and the location given to MoveTo; otherwise it is stretched to
 * the client area.
 */
namespace Widgets
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Drawing.Imaging;
    using System.Runtime.InteropServices;
    using System.Web.Script.Serialization;
    using System.Windows.Forms;

    sealed class OverlayForm : Form
    {
        /// <summary>
        /// The form's own copy of the caller's bitmap; ReplaceImage swaps it, and disposal sets it
        /// to null so Render stops.
        /// </summary>
        Bitmap image;
        readonly bool nativePixels;
        /// <summary>
        /// Location passed to MoveTo, used instead of Left and Top when nativePixels is set.
        /// </summary>
        Point nativePosition;

        [DllImport("user32.dll")]
        static extern IntPtr GetDC(IntPtr hwnd);
        [DllImport("user32.dll")]
        static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
        [DllImport("gdi32.dll")]
        static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll")]
        static extern bool DeleteDC(IntPtr dc);
        [DllImport("gdi32.dll")]
        static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
        [DllImport("gdi32.dll")]
        static extern bool DeleteObject(IntPtr obj);
        [DllImport("user32.dll", SetLastError = true)]
        static extern bool UpdateLayeredWindow(
            IntPtr hwnd,
            IntPtr screenDc,
            ref NativePoint position,
            ref NativeSize size,
            IntPtr memoryDc,
            ref NativePoint source,
            int key,
            ref BlendFunction blend,
            int flags);

        /// <summary>
        /// Advances only after a successful UpdateLayeredWindow call, so a change means a new
        /// surface was pushed.
        /// </summary>
        public int SurfaceVersion { get; private set; }
        public void SaveImage(string path)
        {
            // Saves the stored source copy, not the composed or stretched surface.
            image.Save(path, ImageFormat.Png);
        }

        public OverlayForm(Bitmap source, bool native = false)
        {
            nativePixels = native;
            image = new Bitmap(source);
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Color.Black;
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.Manual;
            MaximumSize = new Size(16384, 16384);
            DoubleBuffered = true;
        }

        public void MoveTo(Rectangle frame)
        {
            // nativePosition must be set before Bounds, because setting Bounds can raise
            // OnSizeChanged, which renders and reads it.
            nativePosition = frame.Location;
            Bounds = frame;
            Render();
        }

        public void ReplaceImage(Bitmap replacement)
        {
            Bitmap old = image;
            // The copy is made before the old image is disposed, so the field never refers to a
            // disposed bitmap.
            image = new Bitmap(replacement);
            old.Dispose();
            Render();
        }

        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }

        protected override CreateParams CreateParams
        {
            get
            {
                var parameters = base.CreateParams;
                parameters.ExStyle |= 0x08000000 | 0x00080000 | 0x00000020; // No activate, layered, click-through.
                return parameters;
            }
        }

        protected override void WndProc(ref Message m)
        {
            // Answering WM_NCHITTEST with HTTRANSPARENT passes mouse hits to the windows
            // underneath.
            if (m.Msg == 0x0084)
            {
                m.Result = new IntPtr(-1);
                return;
            }
            // Answering WM_MOUSEACTIVATE with MA_NOACTIVATE keeps clicks from activating the
            // overlay.
            if (m.Msg == 0x21)
            {
                m.Result = new IntPtr(3);
                return;
            }
            base.WndProc(ref m);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Render();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            Render();
        }

        void Render()
        {
            // Returns early until the handle exists and the client area is non-empty, and once
            // disposal starts; OnShown calls Render again once the form is shown.
            if (Disposing || IsDisposed || !IsHandleCreated || image == null || ClientSize.Width < 1 || ClientSize.Height < 1)
                return;
            using (var display = new Bitmap(nativePixels ? image.Width : ClientSize.Width, nativePixels ? image.Height : ClientSize.Height, PixelFormat.Format32bppPArgb))
            {
                using (var graphics = Graphics.FromImage(display))
                {
                    graphics.Clear(Color.Transparent);
                    graphics.DrawImage(image, new Rectangle(Point.Empty, display.Size));
                }
                var screen = GetDC(IntPtr.Zero);
                IntPtr memory = IntPtr.Zero, bitmap = IntPtr.Zero, old = IntPtr.Zero;
                try
                {
                    memory = CreateCompatibleDC(screen);
                    // A background colour of zero keeps transparent pixels transparent in the
                    // HBITMAP.
                    bitmap = display.GetHbitmap(Color.FromArgb(0));
                    old = SelectObject(memory, bitmap);
                    var position = new NativePoint(nativePixels ? nativePosition.X : Left, nativePixels ? nativePosition.Y : Top);
                    var size = new NativeSize(display.Width, display.Height);
                    var source = new NativePoint(0, 0);
                    // AC_SRC_OVER with AC_SRC_ALPHA and full constant alpha lets per-pixel alpha
                    // alone control the blend; flag 0x02 (ULW_ALPHA) applies it.
                    var blend = new BlendFunction { Op = 0x00, Flags = 0x00, Alpha = 255, Format = 0x01 };
                    // On failure this throws with the Win32 error code; the finally block still
                    // releases every handle, and SurfaceVersion is not advanced.
                    if (!UpdateLayeredWindow(Handle, screen, ref position, ref size, memory, ref source, 0, ref blend, 0x02))
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                finally
                {
                    // The original object is selected back before the bitmap is deleted, because
                    // GDI cannot delete a bitmap still selected into a DC.
                    if (old != IntPtr.Zero)
                        SelectObject(memory, old);
                    if (bitmap != IntPtr.Zero)
                        DeleteObject(bitmap);
                    if (memory != IntPtr.Zero)
                        DeleteDC(memory);
                    if (screen != IntPtr.Zero)
                        ReleaseDC(IntPtr.Zero, screen);
                }
                SurfaceVersion++;
            }
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Intentionally transparent for the native click-through overlay.
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // UpdateLayeredWindow owns the full pixel surface.
        }

        protected override void Dispose(bool disposing)
        {
            // The image is detached before base.Dispose and released after it, so any Render
            // during teardown finds it null.
            Bitmap old = null;
            if (disposing)
            {
                old = image;
                image = null;
            }
            try
            {
                base.Dispose(disposing);
            }
            finally
            {
                if (old != null)
                    old.Dispose();
            }
        }

        struct NativePoint
        {
            public int X, Y;
            public NativePoint(int x, int y) { X = x; Y = y; }
        }

        struct NativeSize
        {
            public int W, H;
            public NativeSize(int w, int h) { W = w; H = h; }
        }

        /// <summary>
        /// Pack 1 keeps the four bytes in order with no padding, matching the native BLENDFUNCTION
        /// layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct BlendFunction
        {
            public byte Op, Flags, Alpha, Format;
        }
    }
}
