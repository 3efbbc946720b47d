/*
 * Self-check routines drive the form's matching, localization, totals, hourly-profit and HUD code
 * with fixture data, and each one throws an Exception with a short reason at the first value that
 * differs from what it expects. Most of them overwrite shared form state such as prices,
 * valuation, activeLayout, gameBounds, slotReadings, watchState or Localizer.Code, and restore it
 * in a finally block. Below them, SetExpeditionTracking starts or stops the expedition timer,
 * resets overlays and atlas state when tracking is turned off, and saves the choice as "on" or
 * "off" unless in test mode. LoadExpeditionAutoState reads that choice back, and SubscribeEvents
 * connects the timer and the form's close events to the same reset helpers. HashPixels computes a
 * 64-bit FNV-1a hash over one rectangle of a bitmap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using App.Vision;
using Widgets;

namespace Automation
{
    internal partial class OverlayForm : Form
    {
        /// <summary>
        /// Builds a 203x60 frame holding three catalog icons (Divine Orb, Megalomaniac, Divine Orb)
        /// in cells 67 px apart. It runs the overlay pass on a worker thread, then checks keys and
        /// counts. It returns the PASS text only when every check holds. The directory must contain
        /// a catalog.json whose entries have a "file" path, and each name must match an entry,
        /// otherwise First throws InvalidOperationException.
        /// </summary>
        public string RunFlexibleMatchingTest(string directory)
        {
            var marketScope = new MarketScope();
            marketScope.owner = this;
            // The JavaScriptSerializer default length limit is far below this, so a large catalog
            // would fail to deserialize without the raised MaxJsonLength.
            List<Dictionary<string, object>> catalog = new JavaScriptSerializer { MaxJsonLength = 16000000 }
                .Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(Path.Combine(directory, "catalog.json")));
            // The item keys checked below take the form Category:Id, for example "Currency:div"
            // and "UniqueJewels:mega".
            marketScope.market = new List<MarketItem>
            {
                new MarketItem { Name = "Divine Orb", Category = "Currency", Id = "div", Value = 10m },
                new MarketItem { Name = "Megalomaniac", Category = "UniqueJewels", Id = "mega", Value = 20m }
            };
            var frameScope = new FrameScope();
            frameScope.frame = new Bitmap(203, 60);
            try
            {
                var drawScope = new OverlayDrawScope();
                drawScope.frameScope = frameScope;
                drawScope.marketScope = marketScope;
                using (Graphics graphics = Graphics.FromImage(frameScope.frame))
                {
                    graphics.Clear(Color.FromArgb(0, 0, 20));
                    graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
                    for (int i = 0; i < 3; i++)
                    {
                        var filter = new NameFilter();
                        filter.drawScope = drawScope;
                        filter.frameScope = frameScope;
                        filter.marketScope = marketScope;
                        filter.name = i == 1 ? "Megalomaniac" : "Divine Orb";
                        Dictionary<string, object> entry = catalog.First(filter.Matches);
                        using (var icon = new Bitmap((string)entry["file"]))
                        {
                            // Fits the icon into a 47x47 box and keeps its aspect ratio. Example:
                            // a 94x47 icon gives scale 0.5 and is drawn 47x23.5, so the vertical
                            // offset is (47-23.5)/2 = 11.75.
                            float scale = Math.Min(47f / icon.Width, 47f / icon.Height);
                            float width = icon.Width * scale;
                            float height = icon.Height * scale;
                            // Icon i starts at x = 6+67i, which is 3 px inside reading cell i (x =
                            // 3+67i, 53 px wide), so the 47 px box sits centered in its cell: 3 +
                            // (53-47)/2 = 6.
                            graphics.DrawImage(icon, 6 + i * 67 + (47f - width) / 2f, 6f + (47f - height) / 2f, width, height);
                        }
                    }
                }

                // Only the first reading starts with a known count (9). The other two start
                // unknown, so the overlay pass decides their counts.
                drawScope.readings = new List<ItemReading>
                {
                    new ItemReading { SourceCell = new Rectangle(3, 3, 53, 53), Count = 9L },
                    new ItemReading { SourceCell = new Rectangle(70, 3, 53, 53) },
                    new ItemReading { SourceCell = new Rectangle(137, 3, 53, 53) }
                };
                // Keyed by the SourceCell rectangle, so two readings with equal cells would make
                // ToDictionary throw ArgumentException.
                drawScope.fixedKeys = drawScope.readings.ToDictionary(GetSourceCellBounds, GetSourceCellLabel);
                drawScope.layout = new LayoutMatch { Name = "flexible-fixture", Area = new Rectangle(Point.Empty, frameScope.frame.Size) };

                // The overlay pass runs on a thread-pool thread and this call blocks until it
                // finishes. GetAwaiter().GetResult() rethrows the task's own exception instead of
                // an AggregateException.
                Task.Run(() => drawScope.DrawOverlay()).GetAwaiter().GetResult();
                // Expected results: the stacked currency keeps its 9, the unique with no count
                // becomes 1, and the third cell matches currency but its count stays null.
                if (drawScope.readings[0].Count != 9L || drawScope.readings[0].ItemKey != "Currency:div"
                    || drawScope.readings[1].Count != 1L || drawScope.readings[1].ItemKey != "UniqueJewels:mega"
                    || drawScope.readings[2].Count.HasValue || drawScope.readings[2].ItemKey != "Currency:div")
                {
                    throw new Exception("Flexible stack/non-stack quantity contract");
                }

                // The binding is changed both in fixedKeys and on the reading, so the layout pass
                // must keep "manual-fixed" and the count of 9.
                drawScope.fixedKeys[drawScope.readings[0].SourceCell] = "manual-fixed";
                drawScope.readings[0].ItemKey = "manual-fixed";
                Task.Run(() => drawScope.DrawOverlayLayout()).GetAwaiter().GetResult();
                if (drawScope.readings[0].ItemKey != "manual-fixed" || drawScope.readings[0].Count != 9L)
                {
                    throw new Exception("Manual/fixed binding overwritten");
                }

                // Same name as the drawn Divine Orb but with no Value. The matcher must still find
                // the name but must return a null Key instead of taking another item's price.
                var unquoted = new List<MarketItem>
                {
                    new MarketItem { Name = "Divine Orb", Category = "Currency", Id = "no-quote", Value = null }
                };
                // Loads CatalogIconModels.json from the application base directory and matches
                // only the first cell, where a Divine Orb icon was drawn.
                IconMatcher.MatchResult match = new IconMatcher(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CatalogIconModels.json"), false, false)
                    .Match(frameScope.frame, drawScope.readings[0].SourceCell, unquoted, null, false, null);
                if (match == null || match.Name != "Divine Orb" || match.Key != null)
                {
                    throw new Exception("Unquoted icon incorrectly priced");
                }
            }
            finally
            {
                // Runs even when a check throws, so the fixture bitmap is always released.
                if (frameScope.frame != null)
                {
                    frameScope.frame.Dispose();
                }
            }
            return "PASS: flexible matching runs on worker thread, stack quantity preserved, known non-stack unique defaults to one, unknown currency quantity remains unknown, fixed/manual bindings retained, missing quote does not borrow another item's price.";
        }

        /// <summary>
        /// For every language code in StashText.Codes, rebuilds the market UI and checks HUD and
        /// group captions, grid headers, status text, category lists, search box layout and
        /// filtering, recognition keys, units and exchange text. The language that was active at
        /// the start is restored in the finally block.
        /// </summary>
        public void RunLocalizationTest()
        {
            StashText.ValidateTranslations();
            LoadFixturePrices();
            PriceBook book = prices;
            // Captured once in the starting language. Every later language must produce exactly
            // the same sequence, so recognition keys never depend on the UI language.
            string[] recognitionKeys = book.Items.Select(FormatItemRecord).ToArray();
            string previousCode = Localizer.Code;
            // A 1920x1080 game with a template-07 layout in track phase, plus one reading of 100
            // Exalted Orbs, gives the total HUD something to show.
            gameBounds = new Rectangle(0, 0, 1920, 1080);
            activeLayout = new LayoutMatch { Name = "template-07", Area = new Rectangle(14, 124, 637, 637), Score = 0.95 };
            watchState.EnterTrackPhase();
            watchState.Template = activeLayout.Name;
            slotReadings = new List<ItemReading>
            {
                new ItemReading
                {
                    Count = 100L,
                    ItemKey = book.Items.First(IsExaltedOrb).Key,
                    SourceCell = new Rectangle(10, 10, 50, 50)
                }
            };
            UpdateSlotTotals();
            // The HUD's window handle is recorded so each language switch can show that it updates
            // the window in place instead of creating a new one.
            IntPtr hudHandle = totalHud.Handle;
            try
            {
                foreach (string code in StashText.Codes)
                {
                    Localizer.Code = code;
                    SetPriceStatus("Loaded", new object[] { "Fixture", "12:34" });
                    RebuildMarketUi();
                    // The HUD must carry the translated caption, keep the same handle, and be no
                    // wider than the bounds computed for the active layout.
                    if (totalHudCaption != StashText.Translate("Total") || totalHud.Handle != hudHandle
                        || totalHudContentWidth > LayoutScale.ComputeHudBounds(activeLayout.Area, gameBounds.Size).Width)
                    {
                        throw new Exception("HUD language, persistence or clipping " + code);
                    }
                    // categoryOffset chooses the expected group caption: 0 means the currency
                    // group, any other value means the item group.
                    if (marketGroup.Text != StashText.Translate(categoryOffset == 0 ? "CurrencyGroup" : "ItemGroup"))
                    {
                        throw new Exception("Native group caption " + code);
                    }
                    if (grid.Columns[0].HeaderText != StashText.Translate("Name")
                        || grid.Columns[7].HeaderText != StashText.Translate("Volume")
                        || priceStatus.Text != StashText.TranslateFormat("Loaded", new object[] { "Fixture", "12:34" }))
                    {
                        throw new Exception("Static translation " + code);
                    }
                    // Switches groups 0, 1, then 0 again, so switching back must bring the first
                    // group's list back. Group 1 starts at entry 14 of MarketData.Categories, and
                    // each list entry must be the translated name at that offset.
                    foreach (int groupIndex in new[] { 0, 1, 0 })
                    {
                        marketGroup.SelectedIndex = groupIndex;
                        RebuildMarketUi();
                        int offset = groupIndex == 0 ? 0 : 14;
                        for (int i = 0; i < categories.Items.Count; i++)
                        {
                            if ((string)categories.Items[i] != StashText.TranslateCategory(MarketData.Categories[offset + i][1]))
                            {
                                throw new Exception("Category translation " + code);
                            }
                        }
                    }
                    // The hint must live inside the input itself, so the input's parent must not
                    // contain any Label control.
                    var searchBox = (PlaceholderTextBox)search;
                    if (searchBox.Hint != StashText.Translate("Search") || searchBox.Parent.Controls.OfType<Label>().Any())
                    {
                        throw new Exception("Search hint is not in the input " + code);
                    }
                    // Allows 1 px of error. Example: parent height 30, box height 20, top 5 gives
                    // 5+10-15 = 0.
                    if (Math.Abs(searchBox.Top + searchBox.Height / 2 - searchBox.Parent.Height / 2) > 1)
                    {
                        throw new Exception("Search input not centered " + code);
                    }
                    // The search text is the same in every language, and it must leave exactly one
                    // visible grid row. Clearing it afterwards brings all rows back before the
                    // next checks.
                    search.Text = "Divine";
                    if (grid.Rows.GetRowCount(DataGridViewElementStates.Visible) != 1)
                    {
                        throw new Exception("Search changed " + code);
                    }
                    search.Text = "";
                    if (!recognitionKeys.SequenceEqual(book.Items.Select(FormatItemRecord)))
                    {
                        throw new Exception("Localized recognition keys " + code);
                    }
                    // A price formatted in Exalted must end with a space followed by the
                    // translated unit name.
                    if (!MarketData.FormatPrice(1m, book, "Exalted").EndsWith(" " + StashText.CurrencyUnit("Exalted Orb")))
                    {
                        throw new Exception("Unit translation " + code);
                    }
                    MarketItem rated = book.Items.First(HasPopularRate);
                    // The rate is formatted with up to four decimals in StashText.Culture, for
                    // example 2.5 as "2.5" or "2,5" depending on the culture's decimal separator.
                    if (StashText.PriceText(rated) != StashText.TranslateFormat("Exchange", new object[]
                        {
                            StashText.CurrencyUnit(rated.PopularCurrency),
                            rated.PopularRate.Value.ToString("0.####", StashText.Culture)
                        }))
                    {
                        throw new Exception("Exchange translation " + code);
                    }
                }
            }
            finally
            {
                // Stops the watchers started by EnterTrackPhase, removes the fixture reading, and
                // rebuilds the UI in the language that was active at the start.
                StopWatchers();
                slotReadings.Clear();
                Localizer.Code = previousCode;
                RebuildMarketUi();
            }
        }

        /// <summary>
        /// Quantities are typed into grid column 1: known 3×2 = 6, missing 1×no price = 0, zero 9×0
        /// = 0, other 2×5 = 10, giving 16. After the prices change, 3×4 + 1×7 + 2×5 = 29, so
        /// quantities must survive a price refresh for the same league. A change of league must
        /// clear them and give 0.
        /// </summary>
        internal void RunBatchQuoteTest()
        {
            var book = new PriceBook { League = "BatchQuotes" };
            book.Items.Add(new MarketItem { Id = "known", Name = "Known", Category = MarketData.Categories[0][1], Value = 2m });
            book.Items.Add(new MarketItem { Id = "missing", Name = "Missing", Category = MarketData.Categories[0][1] });
            book.Items.Add(new MarketItem { Id = "zero", Name = "Zero", Category = MarketData.Categories[0][1], Value = 0m });
            book.Items.Add(new MarketItem { Id = "other", Name = "Other", Category = MarketData.Categories[0][1], Value = 5m });
            ApplyPriceList(book);
            foreach (DataGridViewRow row in grid.Rows)
            {
                var item = (MarketItem)row.Tag;
                // Column 1 holds the quantity. Each row's Tag is the MarketItem that
                // ApplyPriceList bound to it.
                row.Cells[1].Value = item.Id == "known" ? 3 : item.Id == "missing" ? 1 : item.Id == "zero" ? 9 : 2;
            }
            if (UpdateTotals() != 16m)
            {
                throw new Exception("Batch market totals with missing/zero quote");
            }
            // The same book is changed in place and applied again, so only the prices differ from
            // the first pass.
            book.Items[0].Value = 4m;
            book.Items[1].Value = 7m;
            ApplyPriceList(book);
            if (UpdateTotals() != 29m)
            {
                throw new Exception("Batch quote refresh lost quantities");
            }
            book.League = "AnotherLeague";
            ApplyPriceList(book);
            if (UpdateTotals() != 0m)
            {
                throw new Exception("League change retained old quantities");
            }
        }

        /// <summary>
        /// Replaces OverviewUtcNow with a clock the test moves by hand, and keeps every field it
        /// overwrites so the finally block can restore them.
        /// </summary>
        internal void RunHourlyProfitTest()
        {
            Func<DateTime> previousClock = OverviewUtcNow;
            PriceBook previousPrices = prices;
            string previousValuation = valuation;
            LayoutMatch previousLayout = activeLayout;
            Rectangle previousBounds = gameBounds;
            List<ItemReading> previousReadings = slotReadings;
            var clock = new TimeCapture();
            // A fixed UTC start time. Only the hour and minute steps added to it later matter.
            clock.now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
            try
            {
                var snapshot = new RowSnapshot();
                OverviewUtcNow = clock.GetNow;
                prices = new PriceBook { League = "Hourly UI fixture" };
                // One currency item worth 1 while valuing in Chaos, so each counted unit adds
                // exactly 1 to the value.
                prices.Items.Add(new MarketItem { Category = "Currency", Id = "fixture", Value = 1m });
                prices.Prices["Chaos Orb"] = 1m;
                valuation = "Chaos";
                snapshot.rows = new List<ItemReading>
                {
                    new ItemReading { Count = 200L, ItemKey = "Currency:fixture", SourceCell = new Rectangle(2, 2, 52, 52) }
                };
                // 200 units, then 100 units one hour later, must give an hourly result of -100.
                // The summary must show it with the Unicode minus sign "−", not a hyphen.
                ApplyOverviewData("template-07", snapshot.rows, clock.now, null, true);
                clock.now = clock.now.AddHours(1d);
                snapshot.rows[0].Count = 100L;
                ApplyOverviewData("template-07", snapshot.rows, clock.now, null, true);
                if (overviewProfit != -100m || overviewProfitStale || !overviewSummaryProfit.Text.Contains("−100"))
                {
                    throw new Exception("Hourly UI should display a signed common result");
                }

                // The ledger's last scan time is recorded so the loop below can show that ordinary
                // stash tabs do not update it.
                LeagueLedger ledger = overviewCache.GetLeague(prices.League, false);
                long lastScan = ledger.LastScanUtc;
                gameBounds = new Rectangle(0, 0, 1920, 1080);
                slotReadings = snapshot.rows;
                foreach (string layoutName in new[] { "stash-12", "stash-24" })
                {
                    activeLayout = new LayoutMatch { Name = layoutName, Area = new Rectangle(14, 124, 637, 637) };
                    // Moves the reading to cell (0,0) of the grid size for that layout, inside a
                    // 636x636 area.
                    snapshot.rows[0].SourceCell = StashDetector.GetCellBounds(new Size(636, 636), StashDetector.GetStashSize(layoutName), 0, 0, 1, 1);
                    ApplyOverviewData(layoutName, snapshot.rows, clock.now.AddHours(1d), null, true);
                    UpdateSlotTotals();
                    var scan = new ImageRowScan();
                    scan.Rows = snapshot;
                    scan.Clock = clock;
                    scan.image = RenderTemplatePreview();
                    try
                    {
                        // The overlay total must show 100 with no "?", and for at least one y from
                        // 0 up to the cell's bottom edge, HasOpaqueColumn must be true on the
                        // rendered template preview.
                        if (!overlayTotal.Text.Contains("100") || overlayTotal.Text.Contains("?")
                            || !Enumerable.Range(0, snapshot.rows[0].SourceCell.Bottom).Any(scan.HasOpaqueColumn))
                        {
                            throw new Exception("Item prices missing on " + layoutName);
                        }
                    }
                    finally
                    {
                        if (scan.image != null)
                        {
                            scan.image.Dispose();
                        }
                    }
                }

                // After the ordinary-tab passes, the hourly result, the ledger's last scan time
                // and its single tab must all be unchanged.
                if (overviewProfit != -100m || ledger.LastScanUtc != lastScan || ledger.Tabs.Count != 1)
                {
                    throw new Exception("Ordinary tabs affected hourly profit");
                }
                // Six minutes later, a scan with only DisplayCount set keeps the -100 result but
                // must mark it stale, and the summary must show the translated "OverviewStale"
                // text.
                clock.now = clock.now.AddMinutes(6d);
                ApplyOverviewData("template-07", new List<ItemReading> { new ItemReading { DisplayCount = 100L } }, clock.now, null, true);
                if (overviewProfit != -100m || !overviewProfitStale || !overviewSummaryProfit.Text.Contains(StashText.Translate("OverviewStale")))
                {
                    throw new Exception("Hourly UI should visibly mark the retained result stale");
                }
            }
            finally
            {
                OverviewUtcNow = previousClock;
                prices = previousPrices;
                valuation = previousValuation;
                activeLayout = previousLayout;
                gameBounds = previousBounds;
                slotReadings = previousReadings;
                // Redraws the overview from the restored fields so no fixture values stay on
                // screen.
                RefreshOverview();
            }
        }

        /// <summary>
        /// Shows a 41x17 Widgets.OverlayForm and attaches a ResizeBlockerWindow to its native
        /// handle, then disposes the form. Any exception raised through Application.ThreadException
        /// is recorded. The test passes only if the blocker saw a resize, the recorder counted
        /// something during disposal, the surface version did not change, and the form ended up
        /// disposed.
        /// </summary>
        internal static void RunOverlayResizeTest()
        {
            var recorder = new ThreadExceptionRecorder();
            recorder.failure = null;
            ThreadExceptionEventHandler handler = recorder.OnThreadException;
            recorder.duringDispose = 0;
            // The handler is removed in the outer finally so it does not stay attached to the
            // application after the test.
            Application.ThreadException += handler;
            try
            {
                using (var image = new Bitmap(41, 17))
                {
                    var watcher = new OverlayDisposeWatcher();
                    watcher.Recorder = recorder;
                    watcher.overlay = new Widgets.OverlayForm(image, true);
                    try
                    {
                        watcher.overlay.MoveTo(new Rectangle(200, 150, 41, 17));
                        watcher.overlay.Show();
                        var blocker = new ResizeBlockerWindow();
                        // AssignHandle lets the blocker receive the overlay's window messages from
                        // this point on.
                        blocker.AssignHandle(watcher.overlay.Handle);
                        watcher.overlay.SizeChanged += watcher.OnOverlayDisposed;
                        int version = watcher.overlay.SurfaceVersion;
                        // Anything thrown and sent to ThreadException while the form is being
                        // destroyed is stored in recorder.failure and is checked just below.
                        watcher.overlay.Dispose();
                        if (recorder.failure != null)
                        {
                            throw new Exception("Resize during overlay destruction threw", recorder.failure);
                        }
                        if (!blocker.Resized || recorder.duringDispose == 0 || watcher.overlay.SurfaceVersion != version || !watcher.overlay.IsDisposed)
                        {
                            throw new Exception("Overlay should ignore the native resize during destruction");
                        }
                    }
                    finally
                    {
                        // Runs even if a check throws, so the overlay window is not left open.
                        if (watcher.overlay != null)
                        {
                            watcher.overlay.Dispose();
                        }
                    }
                }
            }
            finally
            {
                Application.ThreadException -= handler;
            }
        }

        /// <summary>
        /// For seven screen sizes and four valuation modes, checks that the total HUD is visible,
        /// sits at a margin scaled to the layout, stays inside the game bounds, does not repaint
        /// for an unchanged total, and repaints in place for a changed one.
        /// </summary>
        public void RunScalingTest()
        {
            PriceBook previousPrices = prices;
            string previousValuation = valuation;
            try
            {
                prices = new PriceBook { League = "HUD fixture" };
                prices.Prices["Divine Orb"] = 100m;
                prices.Prices["Chaos Orb"] = 10m;
                watchState.EnterTrackPhase();
                watchState.Template = "stash-12";
                Size[] screens =
                {
                    new Size(1920, 1080), new Size(2560, 1440), new Size(3840, 2160), new Size(2560, 1600),
                    new Size(3840, 2400), new Size(3440, 1440), new Size(5120, 2160)
                };
                foreach (Size screen in screens)
                {
                    int height = screen.Height;
                    // The layout area scales with screen height relative to 1080. Example: 2160
                    // gives scale 2 and an area of 1274x1274.
                    double scale = height / 1080d;
                    gameBounds = new Rectangle(Point.Empty, screen);
                    activeLayout = new LayoutMatch
                    {
                        Name = "stash-12",
                        Area = new Rectangle(14, 124, (int)Math.Round(637d * scale), (int)Math.Round(637d * scale)),
                        Score = 0.95
                    };
                    foreach (string mode in new[] { "Divine", "Exalted", "Chaos", "Adaptive" })
                    {
                        valuation = mode;
                        UpdateTotalHud(123.32m, 0);
                        if (totalHud == null || !totalHud.Visible)
                        {
                            throw new Exception("Total HUD not visible");
                        }
                        // Margin is 10 px per 637 px of layout height. Example: at 1440 the area
                        // is round(849.33) = 849, so the margin is round(13.33) = 13; at 2160 it
                        // is 20.
                        int margin = (int)Math.Round(10 * activeLayout.Area.Height / 637d);
                        if (totalHud.Top != margin || totalHud.Left - gameBounds.Left != margin)
                        {
                            throw new Exception("HUD physical margin " + height + " expected " + margin + " got " + totalHud.Bounds + " game " + gameBounds);
                        }
                        if (!gameBounds.Contains(totalHud.Bounds))
                        {
                            throw new Exception("HUD clipped");
                        }
                        // Pumps pending messages before the handle and surface version are
                        // recorded, so queued work does not change them during the comparison
                        // below.
                        Application.DoEvents();
                        IntPtr handle = totalHud.Handle;
                        int version = totalHud.SurfaceVersion;
                        // Calling UpdateTotals and then showing the same 123.32 again must leave
                        // both handle and version unchanged. A new total of 124 must raise the
                        // version while keeping the same handle.
                        UpdateTotals();
                        UpdateTotalHud(123.32m, 0);
                        Application.DoEvents();
                        if (totalHud.Handle != handle || totalHud.SurfaceVersion != version)
                        {
                            throw new Exception("Unchanged total repainted");
                        }
                        UpdateTotalHud(124m, 0);
                        if (totalHud.Handle != handle || totalHud.SurfaceVersion <= version)
                        {
                            throw new Exception("Total update recreated window");
                        }
                    }
                }
                gameBounds = new Rectangle(0, 0, 1920, 1080);
                activeLayout.Area = new Rectangle(14, 124, 637, 637);
                valuation = "Adaptive";
                UpdateTotalHud(123.32m, 0);
                // Saves the Adaptive HUD at 1920x1080 as a PNG in the application base directory.
                totalHud.SaveImage(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "total-hud-preview-test.png"));
                // CloseTotalHud must set the field to null. A non-null field after the call fails
                // the check.
                CloseTotalHud();
                if (totalHud != null)
                {
                    throw new Exception("HUD close");
                }
            }
            finally
            {
                // Runs again here so the HUD is closed even when a check above threw. Tracking
                // state and the layout are cleared too.
                CloseTotalHud();
                watchState.Reset();
                activeLayout = null;
                prices = previousPrices;
                valuation = previousValuation;
            }
        }

        // FNV-1a über die Pixel des Bereichs
        private static ulong HashPixels(Bitmap bitmap, Rectangle area)
        {
            // Asking for Format32bppArgb gives four bytes per pixel whatever the source format is,
            // which is what the int row buffer relies on. The whole bitmap is locked: Mono writes a
            // locked sub-rectangle back at the top-left corner.
            if (!new Rectangle(Point.Empty, bitmap.Size).Contains(area)) throw new ArgumentException("Parameter is not valid.");
            // Throws ArgumentException first when the area is not fully inside the bitmap, so
            // every offset computed below stays inside the locked buffer.
            BitmapData data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                // Standard 64-bit FNV-1a offset basis. An empty area returns this value unchanged.
                ulong hash = 1469598103934665603ul;
                // One buffer of Width ints is reused for every row.
                int[] row = new int[area.Width];
                for (int y = 0; y < area.Height; y++)
                {
                    // Rows are copied one at a time from the area's row in Scan0, so stride
                    // padding never enters the hash. Only Width pixels per row are read.
                    Marshal.Copy(IntPtr.Add(data.Scan0, (area.Y + y) * data.Stride + area.X * 4), row, 0, row.Length);
                    foreach (int pixel in row)
                    {
                        // Each pixel's 32-bit ARGB value is reinterpreted as uint and XORed in as
                        // one unit, then multiplied by the 64-bit FNV prime. The product wraps
                        // modulo 2^64 in the default unchecked context.
                        hash ^= (uint)pixel;
                        hash *= 1099511628211ul;
                    }
                }
                return hash;
            }
            finally
            {
                // Unlocks even when Marshal.Copy throws, so the bitmap never stays locked.
                bitmap.UnlockBits(data);
            }
        }

        /// <summary>
        /// Read-only view of expeditionTracking. Only SetExpeditionTracking changes it.
        /// </summary>
        public bool IntegratedExpedition
        {
            get { return expeditionTracking; }
        }

        /// <summary>
        /// Each timer tick starts a background atlas scan. On closing, the timer is stopped before
        /// overlays and atlas state are cleared, so no further Tick is raised after that point. The
        /// timer object itself is disposed only once the form has closed.
        /// </summary>
        private void SubscribeEvents()
        {
            expeditionTimer.Tick += (sender, e) => ScanAtlasInBackground();
            FormClosing += (sender, e) => { expeditionTimer.Stop(); ResetExpeditionPresentation(); ResetAtlasState(); };
            FormClosed += (sender, e) => expeditionTimer.Dispose();
        }

        /// <summary>
        /// Clears the valid flag and disposes both expedition overlays. The dispose helpers null
        /// their fields, so calling this again does nothing more.
        /// </summary>
        private void ResetExpeditionPresentation()
        {
            expeditionPresentationValid = false;
            DisposeExpeditionOverlay();
            DisposeExpeditionRuneOverlay();
        }

        private void DisposeExpeditionOverlay()
        {
            if (expeditionOverlay != null)
            {
                expeditionOverlay.Dispose();
                expeditionOverlay = null;
            }
        }

        private void DisposeExpeditionRuneOverlay()
        {
            if (expeditionRuneOverlay != null)
            {
                expeditionRuneOverlay.Dispose();
                expeditionRuneOverlay = null;
            }
        }

        /// <summary>
        /// Does nothing while the form is closing. expeditionGeneration increases only when the
        /// value actually changes, so setting the same value twice leaves it alone. Turning
        /// tracking on only starts the timer, so the first scan waits for the first tick.
        /// </summary>
        public void SetExpeditionTracking(bool enabled)
        {
            if (closing)
            {
                return;
            }
            if (expeditionTracking != enabled)
            {
                expeditionGeneration++;
            }
            expeditionTracking = enabled;
            if (enabled)
            {
                expeditionTimer.Start();
            }
            else
            {
                expeditionTimer.Stop();
                ResetExpeditionPresentation();
                ResetAtlasState();
            }
            // The choice is saved only outside test mode. A failed write shows the "SaveFailed"
            // status instead of throwing.
            if (!testMode)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(ExpeditionAutoPath));
                    File.WriteAllText(ExpeditionAutoPath, enabled ? "on" : "off");
                }
                catch
                {
                    SetPriceStatus("SaveFailed", new object[0]);
                }
            }
        }

        private void LoadExpeditionAutoState()
        {
            try
            {
                // Tracking turns on only if the file exists and its trimmed text is exactly "on",
                // compared case-sensitively. Any other content, or a missing file, turns it off,
                // which writes "off" back outside test mode. Read errors are swallowed and leave
                // the current state as it is.
                SetExpeditionTracking(File.Exists(ExpeditionAutoPath) && File.ReadAllText(ExpeditionAutoPath).Trim() == "on");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Invalidates the current presentation without touching the timer or the tracking flag.
        /// </summary>
        private void BumpExpeditionGeneration()
        {
            expeditionGeneration++;
            ResetExpeditionPresentation();
        }

        private void DisposeAtlasRumourOverlay()
        {
            if (atlasRumourOverlay == null)
            {
                return;
            }
            // The field is cleared before Dispose runs, so it already reads null while the overlay
            // is being disposed.
            Widgets.OverlayForm overlay = atlasRumourOverlay;
            atlasRumourOverlay = null;
            overlay.Dispose();
        }

        /// <summary>
        /// Panel, stone, rumour ids and pixel buffers are cleared, and atlasGeneration increases,
        /// only when a panel was found. The buffers are zeroed in place rather than replaced. The
        /// search time, miss count and rumour overlay are always reset, and DateTime.MinValue lets
        /// the next scan search at once.
        /// </summary>
        private void ResetAtlasState()
        {
            if (!atlasPanel.IsEmpty)
            {
                atlasGeneration++;
                atlasPanel = Rectangle.Empty;
                atlasStone = null;
                Array.Clear(atlasRumourIds, 0, atlasRumourIds.Length);
                Array.Clear(atlasRowPixels, 0, atlasRowPixels.Length);
                Array.Clear(atlasPendingPixels, 0, atlasPendingPixels.Length);
            }
            nextAtlasSearch = DateTime.MinValue;
            atlasPanelMisses = 0;
            DisposeAtlasRumourOverlay();
        }
    }
}
