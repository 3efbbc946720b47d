using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using App.Vision;
using Xunit;

public class StashValuationTests
{
    static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
    // Template-07 cells (template pixels) with the stack drawn in each: name, fixture id, count.
    static readonly (int x, int y, string name, string id, int count)[] Stacks =
    {
        (31, 52, "Orb of Transmutation", "transmute", 40), (202, 52, "Orb of Alchemy", "alch", 7), (259, 52, "Regal Orb", "regal", 12),
        (31, 109, "Chaos Orb", "chaos", 25), (145, 109, "Exalted Orb", "exalted", 3), (202, 109, "Divine Orb", "divine", 2),
    };

    static object Field(object o, string name) => o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
    static void SetField(object o, string name, object value) => o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(o, value);

    static bool WaitFor(Func<bool> ready, int ms = 8000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (!ready() && DateTime.UtcNow < end) { Application.DoEvents(); Thread.Sleep(20); }
        return ready();
    }

    // A 1920x1080 frame: the stash header at (180,20) and the tab image at (14,121), as the tracker sees an open stash.
    static Bitmap StashFrame(string tab, bool stacks)
    {
        var frame = new Bitmap(1920, 1080);
        var glyphs = new JavaScriptSerializer().Deserialize<List<DigitReader.GlyphSample>>(File.ReadAllText(Path.Combine(Dir, "DigitSamples.json")));
        using (var g = Graphics.FromImage(frame))
        using (var header = new Bitmap(Path.Combine(Dir, "stash-header.png")))
        using (var page = new Bitmap(Path.Combine(Dir, tab)))
        using (var orb = new SolidBrush(Color.FromArgb(200, 120, 40)))
        {
            g.Clear(Color.Black);
            g.DrawImageUnscaled(header, 180, 20);
            g.DrawImageUnscaled(page, 14, 121);
            if (stacks)
                foreach (var s in Stacks)
                {
                    int x = 14 + s.x, y = 121 + s.y;
                    g.FillEllipse(orb, x + 12, y + 16, 30, 30);
                    int left = x + 2;
                    foreach (char c in s.count.ToString(CultureInfo.InvariantCulture))
                    {
                        var glyph = glyphs.First(p => p.digit[0] == c);
                        for (int gy = 0; gy < glyph.Height; gy++)
                            for (int gx = 0; gx < glyph.Width; gx++)
                                if (glyph.Bits[gy * glyph.Width + gx] == '1') frame.SetPixel(left + gx, y + 3 + gy, Color.White);
                        left += glyph.Width + 2;
                    }
                }
        }
        return frame;
    }

    static Automation.OverlayForm StartTracker(Bitmap frame)
    {
        var tracker = new Automation.OverlayForm(true, false);
        tracker.Show();
        Application.DoEvents();
        var book = MarketData.ParseCategoryOverview(File.ReadAllText(Path.Combine(Dir, "price-fixture.json")), "Fixture", MarketData.Categories[0]);
        tracker.GetType().GetMethod("ApplyPriceList", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(tracker, new object[] { book });
        SetField(tracker, "testFrame", frame);
        ((CheckBox)Field(tracker, "watch")).Checked = true;
        return tracker;
    }

    [Fact]
    public void OpenCurrencyTabShowsCountsPricesAndTotalAndClosedStashClearsThem()
    {
        UiThread.Run(() =>
        {
            using (var open = StashFrame("Templates/template-07.png", true))
            using (var closed = new Bitmap(1920, 1080))
            using (var tracker = StartTracker(open))
            {
                var status = (Label)Field(tracker, "status");
                Func<List<Widgets.ItemReading>> readings = () => (List<Widgets.ItemReading>)Field(tracker, "slotReadings");
                Assert.True(WaitFor(() => readings().Count(r => r.Count > 0) == Stacks.Length && Field(tracker, "totalHud") != null), status.Text + " " + readings().Count);
                var prices = (PriceBook)Field(tracker, "prices");
                decimal total = 0;
                foreach (var s in Stacks)
                {
                    var reading = readings().Single(r => r.SourceCell.X == s.x && r.SourceCell.Y == s.y);
                    Assert.Equal(s.count, reading.Count);
                    Assert.Equal("Currency:" + s.id, reading.ItemKey);
                    total += prices.Items.Single(i => i.Id == s.id).Value.Value * s.count;
                }
                Assert.Empty(readings().Where(r => r.Count > 0 && !Stacks.Any(s => s.x == r.SourceCell.X && s.y == r.SourceCell.Y)));
                Assert.Contains(":" + total.ToString(CultureInfo.InvariantCulture) + ":0:", (string)Field(tracker, "totalHudKey"));
                var guide = (Form)Field(tracker, "templatePreview");
                Assert.True(guide.Visible);
                string saved = Path.GetTempFileName();
                ((Widgets.OverlayForm)guide).SaveImage(saved);
                using (var labels = new Bitmap(saved))
                    foreach (var (x, y) in Stacks.Select(s => (s.x, s.y)).Concat(new[] { (88, 52) }))
                        Assert.True(Enumerable.Range(0, 53 * 53).Any(p => labels.GetPixel(x + p % 53, y + p / 53).A > 0) == (x != 88), "label at " + x + "," + y);
                File.Delete(saved);

                SetField(tracker, "testFrame", closed);
                Assert.True(WaitFor(() => Field(tracker, "templatePreview") == null && Field(tracker, "totalHud") == null && !((Form)Field(tracker, "overlay")).Visible), status.Text);
            }
        });
    }

    [Fact]
    public void UnknownTabHidesGuide()
    {
        UiThread.Run(() =>
        {
            using (var open = StashFrame("Templates/template-07.png", true))
            using (var unknown = StashFrame("Templates/template-07.png", false))
            using (var tracker = StartTracker(open))
            {
                var status = (Label)Field(tracker, "status");
                Assert.True(WaitFor(() => Field(tracker, "templatePreview") != null), status.Text);
                // Another tab: its label lights up in the tab strip above the grid, and no template fits its contents.
                using (var g = Graphics.FromImage(unknown)) { g.FillRectangle(Brushes.Magenta, 14, 121, 636, 640); g.FillRectangle(Brushes.Khaki, 120, 98, 90, 18); }
                SetField(tracker, "testFrame", unknown);
                Assert.True(WaitFor(() => Field(tracker, "templatePreview") == null && Field(tracker, "totalHud") == null && !((System.Windows.Forms.Timer)Field(tracker, "watcher3")).Enabled), status.Text);
            }
        });
    }
}
