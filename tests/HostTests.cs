/*
 * Checks two screen-reading pieces of the host on real pixels. The first draws a known line of
 * text into a bitmap and expects recognition to return its three words in reading order with boxes
 * inside the image. The second shows a borderless window with a coloured patch and captures its
 * client area through WindowFrameCapture while the window backend refuses. It expects the
 * screen-copy path to deliver exact pixels and the backend's error to be kept.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Automation;
using Windows.Globalization;
using Windows.Media.Ocr;
using Xunit;

public class HostTests
{
    [Fact]
    public void OcrReadsTheWordsOfARenderedLine()
    {
        using (var image = new Bitmap(640, 80))
        using (var graphics = Graphics.FromImage(image))
        using (var font = new Font(FontFamily.GenericSansSerif, 28f))
        {
            graphics.Clear(Color.White);
            graphics.DrawString("Exalted Orb 125", font, Brushes.Black, 12, 16);
            var engine = OcrEngine.TryCreateFromLanguage(new Language("en-US"));
            var result = PanelScanner.RecognizeAsync(image, engine).GetAwaiter().GetResult();
            var words = result.Lines.SelectMany(line => line.Words).ToList();
            Assert.Equal(new[] { "Exalted", "Orb", "125" }, words.Select(word => word.Text));
            // Besides the text, the first word's box must end before the second word's box begins,
            // and the last word must end inside the 640-pixel width, so the boxes come back in
            // image coordinates.
            Assert.True(words[0].BoundingRect.Right <= words[1].BoundingRect.Left && words[2].BoundingRect.Right < 640);
        }
    }

    [Fact]
    public void FrameCaptureFallsBackToTheFormsScreenPixelsAndKeepsTheBackendError() => UiThread.Run(() =>
    {
        // The tracker's own pieces: its backend factory and its screen copy.
        var screen = (Func<Rectangle, Bitmap>)Delegate.CreateDelegate(typeof(Func<Rectangle, Bitmap>),
            typeof(OverlayForm).GetMethod("CaptureScreen", BindingFlags.NonPublic | BindingFlags.Static));
        // Records every exclude flag the capture hands to its protect callback; the test expects
        // exactly one call, with true.
        var protect = new List<bool>();
        // Counts how often the backend factory runs; with the backoff in force it must stay at
        // one.
        int created = 0;
        using (var form = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Location = new Point(100, 120), ClientSize = new Size(200, 150), BackColor = Color.FromArgb(30, 80, 150) })
        using (var patch = new Panel { Location = new Point(50, 40), Size = new Size(20, 10), BackColor = Color.FromArgb(200, 40, 10) })
        using (var capture = new WindowFrameCapture(() => { created++; return new Capture.WindowCapture(); }, exclude => { protect.Add(exclude); return true; }, screen))
        {
            form.Controls.Add(patch);
            form.Show();
            Bitmap frame = null;
            var client = form.RectangleToScreen(form.ClientRectangle);
            // Polls for up to five seconds, pumping messages so the window paints, until both a
            // patch pixel and a background pixel show their colours; the last frame taken is kept
            // for the asserts.
            for (var deadline = DateTime.UtcNow.AddSeconds(5); DateTime.UtcNow < deadline; System.Threading.Thread.Sleep(20))
            {
                Application.DoEvents();
                frame?.Dispose();
                frame = capture.CaptureFrame(form.Handle, client);
                // Point (55, 45) lies inside the patch, which covers x 50 to 69 and y 40 to 49 of
                // the client area.
                if (frame.GetPixel(55, 45).ToArgb() == patch.BackColor.ToArgb() && frame.GetPixel(5, 5).ToArgb() == form.BackColor.ToArgb()) break;
            }
            using (frame)
            {
                Assert.Equal(client.Size, frame.Size);
                Assert.Equal(patch.BackColor.ToArgb(), frame.GetPixel(55, 45).ToArgb());
                // (49, 45) is one pixel left of the patch and (199, 149) is the last client pixel,
                // so the frame is neither shifted nor cropped.
                Assert.Equal(form.BackColor.ToArgb(), frame.GetPixel(49, 45).ToArgb());
                Assert.Equal(form.BackColor.ToArgb(), frame.GetPixel(199, 149).ToArgb());
            }
            // The backend refused once; the 10 s backoff keeps its error and the screen path.
            Assert.Equal(1, created);
            Assert.Equal("NotSupportedException: Window capture is unavailable", capture.LastError);
            Assert.False(capture.Direct);
            // FrameVersion is expected to stay 0 while only the screen path has served frames.
            Assert.Equal(0, capture.FrameVersion);
            Assert.Equal(new[] { true }, protect);
        }
    });
}
