/*
 * Builds synthetic 1920x1080 game frames, drawn in code and from image files in the test output
 * folder. It feeds them to the panel scanner directly, or to a tracker form through its private
 * testFrame field, and checks what the readers find. The frame builders are internal static so
 * other tests can reuse them, and each mirrors the layout its reader expects: Ritual reward cells,
 * an Expedition trade panel, atlas rumour rows and a Breach tablet tooltip. Tests that need a
 * window run on UiThread and poll the tracker's private fields with Until or WaitFor, because
 * reading happens on the tracker's own timers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using App.Vision;
using Xunit;
using static TestSupport;

public class ReadersTests
{
    // Two rewards on the Ritual panel: grid cell, name, count (the art matches Ritual/NativeModels.json).
    internal static readonly (int col, int row, string name, int count)[] Rewards = { (3, 2, "Hinekora's Lock", 2), (7, 4, "Gemcutter's Prism", 5) };

    // A reward cell of the 638-wide panel grid, in the 1920x1080 frame (panel at 306,267, 634x530).
    internal static Rectangle RewardCell(int col, int row)
    {
        // GridCellBounds gives the cell in the grid's own 638x532 space, and each edge is scaled
        // into the 634x530 panel at (306,267) with truncation. For example, the grid point
        // (319,266) lands exactly on (623,532), since 319·634/638 = 317 and 266·530/532 = 265.
        Rectangle c = OmenScanner.GridCellBounds(col, row);
        return Rectangle.FromLTRB(306 + c.Left * 634 / 638, 267 + c.Top * 530 / 532, 306 + c.Right * 634 / 638, 267 + c.Bottom * 530 / 532);
    }

    internal static Bitmap RitualFrame()
    {
        var frame = new Bitmap(1920, 1080);
        using (var g = Graphics.FromImage(frame))
        using (var left = new Bitmap(Path.Combine(Dir, "Ritual/left.png")))
        using (var right = new Bitmap(Path.Combine(Dir, "Ritual/right.png")))
        {
            // Black background first, then the two Ritual art pieces at y 197, then the dark panel
            // that the reward cells sit in.
            g.Clear(Color.Black);
            g.DrawImageUnscaled(left, 358, 197);
            g.DrawImageUnscaled(right, 832, 197);
            using (var panel = new SolidBrush(Color.FromArgb(24, 24, 24))) g.FillRectangle(panel, 306, 267, 634, 530);
            // Each reward cell gets a dark blue tint and art that depends on its row: a gold disc
            // with a brown bar for row 2, and an aquamarine diamond otherwise.
            foreach (var r in Rewards)
            {
                Rectangle cell = RewardCell(r.col, r.row);
                using (var tint = new SolidBrush(Color.FromArgb(20, 28, 72))) g.FillRectangle(tint, cell);
                if (r.row == 2)
                {
                    g.FillEllipse(Brushes.Goldenrod, cell.X + 8, cell.Y + 14, 30, 30);
                    g.FillRectangle(Brushes.SaddleBrown, cell.X + 20, cell.Y + 22, 7, 16);
                }
                else g.FillPolygon(Brushes.Aquamarine, new[] { new Point(cell.X + 26, cell.Y + 10), new Point(cell.X + 44, cell.Y + 30), new Point(cell.X + 26, cell.Y + 48), new Point(cell.X + 10, cell.Y + 30) });
                // The count uses the Ritual digit glyphs rather than the default
                // DigitSamples.json, placed 2 px right of and 3 px below the cell's corner.
                DrawDigits(frame, r.count.ToString(), cell.X + 2, cell.Y + 3, "Ritual/Digits.json");
            }
        }
        return frame;
    }

    // An Expedition trade panel: its close button (Expedition/panel-close.png) at 600,100, the tan panel below-left, one offer line.
    internal static Bitmap ExpeditionFrame()
    {
        var frame = new Bitmap(1920, 1080);
        using (var g = Graphics.FromImage(frame))
        using (var close = new Bitmap(Path.Combine(Dir, "Expedition/panel-close.png")))
        using (var tan = new SolidBrush(Color.FromArgb(206, 184, 128)))
        using (var font = new Font(FontFamily.GenericSansSerif, 22f, GraphicsUnit.Pixel))
        {
            g.Clear(Color.Black);
            g.DrawImageUnscaled(close, 600, 100);
            // This tan rectangle, at 104,211 and sized 500x545, is what LocatePanel must return,
            // and the line drawn inside it is the single row the OCR test reads as 3 of Hinekora's
            // Lock.
            g.FillRectangle(tan, 104, 211, 500, 545);
            g.DrawString("Hinekora's Lock x 3", font, Brushes.Black, 130, 240);
        }
        return frame;
    }

    // An atlas frame: the map's info and points icons at the top left, the rumour panel's header at 700,300 and its rows
    // below, the first ones inked with the shipped forms of the given rumours (Expedition/atlas-rumour-forms.json).
    internal static Bitmap AtlasFrame(params string[] rumours)
    {
        string folder = Path.Combine(Dir, "Expedition");
        // Maps each rumour name to an array of Base64 strings; only the first one is used, and a
        // name missing from the file throws when looked up.
        var forms = new JavaScriptSerializer().Deserialize<Dictionary<string, string[]>>(File.ReadAllText(Path.Combine(folder, "atlas-rumour-forms.json")));
        var frame = new Bitmap(1920, 1080);
        using (var g = Graphics.FromImage(frame))
        using (var icons = new Bitmap(Path.Combine(folder, "atlas-icons.png")))
        using (var left = new Bitmap(Path.Combine(folder, "atlas-panel-left.png")))
        using (var right = new Bitmap(Path.Combine(folder, "atlas-panel-right.png")))
        using (var parchment = new SolidBrush(Color.FromArgb(196, 178, 140)))
        {
            g.Clear(Color.FromArgb(24, 20, 16));
            g.DrawImageUnscaled(icons, 20, 20);
            g.DrawImageUnscaled(left, 700, 300);
            g.DrawImageUnscaled(right, 1018, 300);
            // The plain parchment fill at 749,428 is the area the rumour rows are inked into.
            g.FillRectangle(parchment, 749, 428, 270, 113);
        }
        for (int row = 0; row < rumours.Length; row++)
        {
            // The decoded bytes are read as (x, y) pairs relative to the row's origin. Rows are 41
            // px apart, so row 1 starts at y 469, and a trailing odd byte is skipped by the i + 1
            // bound.
            byte[] points = Convert.FromBase64String(forms[rumours[row]][0]);
            for (int i = 0; i + 1 < points.Length; i += 2) frame.SetPixel(749 + points[i], 428 + 41 * row + points[i + 1], Color.Black);
        }
        return frame;
    }

    // The four modifiers of a Breach Precursor tablet (TabletTiers.json) and their tiers.
    internal static readonly (string text, string tier)[] Modifiers = { ("Your Maps contain an additional Breach", "A"),
        ("Breaches in your Maps spawn 20% more Monsters", "B"), ("Breach Splinters in your Maps are duplicated", "A"), ("Your Maps have 10% increased Item Rarity", "C") };

    // A tablet tooltip at 600,200, 500 wide: its header's ends marked as TabletHeaders.json samples them, the name, the
    // two separators 80 and 216 px below the header, and the modifier lines between them.
    internal static Bitmap TabletFrame(string title)
    {
        // The right edge is inclusive, so 600 to 1099 is 500 px. Body is y 234, which puts the
        // separators at 314 and 450 and the four modifier lines at 326, 356, 386 and 416, between
        // them.
        const int left = 600, top = 200, right = 1099, body = top + 34;
        var frame = new Bitmap(1920, 1080);
        using (var g = Graphics.FromImage(frame))
        using (var font = new Font(FontFamily.GenericSansSerif, 18f, GraphicsUnit.Pixel))
        using (var blue = new SolidBrush(Color.FromArgb(136, 136, 240)))
        using (var separator = new Pen(Color.FromArgb(69, 64, 111)))
        {
            g.Clear(Color.FromArgb(12, 10, 14));
            g.DrawString(title, font, Brushes.White, left + 140, top + 6);
            for (int i = 0; i < Modifiers.Length; i++) g.DrawString(Modifiers[i].text, font, blue, left + 30, body + 92 + 30 * i);
            foreach (int y in new[] { body + 80, body + 216 }) g.DrawLine(separator, left + 10, y, right - 10, y);
        }
        // Each separator gets one marker pixel in the middle column, (600 + 1099 + 1) / 2 = 850.
        foreach (int y in new[] { body + 80, body + 216 }) frame.SetPixel((left + right + 1) / 2, y, Color.FromArgb(92, 68, 154));
        // Three coloured pixels are mirrored at both ends of the header, inset 1, 3 and 1 px, at
        // rows 6, 17 and 27 below the top.
        foreach (var (x, y, color) in new[] { (1, 6, Color.FromArgb(224, 120, 40)), (3, 17, Color.FromArgb(40, 200, 90)), (1, 27, Color.FromArgb(220, 40, 160)) })
        {
            frame.SetPixel(left + x, top + y, color);
            frame.SetPixel(right - x, top + y, color);
        }
        return frame;
    }

    [Fact]
    public void ExpeditionPanelLineReadThroughOcrGivesItsItemAndCount()
    {
        using (var frame = ExpeditionFrame())
        {
            // The scanner is built with null and used without a window, and its async scan is
            // waited on through Result.
            var scanner = new Automation.PanelScanner(null);
            Assert.Equal(new Rectangle(104, 211, 500, 545), scanner.LocatePanel(frame));
            var row = Assert.Single(scanner.ScanPanelAsync(frame).Result.Rows);
            Assert.Equal("Hinekora's Lock", row.Name);
            Assert.Equal(3, row.Quantity);
            Assert.True(row.Verified);
            // A blank frame must give a result whose panel rectangle is empty, not an exception.
            using (var empty = new Bitmap(1920, 1080)) Assert.True(scanner.ScanPanelAsync(empty).Result.Panel.IsEmpty);
        }
    }

    [Fact]
    public void ExpeditionPriceOverlayShowsItsFirstPictureOnScreen()
    {
        UiThread.Run(() =>
        {
            using (var frame = ExpeditionFrame())
            using (var tracker = new Automation.OverlayForm(true, true))
            {
                tracker.Show();
                // A "Fixture" entry in the tracker's private league list lets ApplyModeAsync
                // switch to it, and the switch must finish within 5 s before the fixture prices
                // are applied.
                Field<List<League>>(tracker, "leagues").Add(new League { Name = "Fixture" });
                Assert.True(UiThread.Wait(tracker.ApplyModeAsync(false, "Fixture", "Divine", false), 5000));
                ApplyFixturePrices(tracker);
                SetField(tracker, "testFrame", frame);
                tracker.SetExpeditionTracking(true);
                Func<Widgets.OverlayForm> overlay = () => (Widgets.OverlayForm)Field(tracker, "expeditionOverlay");
                // Up to 15 s is allowed for the expedition overlay object to exist.
                Until(() => overlay() != null, 15000);
                // Mono paints its form again after an expose, seconds later where the UI thread is busy.
                WaitFor(() => false, 2000);
                // WaitFor with a condition that is never true pumps messages for its full time, so
                // the explicit Refresh is followed by another second before the screen is read.
                overlay().Refresh();
                WaitFor(() => false, 1000);
                string saved = Path.GetTempFileName();
                overlay().SaveImage(saved);
                using (var picture = new Bitmap(saved))
                using (var screen = new Bitmap(picture.Width, picture.Height))
                {
                    // Copies the screen area under the overlay, the same size as its saved
                    // picture, for a pixel-by-pixel comparison.
                    using (var g = Graphics.FromImage(screen)) g.CopyFromScreen(overlay().Location, Point.Empty, picture.Size);
                    // Pixels over half alpha show the picture premultiplied over black; the rest show what lies beneath.
                    var shown = Enumerable.Range(0, picture.Width * picture.Height).Select(p => (picture: picture.GetPixel(p % picture.Width, p / picture.Width), screen: screen.GetPixel(p % picture.Width, p / picture.Width))).Where(p => p.picture.A > 127).ToList();
                    // At least one kept pixel must be bright, so an all-dark picture cannot pass.
                    Assert.Contains(shown, p => p.picture.GetBrightness() > .5f);
                    // Each kept pixel's red and green must match the screen within 2 after
                    // premultiplying: red 200 at alpha 191 gives 149, so the screen may read 147
                    // to 151.
                    Assert.Equal(0, shown.Count(p => Math.Abs(p.picture.R * p.picture.A / 255 - p.screen.R) > 2 || Math.Abs(p.picture.G * p.picture.A / 255 - p.screen.G) > 2));
                }
                File.Delete(saved);
            }
        });
    }

    [Fact]
    public void RitualPanelWithTwoRewardsGivesTwoPricedLabels()
    {
        UiThread.Run(() =>
        {
            using (var frame = RitualFrame())
            using (var tracker = new Automation.OverlayForm(true, false))
            {
                tracker.Show();
                // The returned book supplies the item keys the readings must carry.
                var book = ApplyFixturePrices(tracker);
                SetField(tracker, "testFrame", frame);
                tracker.SetRitualTracking(true);
                var status = (Label)Field(tracker, "status");
                Func<List<Widgets.ItemReading>> readings = () => (List<Widgets.ItemReading>)Field(tracker, "slotReadings");
                // Waits up to 15 s for both rewards to get item keys and for the template preview
                // to exist; on a timeout, the status label and each reading's status form the
                // failure message.
                Assert.True(WaitFor(() => readings().Count(r => r.ItemKey != null) == 2 && Field(tracker, "templatePreview") != null, 15000), status.Text + " " + string.Join("; ", readings().Select(r => r.Status)));
                var guide = (Widgets.OverlayForm)Field(tracker, "templatePreview");
                string saved = Path.GetTempFileName();
                guide.SaveImage(saved);
                using (var labels = new Bitmap(saved))
                    foreach (var r in Rewards)
                    {
                        var reading = readings().Single(x => x.RitualName == r.name);
                        Assert.Equal(r.count, reading.Count);
                        Assert.Equal(book.Items.Single(i => i.Name == r.name).Key, reading.ItemKey);
                        // The label picture is checked in the grid's own cell bounds, not the
                        // frame-scaled ones from RewardCell: at least one pixel of that cell must
                        // be non-transparent.
                        Rectangle cell = OmenScanner.GridCellBounds(r.col, r.row);
                        Assert.True(Enumerable.Range(0, cell.Width * cell.Height).Any(p => labels.GetPixel(cell.X + p % cell.Width, cell.Y + p / cell.Width).A > 0), r.name + " label");
                    }
                File.Delete(saved);
            }
        });
    }

    [Fact]
    public void HourlyProfitOfTwoSnapshotsAnHourApart()
    {
        UiThread.Run(() =>
        {
            using (var tracker = new Automation.OverlayForm(true, true))
            {
                tracker.Show();
                ApplyFixturePrices(tracker);
                tracker.ApplyModeAsync(false, "Fixture", "Divine", false).Wait();
                ((RadioButton)Field(tracker, "stashHourlyTab")).Checked = true;
                var profit = (Label)Field(tracker, "overviewSummaryProfit");
                DateTime now = DateTime.UtcNow;
                // Passes one stash reading directly to ApplyOverviewData for the same template,
                // holding the given number of divine orbs at the given time.
                Action<int, DateTime> scan = (divines, at) => Call(tracker, "ApplyOverviewData", "template-07", new List<Widgets.ItemReading> { new Widgets.ItemReading { SourceCell = new Rectangle(2, 2, 53, 53), Count = divines, ItemKey = "Currency:divine" } }, at, null, true);
                scan(2, now.AddHours(-1));
                // A single snapshot gives no profit yet.
                Assert.EndsWith(": —", profit.Text);
                scan(4, now.AddMinutes(-30));
                // Two snapshots only 30 minutes apart still give none.
                Assert.EndsWith(": —", profit.Text);
                scan(5, now);
                // With the third snapshot the readings span an hour: 5 − 2 = 3 divine orbs, shown
                // in compact price form with the currency's code.
                Assert.Equal(StashText.Translate("OverviewHourlyProfit") + ": " + MarketData.FormatCompactPrice(3) + " " + StashText.CurrencyCode("Divine Orb"), profit.Text);
            }
        });
    }

    [Fact]
    public void AtlasRumourPanelReadShowsItsRumours() => UiThread.Run(() =>
    {
        // Two rumour names are inked into rows 0 and 1, and the third row is left blank.
        using (var frame = AtlasFrame("Somethin' fishy", "A good fellow"))
        {
            // Left to UiThread's clean-up, whose close stops the tracker's timers before they read the disposed frame.
            var tracker = new Automation.OverlayForm(true, true);
            tracker.Show();
            SetField(tracker, "testFrame", frame);
            tracker.SetExpeditionTracking(true);
            var rumours = Field<string[]>(tracker, "atlasRumourIds");
            // Polls until the second slot is filled; the third slot must then still be null, and
            // the rumour overlay must be visible.
            Until(() => rumours[1] != null, 15000);
            Assert.Equal(new[] { "Somethin' fishy", "A good fellow", null }, rumours);
            Assert.True(Field<Widgets.OverlayForm>(tracker, "atlasRumourOverlay").Visible);
        }
    });

    // The second title is misspelt as OCR may read it: the English name is found by its distance.
    [Theory]
    [InlineData("Breach Precursor Tablet")]
    [InlineData("Breach Precursar Tablet")]
    public void TabletTooltipGivesItsTierLettersAndGrade(string title) => UiThread.Run(() =>
    {
        // Both titles must give the breach type, the tiers A, B, A and C of the four modifier
        // lines in order, and the grade S.
        using (var frame = TabletFrame(title))
        {
            // Left to UiThread's clean-up, whose close stops the tracker's timers before they read the disposed frame.
            var tracker = new Automation.OverlayForm(true, true);
            tracker.Show();
            SetField(tracker, "testFrame", frame);
            tracker.SetTabletTracking(true);
            // Up to 30 s is allowed for the first tablet reading to appear in shownTablet.
            Until(() => Field(tracker, "shownTablet") != null, 30000);
            var tablet = Field<Widgets.TabletReader.TabletReading>(tracker, "shownTablet");
            Assert.Equal("breach", tablet.Type);
            Assert.Equal(Modifiers.Select(m => m.tier), tablet.Rows.Select(r => r.Tier));
            Assert.Equal("S", tablet.Grade);
            Assert.True(Field<Widgets.OverlayForm>(tracker, "tabletOverlay").Visible && Field<Widgets.OverlayForm>(tracker, "tabletGradeOverlay").Visible);
        }
    });
}
