// Stand-in for the WinRT (Windows.*) APIs that these machines lack.
// Window capture reports itself unsupported, so callers take their screen-copy path; OCR runs Debian's tesseract CLI.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    internal delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
    internal enum AsyncStatus { Started, Completed, Canceled, Error }
    internal interface IAsyncOperation<TResult>
    {
        AsyncStatus Status { get; }
        TResult GetResults();
        void Cancel();
        void Close();
    }
    internal sealed class TaskOperation<TResult> : IAsyncOperation<TResult>
    {
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        readonly Task<TResult> task;
        internal TaskOperation(Func<CancellationToken, TResult> work) { task = Task.Run(() => work(cancel.Token)); }
        /// <summary>
        /// Once Cancel has been called this reports Canceled even if the work had already finished,
        /// whereas the platform operation keeps Completed when cancelled after completion.
        /// </summary>
        public AsyncStatus Status => !task.IsCompleted ? AsyncStatus.Started : cancel.IsCancellationRequested || task.IsCanceled ? AsyncStatus.Canceled : task.IsFaulted ? AsyncStatus.Error : AsyncStatus.Completed;
        public TResult GetResults()
        {
            if (!task.IsCompleted) throw new InvalidOperationException("Operation has not completed");
            if (Status == AsyncStatus.Canceled) throw new OperationCanceledException();
            return task.GetAwaiter().GetResult();
        }
        public void Cancel() { cancel.Cancel(); }
        public void Close() { cancel.Dispose(); }
    }
    internal struct Rect
    {
        public Rect(double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; }
        public double X { get; }
        public double Y { get; }
        public double Width { get; }
        public double Height { get; }
        public double Left => X;
        public double Top => Y;
        public double Right => X + Width;
        public double Bottom => Y + Height;
    }
}
namespace Windows.Foundation.Metadata
{
    // None of the optional capture members exist on this host.
    internal static class ApiInformation
    {
        public static bool IsMethodPresent(string typeName, string methodName) { return false; }
        public static bool IsPropertyPresent(string typeName, string propertyName) { return false; }
    }
}
namespace Windows.Globalization
{
    internal sealed class Language
    {
        /// <summary>
        /// The tag is stored exactly as given, without the validation the platform constructor
        /// applies.
        /// </summary>
        public Language(string languageTag) { LanguageTag = languageTag; }
        public string LanguageTag { get; }
    }
}
namespace Windows.Graphics { internal struct SizeInt32 { public int Width; public int Height; } }
namespace Windows.Graphics.Capture
{
    using Windows.Foundation;
    using Windows.Graphics.DirectX;
    using Windows.Graphics.DirectX.Direct3D11;
    using Windows.Security.Authorization.AppCapabilityAccess;
    // No instance is ever made: IsSupported is false and the factories refuse.
    internal sealed class GraphicsCaptureItem
    {
        /// <summary>
        /// Handlers added to Closed are dropped, so this event never fires, unlike the platform
        /// one.
        /// </summary>
        public event TypedEventHandler<GraphicsCaptureItem, object> Closed { add { } remove { } }
        public SizeInt32 Size { get; }
    }
    internal sealed class GraphicsCaptureSession : IDisposable
    {
        public static bool IsSupported() { return false; }
        public bool IsCursorCaptureEnabled { get; set; }
        public bool IncludeSecondaryWindows { get; set; }
        public bool IsBorderRequired { get; set; }
        public TimeSpan MinUpdateInterval { get; set; }
        public void StartCapture() { throw new NotSupportedException(); }
        public void Dispose() { }
    }
    internal sealed class Direct3D11CaptureFramePool : IDisposable
    {
        public static Direct3D11CaptureFramePool CreateFreeThreaded(IDirect3DDevice device, DirectXPixelFormat format, int buffers, SizeInt32 size) { throw new NotSupportedException(); }
        public GraphicsCaptureSession CreateCaptureSession(GraphicsCaptureItem item) { throw new NotSupportedException(); }
        public Direct3D11CaptureFrame TryGetNextFrame() { return null; }
        public void Recreate(IDirect3DDevice device, DirectXPixelFormat format, int buffers, SizeInt32 size) { throw new NotSupportedException(); }
        public void Dispose() { }
    }
    internal sealed class Direct3D11CaptureFrame : IDisposable
    {
        public SizeInt32 ContentSize { get; }
        public IDirect3DSurface Surface { get; }
        public void Dispose() { }
    }
    internal enum GraphicsCaptureAccessKind { Borderless }
    internal static class GraphicsCaptureAccess
    {
        /// <summary>
        /// Throws at once, where the platform call returns an operation that reports the access
        /// status.
        /// </summary>
        public static IAsyncOperation<AppCapabilityAccessStatus> RequestAccessAsync(GraphicsCaptureAccessKind kind) { throw new NotSupportedException(); }
    }
}
namespace Windows.Graphics.DirectX { internal enum DirectXPixelFormat { B8G8R8A8UIntNormalized = 87 } }
namespace Windows.Graphics.DirectX.Direct3D11
{
    internal interface IDirect3DDevice : IDisposable { }
    internal interface IDirect3DSurface : IDisposable { }
}
namespace Windows.Graphics.Imaging
{
    internal enum BitmapPixelFormat { Bgra8 }
    internal enum BitmapAlphaMode { Ignore }
    internal sealed class SoftwareBitmap : IDisposable
    {
        internal readonly Bitmap Image;
        // Bgra8 with the alpha ignored is what 32bpp RGB holds.
        public SoftwareBitmap(BitmapPixelFormat format, int width, int height, BitmapAlphaMode alpha) { Image = new Bitmap(width, height, PixelFormat.Format32bppRgb); }
        /// <summary>
        /// Takes a byte array instead of the platform's IBuffer and does not check its length; rows
        /// of Width×4 bytes are copied, so a short buffer fails inside Marshal.Copy.
        /// </summary>
        public void CopyFromBuffer(byte[] buffer)
        {
            var data = Image.LockBits(new Rectangle(Point.Empty, Image.Size), ImageLockMode.WriteOnly, Image.PixelFormat);
            try { for (var y = 0; y < Image.Height; y++) Marshal.Copy(buffer, y * Image.Width * 4, IntPtr.Add(data.Scan0, y * data.Stride), Image.Width * 4); }
            finally { Image.UnlockBits(data); }
        }
        public void Dispose() { Image.Dispose(); }
    }
}
namespace Windows.Media.Ocr
{
    using Windows.Foundation;
    using Windows.Globalization;
    using Windows.Graphics.Imaging;
    internal sealed class OcrEngine
    {
        // Language tags and the tesseract packs that read them.
        static readonly Dictionary<string, string> Packs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["en"] = "eng", ["ru"] = "rus", ["de"] = "deu", ["fr"] = "fra", ["es"] = "spa", ["pt"] = "por",
            ["ja"] = "jpn", ["ko"] = "kor", ["th"] = "tha", ["zh-Hans"] = "chi_sim", ["zh-Hant"] = "chi_tra"
        };
        static readonly Lazy<string[]> Installed = new Lazy<string[]>(() =>
        {
            try { return Run("--list-langs", CancellationToken.None).Split('\n').Skip(1).Select(line => line.Trim()).Where(line => line.Length > 0).ToArray(); }
            catch (System.ComponentModel.Win32Exception) { return new string[0]; }
        });
        readonly string pack;
        OcrEngine(string pack) { this.pack = pack; }

