/*
 * Runs the stash valuation path on a drawn template-07 currency tab. StockedFrame paints six orb
 * stacks and their counts into StashFrame. StartTracker gives a test-mode tracker fixture prices
 * and that frame, then ticks its watch box. The tests wait on the tracker's private fields for
 * per-cell readings, the total HUD and the label guide. They then swap testFrame for a black or
 * foreign frame to see these cleared. Stacks holds template pixels, and the frame puts the
 * template origin at 14,121, so drawing adds that offset while readings are matched in template
 * pixels.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using App.Vision;
using Xunit;
using static TestSupport;

public class StashValuationTests
{
    // Template-07 cells (template pixels) with the stack drawn in each: name, fixture id, count.
    static readonly (int x, int y, string name, string id, int count)[] Stacks =
    {
        (31, 52, "Orb of Transmutation", "transmute", 40), (202, 52, "Orb of Alchemy", "alch", 7), (259, 52, "Regal Orb", "regal", 12),
        (31, 109, "Chaos Orb", "chaos", 25), (145, 109, "Exalted Orb", "exalted", 3), (202, 109, "Divine Orb", "divine", 2),
    };

    // The Currency tab as the tracker sees an open stash, with the stacks drawn in it.
    static Bitmap StockedFrame()
    {
        var frame = StashFrame("template-07");
        using (var g = Graphics.FromImage(frame))
        using (var orb = new SolidBrush(Color.FromArgb(200, 120, 40)))
            foreach (var s in Stacks)
            {
                // The orb sits 12,16 into its cell: the Divine Orb at template 202,109 gets its
                // circle at frame 228,246 and its digits at 218,233.
                g.FillEllipse(orb, 14 + s.x + 12, 121 + s.y + 16, 30, 30);
                DrawDigits(frame, s.count.ToString(CultureInfo.InvariantCulture), 14 + s.x + 2, 121 + s.y + 3);
            }
        return frame;
    }

    static Automation.OverlayForm StartTracker(Bitmap frame)
    {
        // Watch is ticked last, after the prices and the frame are set, so the first watch cycle
        // already has both. The caller owns and disposes the returned tracker.
        var tracker = new Automation.OverlayForm(true, false);
        tracker.Show();
        Application.DoEvents();
        ApplyFixturePrices(tracker);
        SetField(tracker, "testFrame", frame);
        ((CheckBox)Field(tracker, "watch")).Checked = true;
        return tracker;
    }

    [Fact]
    public void OpenCurrencyTabShowsCountsPricesAndTotalAndClosedStashClearsThem()
    {
        UiThread.Run(() =>
        {
            using (var open = StockedFrame())
            using (var closed = new Bitmap(1920, 1080))
            using (var tracker = StartTracker(open))
            {
                var status = (Label)Field(tracker, "status");
                Func<List<Widgets.ItemReading>> readings = () => (List<Widgets.ItemReading>)Field(tracker, "slotReadings");
                // The test is ready once all six stacks have a positive count and the total HUD
                // exists. On timeout the message reports the status and the number of readings.
                Assert.True(WaitFor(() => readings().Count(r => r.Count > 0) == Stacks.Length && Field(tracker, "totalHud") != null, 8000), status.Text + " " + readings().Count);
                var prices = (PriceBook)Field(tracker, "prices");
                decimal total = 0;
                foreach (var s in Stacks)
                {
                    // SourceCell is in template pixels, so it matches the Stacks coordinates
                    // directly.
                    var reading = readings().Single(r => r.SourceCell.X == s.x && r.SourceCell.Y == s.y);
                    Assert.Equal(s.count, reading.Count);
                    Assert.Equal("Currency:" + s.id, reading.ItemKey);
                    // The expected total sums each stack's fixture price times its count.
                    total += prices.Items.Single(i => i.Id == s.id).Value.Value * s.count;
                }
                // No other cell may report a positive count, so a misread empty slot fails here.
                Assert.Empty(readings().Where(r => r.Count > 0 && !Stacks.Any(s => s.x == r.SourceCell.X && s.y == r.SourceCell.Y)));
                // The HUD key carries the total as ":total:0:", formatted with the invariant
                // culture to match.
                Assert.Contains(":" + total.ToString(CultureInfo.InvariantCulture) + ":0:", (string)Field(tracker, "totalHudKey"));
                var guide = (Form)Field(tracker, "templatePreview");
                Assert.True(guide.Visible);
                string saved = Path.GetTempFileName();
                ((Widgets.OverlayForm)guide).SaveImage(saved);
                using (var labels = new Bitmap(saved))
                    foreach (var (x, y) in Stacks.Select(s => (s.x, s.y)).Concat(new[] { (88, 52) }))
                        Assert.True(Enumerable.Range(0, 53 * 53).Any(p => labels.GetPixel(x + p % 53, y + p / 53).A > 0) == (x != 88), "label at " + x + "," + y);
                File.Delete(saved);

                // A black frame stands for a closed stash: the guide, the total HUD and the
                // overlay must all go away.
                SetField(tracker, "testFrame", closed);
                Assert.True(WaitFor(() => Field(tracker, "templatePreview") == null && Field(tracker, "totalHud") == null && !((Form)Field(tracker, "overlay")).Visible, 8000), status.Text);
            }
        });
    }

    // A currency item's tooltip as the game draws it on a 1080-line screen: the header caps at .9 x .75 of their size.
    static void DrawTooltip(Bitmap frame, Rectangle area, string name)
    {
        string caps = Path.Combine(Dir, "Ritual", "Tooltip", "tooltip-header-currency-");
        using (var g = Graphics.FromImage(frame))
        using (var left = new Bitmap(caps + "left.png"))
        using (var right = new Bitmap(caps + "right.png"))
        using (var fill = new SolidBrush(left.GetPixel(left.Width - 1, 0)))
        using (var font = new Font(FontFamily.GenericSansSerif, 15, GraphicsUnit.Pixel))
        {
            var cap = new Size((int)Math.Round(left.Width * .675), (int)Math.Round(left.Height * .675));
            g.FillRectangle(Brushes.Black, area);
            g.FillRectangle(fill, area.X, area.Y, area.Width, cap.Height);
            g.DrawImage(left, new Rectangle(area.Location, cap));
            g.DrawImage(right, new Rectangle(new Point(area.Right - cap.Width, area.Y), cap));
            // The name is centred in the header band, whose height is the scaled cap height, and
            // the rest of the area stays black.
            g.DrawString(name, font, Brushes.Wheat, new RectangleF(area.X, area.Y, area.Width, cap.Height), new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
        }
    }

    // A test-mode tracker leaves the tooltip poll out of its reads, so the test hands it the game frame as the watcher does.
    [Fact]
    public void TooltipOverAStackTheSlotMapDoesNotNameGivesItsCellThatItemsQuote()
    {
        UiThread.Run(() =>
        {
            // Template cell 202,394 in frame pixels. No stack in Stacks is drawn there.
            var cell = new Rectangle(14 + 202, 121 + 394, 53, 53);
            using (var open = StockedFrame())
            using (var tracker = StartTracker(open))
            {
                // A bare count with no orb gives the slot a count that the slot map cannot name.
                DrawCount(open, cell, "6");
                Func<Widgets.ItemReading> reading = () => ((List<Widgets.ItemReading>)Field(tracker, "slotReadings")).FirstOrDefault(r => r.SourceCell == new Rectangle(202, 394, 53, 53));
                Until(() => reading()?.Count == 6, 8000);
                // Before the tooltip appears, the count is read but no item key is assigned.
                Assert.Null(reading().ItemKey);
                // The 300x105 tooltip starts at y 406 and ends 4 px above the cell's top at 515.
                DrawTooltip(open, new Rectangle(92, cell.Y - 109, 300, 105), "Regal Orb");
                // The real cursor is put on the cell's centre, 242,541.
                Cursor.Position = new Point(cell.X + 26, cell.Y + 26);
                // The poll is started only while no count read is running, and this repeats until
                // the cell takes the regal key.
                Until(() => { if (!Field<bool>(tracker, "countBusy")) Call(tracker, "PollStashTooltipAsync", open); return reading()?.ItemKey == "Currency:regal"; }, 20000);
            }
        });
    }

    [Fact]
    public void SlotBoundAndSavedWhileTheStashIsClosedIsValuedByItsBindingAndKeptOverARestart()
    {
        UiThread.Run(() =>
        {
            using (var open = StockedFrame())
            using (var closed = new Bitmap(1920, 1080))
            using (var tracker = StartTracker(open))
            {
                var status = (Label)Field(tracker, "status");
                Func<List<Widgets.ItemReading>> readings = () => (List<Widgets.ItemReading>)Field(tracker, "slotReadings");
                Assert.True(WaitFor(() => readings().Count(r => r.Count > 0) == Stacks.Length, 8000), status.Text);
                SetField(tracker, "testFrame", closed);
                // Waiting for activeLayout to clear makes sure the binding below is made while the
                // stash reads as closed.
                Assert.True(WaitFor(() => Field(tracker, "activeLayout") == null, 8000), status.Text);
                // A slot key is the template name plus the cell's x,y,width,height in template
                // pixels.
                string bindings = (string)Field(tracker, "BindingsPath"), slot = "template-07:31,52,53,53";
                Directory.CreateDirectory(Path.GetDirectoryName(bindings)); // made by the league choice, which the fixture prices skip
                // The modal dialog binds the transmutation slot to the alchemy key (set as the key: Mono's combo cell keeps the display text) and saves.
                var bind = new Timer { Interval = 50 };
                // The dialog is modal, so the PerformClick below blocks. This 50 ms timer ticks
                // inside the modal loop, waits for the dialog to appear and stops itself on the
                // first tick that finds it.
                bind.Tick += delegate
                {
                    var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text.StartsWith("Слоты"));
                    if (dialog == null) return;
                    bind.Stop();
                    // The row is found through the ItemReading in its Tag, at template 31,52.
                    All(dialog).OfType<DataGridView>().Single().Rows.Cast<DataGridViewRow>().Single(r => ((Widgets.ItemReading)r.Tag).SourceCell.Location == new Point(31, 52)).Cells[3].Value = "Currency:alch";
                    All(dialog).OfType<Button>().Single(b => b.Text == "Сохранить привязки").PerformClick();
                };
                try
                {
                    bind.Start();
                    All(tracker).OfType<Button>().Single(b => b.Text == "Количества и привязка").PerformClick();
                    // The open stash returns after the dialog has closed, so the following reads
                    // value the slots again.
                    SetField(tracker, "testFrame", open);
                    var prices = (PriceBook)Field(tracker, "prices");
                    // The expected total prices the 40 transmutation orbs at the alchemy price,
                    // while every other stack keeps its own id.
                    decimal total = Stacks.Sum(s => prices.Items.Single(i => i.Id == (s.x == 31 && s.y == 52 ? "alch" : s.id)).Value.Value * s.count);
                    Assert.True(WaitFor(() => ((string)Field(tracker, "totalHudKey") ?? "").Contains(":" + total.ToString(CultureInfo.InvariantCulture) + ":0:"), 8000), status.Text);
                    Assert.Equal("Currency:alch", readings().Single(r => r.SourceCell.Location == new Point(31, 52)).ItemKey);
                    // A fresh tracker reads the bindings back from disk, which shows that the save
                    // outlived the first instance.
                    using (var restarted = new Automation.OverlayForm(true, false))
                        Assert.Equal("Currency:alch", ((Dictionary<string, string>)Field(restarted, "slotBindings"))[slot]);
                }
                finally { bind.Dispose(); File.Delete(bindings); }
            }
        });
    }

    [Fact]
    public void UnknownTabHidesGuide()
    {
        UiThread.Run(() =>
        {
            using (var open = StockedFrame())
            using (var unknown = StashFrame("template-07"))
            using (var tracker = StartTracker(open))
            {
                var status = (Label)Field(tracker, "status");
                // The guide has to appear on the known tab first, so its later disappearance is a
                // real change.
                Assert.True(WaitFor(() => Field(tracker, "templatePreview") != null, 8000), status.Text);
                // Another tab: its label lights up in the tab strip above the grid, and no template fits its contents.
                using (var g = Graphics.FromImage(unknown)) { g.FillRectangle(Brushes.Magenta, 14, 121, 636, 640); g.FillRectangle(Brushes.Khaki, 120, 98, 90, 18); }
                SetField(tracker, "testFrame", unknown);
                // Once no template fits, the tracker must drop the guide and the HUD and stop its
                // watcher3 timer.
                Assert.True(WaitFor(() => Field(tracker, "templatePreview") == null && Field(tracker, "totalHud") == null && !((System.Windows.Forms.Timer)Field(tracker, "watcher3")).Enabled, 8000), status.Text);
            }
        });
    }
}
