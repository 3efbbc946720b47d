/*
 * Runs a scripted check of background profit tracking on the overlay form, and throws at the first
 * expectation that fails. It swaps in a controllable clock, a small price list and synthetic stash
 * images. It then steps the scanner through a series of scans and asserts on the league ledger,
 * the recognition counter and which on-game surfaces exist. Each step advances the fake clock,
 * sets testFrame and awaits WaitUntilAsync with a predicate from a small context object that
 * compares ledger timestamps with the clock. The finally block restores the saved prices,
 * valuation, clock and frame before refreshing the overview.
 */
namespace Automation
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using App.Vision;
    using Widgets;

    internal partial class OverlayForm : Form
    {
        /// <summary>
        /// Completes normally only when every stage passes; otherwise it throws an Exception whose
        /// message names the stage that failed. The form's own prices, valuation and clock delegate
        /// are replaced for the duration and put back in the finally block.
        /// </summary>
        internal async Task RunBackgroundProfitTestAsync()
        {
            // The clock keeps a reference to the form so that predicates built from it can read
            // form fields such as the recognition counter and the active layout.
            TimestampHolder clock = new TimestampHolder();
            clock.owner = this;
            // These three values are captured before anything replaces them, because the finally
            // block writes them back.
            PriceBook savedPrices = this.prices;
            string savedValuation = this.valuation;
            Func<DateTime> savedUtcNow = this.OverviewUtcNow;
            string leagueName = "Background Profit fixture";
            clock.now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
            // Ledger timestamps come from this delegate, so each one equals clock.now.Ticks
            // exactly, and the predicates below compare against that tick count with plain
            // equality.
            this.OverviewUtcNow = new Func<DateTime>(clock.GetNow);
            // stashFrame is a separate copy of the template frame, so the digits and the pixel
            // drawn on it later leave templateFrame unchanged. The finally block clears testFrame
            // inside these using blocks, so no bitmap is disposed while it is still the test
            // frame.
            using (Bitmap templateFrame = this.ComposeStashImage("Templates/template-07.png"))
            using (Bitmap stashFrame = new Bitmap(templateFrame))
            using (Bitmap templateFrame12 = this.ComposeStashImage("Templates/template-12.png"))
            using (Bitmap stashGrid12 = this.ComposeStashImage("ItemGrids/stash-12.png"))
            using (Bitmap stashGrid24 = this.ComposeStashImage("ItemGrids/stash-24.png"))
            using (Bitmap screenFrame = new Bitmap(1920, 1080))
            {
                try
                {
                    RecordCheckContext check = new RecordCheckContext();
                    check.context = clock;
                    // The starting market sets the Chaos Orb rate to 1 and the mirror value to 10.
                    PriceBook initialPrices = new PriceBook();
                    initialPrices.League = leagueName;
                    this.prices = initialPrices;
                    this.prices.Prices["Chaos Orb"] = 1M;
                    MarketItem mirrorItem = new MarketItem();
                    mirrorItem.Category = "Currency";
                    mirrorItem.Id = "mirror";
                    mirrorItem.Name = "Mirror of Kalandra";
                    mirrorItem.Value = 10M;
                    this.prices.Items.Add(mirrorItem);
                    this.testFrame = templateFrame;
                    // Turns valuation mode off while background profit stays on. The following
                    // check requires the watch box unchecked, background profit and tracking both
                    // active, and the form hidden.
                    await this.ApplyModeAsync(false, this.IntegratedLeagueName, "Chaos", true);
                    if (this.watch.Checked || !this.IntegratedBackgroundProfit || !this.IntegratedTracking || this.Visible)
                    {
                        throw new Exception("Background-only settings or hidden tracker");
                    }
                    await this.WaitUntilAsync(new Func<bool>(this.HasConfirmedStash), "initial confirmed scan");
                    check.record = this.overviewCache.GetLeague(leagueName, false);
                    // A baseline equal to the current clock ticks shows it came from this first
                    // scan. The three null or hidden checks show that a background-only scan
                    // created no preview, HUD or overlay.
                    if ((check.record.Total.BaselineUtc != clock.now.Ticks) || (this.templatePreview != null) || (this.totalHud != null) || this.overlay.Visible)
                    {
                        throw new Exception("Initial background scan drew an overlay or missed its baseline");
                    }
                    // Snapshot of the recognition counter, so the next step can show that a
                    // checkpoint on an unchanged frame reuses the confirmed reading instead of
                    // recognizing again.
                    check.reads = this.testStashRecognitionRuns;
                    // Advancing three hours with the same frame should close a profit period
                    // stamped at the new time, with a profit of zero.
                    clock.now = clock.now.AddHours(3.0);
                    await this.WaitUntilAsync(new Func<bool>(check.ProfitMatchesNow), "unchanged control scan closes the period");
                    if ((check.record.Total.Profit != 0M) || (check.reads != this.testStashRecognitionRuns) || (this.templatePreview != null) || (this.totalHud != null) || this.overlay.Visible)
                    {
                        throw new Exception("Background checkpoint re-ran recognition or created a HUD");
                    }
                    // Drawing digits onto the copy changes the frame contents, so the next scan
                    // has to produce a non-zero profit.
                    this.RenderDigitSamples(stashFrame, "12");
                    this.testFrame = stashFrame;
                    clock.now = clock.now.AddHours(1.0);
                    await this.WaitUntilAsync(new Func<bool>(check.ProfitMatchesWithStash), "positive profit from a new stack");
                    // The expected 120 matches twelve units at the mirror value of 10.
                    if ((check.record.Total.Profit != 120M) || (this.templatePreview != null) || (this.totalHud != null) || this.overlay.Visible)
                    {
                        throw new Exception("Background count change did not yield 120 chaos without overlays");
                    }
                    check.reads = this.testStashRecognitionRuns;
                    clock.now = clock.now.AddMinutes(1.0);
                    // The refreshed market doubles the Chaos Orb rate to 2 and raises the mirror
                    // value to 15. The step expects revaluation from the stored reading with no
                    // new recognition, so 180 matches the same twelve units at 15.
                    PriceBook updatedPrices = new PriceBook();
                    updatedPrices.League = leagueName;
                    updatedPrices.Prices["Chaos Orb"] = 2M;
                    MarketItem refreshedMirrorItem = new MarketItem();
                    refreshedMirrorItem.Category = "Currency";
                    refreshedMirrorItem.Id = "mirror";
                    refreshedMirrorItem.Name = "Mirror of Kalandra";
                    refreshedMirrorItem.Value = 15M;
                    updatedPrices.Items.Add(refreshedMirrorItem);
                    this.ApplyPriceList(updatedPrices);
                    await this.WaitUntilAsync(new Func<bool>(check.ScanMatchesNow), "checkpoint after market refresh");
                    int refreshStatus;
                    long refreshedAtTicks;
                    // A status of 0 and the updated rate in the ledger show that the refresh
                    // reached this league record. An unchanged counter shows that no recognition
                    // ran.
                    if ((this.overviewCache.GetTotalValue(check.record, "template-07", out refreshStatus, out refreshedAtTicks) != 180M) || (refreshStatus != 0) || (check.record.Rates["Chaos Orb"] != 2M) || (check.reads != this.testStashRecognitionRuns) || (this.templatePreview != null) || (this.totalHud != null))
                    {
                        throw new Exception("Background market refresh did not use the confirmed reading");
                    }
                    // Turning valuation back on adds a second consumer. It must show the priced
                    // preview from the reading already confirmed, without another recognition run.
                    await this.ApplyModeAsync(true, this.IntegratedLeagueName, "Chaos", true);
                    await this.WaitUntilAsync(new Func<bool>(this.IsTemplatePreviewShown), "both modes use the priced HUD");
                    if (this.testStashRecognitionRuns != check.reads)
                    {
                        throw new Exception("Enabling the second consumer repeated recognition");
                    }
                    // Changing a single pixel changes the frame contents. Both consumers must then
                    // share exactly one new recognition run.
                    stashFrame.SetPixel(401, 653, Color.White);
                    this.testFrame = stashFrame;
                    clock.now = clock.now.AddMinutes(1.0);
                    await this.WaitUntilAsync(new Func<bool>(check.ScanMatchesAfterRuns), "modified contents");
                    if (this.testStashRecognitionRuns != (check.reads + 1))
                    {
                        throw new Exception("The two consumers separately recognized one change");
                    }
                    // With valuation off again, every on-game surface must be gone immediately
                    // after the mode change returns.
                    await this.ApplyModeAsync(false, this.IntegratedLeagueName, "Chaos", true);
                    if ((this.templatePreview != null) || (this.totalHud != null) || this.overlay.Visible)
                    {
                        throw new Exception("Disabling valuation left an on-game surface alive");
                    }
                    // The last scan time of template-07 is kept so the checks can show that
                    // switching to template-12 does not touch the tab that was left.
                    long template07LastScan = check.record.Tabs["template-07"].Latest.AtUtc;
                    clock.now = clock.now.AddMinutes(1.0);
                    this.testFrame = templateFrame12;
                    await this.WaitUntilAsync(new Func<bool>(check.HasTemplate12Tab), "switch to another specialized tab");
                    if ((check.record.Tabs["template-07"].Latest.AtUtc != template07LastScan) || (this.templatePreview != null) || (this.totalHud != null))
                    {
                        throw new Exception("Switch updated a closed tab or showed a background guide");
                    }
                    long template12LastScan = check.record.Tabs["template-12"].Latest.AtUtc;
                    // Each grid image should be identified as a layout by name, but with
                    // background-only settings no recognition may follow. watcher3 stays off, no
                    // read is confirmed, and the ledger's last scan time stays at the template-12
                    // scan.
                    Tuple<Bitmap, string>[] gridTiles = new Tuple<Bitmap, string>[] { Tuple.Create<Bitmap, string>(stashGrid12, "stash-12"), Tuple.Create<Bitmap, string>(stashGrid24, "stash-24") };
                    foreach (Tuple<Bitmap, string> grid in gridTiles)
                    {
                        // A new context is built for each iteration, so each predicate captures
                        // the grid of its own iteration.
                        GridLayoutContext gridScope = new GridLayoutContext();
                        gridScope.recordContext = check;
                        gridScope.timeContext = clock;
                        gridScope.grid = grid;
                        clock.now = clock.now.AddMinutes(1.0);
                        this.testFrame = gridScope.grid.Item1;
                        await this.WaitUntilAsync(new Func<bool>(gridScope.LayoutMatchesGrid), "identify " + gridScope.grid.Item2);
                        if (this.watcher3.Enabled || (this.confirmedStashRead != null) || (this.templatePreview != null) || (check.record.LastScanUtc != template12LastScan))
                        {
                            throw new Exception("Background recognition ran on " + gridScope.grid.Item2);
                        }
                    }
                    // With the blank frame the scanner has to fall back to waiting for the stash.
                    // Neither tab may get a new scan time from that transition.
                    this.testFrame = screenFrame;
                    await this.WaitUntilAsync(new Func<bool>(this.AreWatchersRunning), "stash closed");
                    if ((check.record.Tabs["template-07"].Latest.AtUtc != template07LastScan) || (check.record.Tabs["template-12"].Latest.AtUtc != template12LastScan))
                    {
                        throw new Exception("Closed tabs gained new scan times");
                    }
                }
                finally
                {
                    // Both stash settings are cleared before UpdateWatcherState so that the
                    // watcher state is recomputed with both off. RefreshOverview runs last, after
                    // the original prices and clock are back.
                    this.backgroundProfit = false;
                    this.watch.Checked = false;
                    this.UpdateWatcherState();
                    this.valuation = savedValuation;
                    this.testFrame = null;
                    this.OverviewUtcNow = savedUtcNow;
                    this.prices = savedPrices;
                    this.RefreshOverview();
                }
            }
            // After the finally block has turned both stash settings off, the scanner must report
            // tracking as inactive.
            if (this.IntegratedTracking)
            {
                throw new Exception("Both stash settings off should stop the scanner");
            }
        }

        private bool HasConfirmedStash()
        {
            // True once a stash reading has been confirmed; the first wait uses this to know the
            // initial scan finished.
            return this.confirmedStashRead != null;
        }

        private bool IsTemplatePreviewShown()
        {
            // Requires the preview to exist and be visible, because an existing but hidden preview
            // does not count as shown.
            return this.templatePreview != null && this.templatePreview.Visible;
        }

        private bool AreWatchersRunning()
        {
            // Back to waiting for the stash: only watcher 1 runs.
            return this.watcher1.Enabled && !this.watcher2.Enabled && !this.watcher3.Enabled;
        }

        /// <summary>
        /// A mutable time source. Its GetNow is installed as the form's clock, so changing now
        /// moves the clock seen by the form.
        /// </summary>
        private sealed class TimestampHolder
        {
            public OverlayForm owner;
            public DateTime now;

            public DateTime GetNow()
            {
                return this.now;
            }
        }

        /// <summary>
        /// Shares the league ledger and a snapshot of the recognition counter among the wait
        /// predicates. Each predicate compares a ledger tick value with context.now.Ticks.
        /// </summary>
        private sealed class RecordCheckContext
        {
            public TimestampHolder context;
            public LeagueLedger record;
            public int reads;

            public bool ProfitMatchesNow()
            {
                return this.record.Total.ProfitUtc == this.context.now.Ticks;
            }

            /// <summary>
            /// The non-zero test keeps a checkpoint at the new time that still carries zero profit
            /// from stopping the wait.
            /// </summary>
            public bool ProfitMatchesWithStash()
            {
                return this.record.Total.ProfitUtc == this.context.now.Ticks && this.record.Total.Profit != 0M;
            }

            public bool ScanMatchesNow()
            {
                return this.record.LastScanUtc == this.context.now.Ticks;
            }

            public bool ScanMatchesAfterRuns()
            {
                // Requires both a scan at the current time and at least one recognition beyond the
                // snapshot in reads, so a scan that reused a stored reading does not end the wait.
                return this.record.LastScanUtc == this.context.now.Ticks && this.context.owner.testStashRecognitionRuns > this.reads;
            }

            public bool HasTemplate12Tab()
            {
                // The key is checked first so the indexer is not reached before the tab exists in
                // the ledger.
                return this.record.Tabs.ContainsKey("template-12") && this.record.Tabs["template-12"].Latest.AtUtc == this.context.now.Ticks;
            }
        }

        private sealed class GridLayoutContext
        {
            public RecordCheckContext recordContext;
            public TimestampHolder timeContext;
            public Tuple<Bitmap, string> grid;

            public bool LayoutMatchesGrid()
            {
                // Reads the layout the form last identified; the wait ends only when its name
                // equals the label paired with the current grid image.
                LayoutMatch layout = this.timeContext.owner.activeLayout;
                return layout != null && layout.Name == this.grid.Item2;
            }
        }

        private sealed class MarketScope
        {
            public List<MarketItem> market;
            public OverlayForm owner;
        }

        private sealed class FrameScope
        {
            public Bitmap frame;
        }

        /// <summary>
        /// Groups a frame, a market list, readings, fixed rectangle keys and a layout. Both methods
        /// pass these fields unchanged to PlaceCatalogIcons, with the frame's own size as the
        /// target size.
        /// </summary>
        private sealed class OverlayDrawScope
        {
            public FrameScope frameScope;
            public MarketScope marketScope;
            public List<ItemReading> readings;
            public Dictionary<Rectangle, string> fixedKeys;
            public LayoutMatch layout;

            public void DrawOverlay()
            {
                this.marketScope.owner.PlaceCatalogIcons(this.frameScope.frame, this.layout, this.frameScope.frame.Size, this.marketScope.market, this.readings, this.fixedKeys);
            }

            public void DrawOverlayLayout()
            {
                this.marketScope.owner.PlaceCatalogIcons(this.frameScope.frame, this.layout, this.frameScope.frame.Size, this.marketScope.market, this.readings, this.fixedKeys);
            }
        }

        private sealed class NameFilter
        {
            public OverlayDrawScope drawScope;
            public FrameScope frameScope;
            public MarketScope marketScope;
            public string name;

            /// <summary>
            /// Compares the entry's name value with the stored name; the cast expects the entry to
            /// have a name key holding a string.
            /// </summary>
            public bool Matches(Dictionary<string, object> entry)
            {
                return ((string) entry["name"] == this.name);
            }
        }

        private sealed class LoaderCounters
        {
            public byte[] bytes;
            public int requests;
            public int active;
            public int peak;

            /// <summary>
            /// Returns the same bytes for every url. For example, two calls started together each
            /// raise active before either finishes its delay, so peak becomes 2.
            /// </summary>
            public async Task<byte[]> FetchBytesAsync(string url)
            {
                this.requests++;
                this.active++;
                this.peak = Math.Max(this.peak, this.active);
                try
                {
                    await Task.Delay(12);
                    return this.bytes;
                }
                finally
                {
                    // Decrementing in finally keeps active correct even if the delay is cancelled
                    // or faults.
                    this.active--;
                }
            }
        }
    }
}