        // Tesseract keeps coordinates in 16 bits.
        public static uint MaxImageDimension => 32767;
        public static IReadOnlyList<Language> AvailableRecognizerLanguages => Packs.Where(pair => Installed.Value.Contains(pair.Value)).Select(pair => new Language(pair.Key)).ToList();

        public static OcrEngine TryCreateFromLanguage(Language language)
        {
            string pack;
            if (!Packs.TryGetValue(language.LanguageTag, out pack) && !Packs.TryGetValue(language.LanguageTag.Split('-')[0], out pack)) return null;
            return Installed.Value.Contains(pack) ? new OcrEngine(pack) : null;
        }

        /// <summary>
        /// Instead of the platform recogniser, the bitmap is written to a temporary PNG before the
        /// operation starts and tesseract reads that file, which is deleted when the run ends, also
        /// on failure or cancellation.
        /// </summary>
        public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
        {
            var file = Path.Combine(Path.GetTempPath(), "ocr-" + Guid.NewGuid().ToString("N") + ".png");
            bitmap.Image.Save(file, ImageFormat.Png);
            return new TaskOperation<OcrResult>(token =>
            {
                try { return Parse(Run("\"" + file + "\" stdout -l " + pack + " tsv", token)); }
                finally { File.Delete(file); }
            });
        }

        // TSV columns: level page block par line word left top width height conf text; level 5 rows are words.
        static OcrResult Parse(string tsv)
        {
            var lines = tsv.Split('\n').Select(row => row.TrimEnd('\r').Split('\t')).Where(cells => cells.Length == 12 && cells[0] == "5" && cells[11].Trim().Length > 0)
                .GroupBy(cells => string.Join(".", cells, 1, 4))
                .Select(line => new OcrLine(line.Select(cells => new OcrWord(cells[11].Trim(), new Rect(int.Parse(cells[6]), int.Parse(cells[7]), int.Parse(cells[8]), int.Parse(cells[9])))).ToList()))
                .ToList();
            return new OcrResult(lines);
        }

        static string Run(string arguments, CancellationToken token)
        {
            var start = new ProcessStartInfo("tesseract", arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
            // One thread: for the small images read here tesseract's thread start-up costs more than it saves.
            start.EnvironmentVariables["OMP_THREAD_LIMIT"] = "1";
            using (var process = Process.Start(start))
            using (token.Register(() => { try { process.Kill(); } catch (InvalidOperationException) { } }))
            {
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                token.ThrowIfCancellationRequested();
                if (process.ExitCode != 0) throw new InvalidOperationException("tesseract: " + error.Result.Trim());
                return output;
            }
        }
    }
    internal sealed class OcrResult
    {
        internal OcrResult(IReadOnlyList<OcrLine> lines) { Lines = lines; }
        public IReadOnlyList<OcrLine> Lines { get; }
        public string Text => string.Join(" ", Lines.Select(line => line.Text));
    }
    internal sealed class OcrLine
    {
        internal OcrLine(IReadOnlyList<OcrWord> words) { Words = words; }
        public IReadOnlyList<OcrWord> Words { get; }
        public string Text => string.Join(" ", Words.Select(word => word.Text));
    }
    internal sealed class OcrWord
    {
        internal OcrWord(string text, Rect boundingRect) { Text = text; BoundingRect = boundingRect; }
        public string Text { get; }
        public Rect BoundingRect { get; }
    }
}
namespace Windows.Security.Authorization.AppCapabilityAccess { internal enum AppCapabilityAccessStatus { Allowed } }
namespace Windows.Storage.Streams
{
    internal sealed class DataWriter : IDisposable
    {
        readonly MemoryStream stream = new MemoryStream();
        public void WriteBytes(byte[] value) { stream.Write(value, 0, value.Length); }
        public byte[] DetachBuffer() { var bytes = stream.ToArray(); stream.SetLength(0); return bytes; }
        public void Dispose() { stream.Dispose(); }
    }
}
