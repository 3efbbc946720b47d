/*
 * Reads item counts for the active layout from the captured tracking frame, and provides
 * async-void entry points that start the watcher passes, a refresh and a state save. ReadCycle
 * first checks its busy flags, the frame serial and the layout. It then tries to reuse a confirmed
 * or recent stash read with identical pixels before running any recognition. Otherwise it
 * snapshots prices, cells and bitmap copies into ItemCountFilter, ScanCandidateFilter and the
 * holder objects, runs ReadWorker.Build through Task.Run, and rechecks generation, prices and
 * bindings before committing. countBusy covers the read from the worker setup on and is cleared in
 * finally.
 */
namespace Automation
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using App.Vision;
    using Widgets;

    partial class OverlayForm : Form
    {
        /// <summary>
        /// Because this is async void, the caller cannot await the pass or observe when it ends;
        /// the same holds for the three wrappers below.
        /// </summary>
        private async void TrackingRefresh()
        {
            await this.Watcher1PassAsync();
        }

        private async void LayoutRefresh()
        {
            await this.Watcher2PassAsync();
        }

        private async void StateSync()
        {
            await this.RefreshAsync(true);
        }

        private async void CaptureReadiness()
        {
            // Test mode and integrated mode never save state from here.
            if (this.testMode || this.integrated)
                return;
            await this.SaveStateAsync();
        }

        private sealed partial class ReadWorker
        {
            /// <summary>
            /// Build reads only from these snapshots and from State.owner; ReadCycle disposes both
            /// bitmaps once the task has finished.
            /// </summary>
            public ReferenceHolder Reference;
            public FrameHolder Frame;
            public ScanCandidateFilter Context;
            public ItemCountFilter State;
            /// <summary>
            /// This is set from the reference frame even when Reference.reference is null (ritual,
            /// gems, grid), so grid reads can still scale cells.
            /// </summary>
            public Size referenceSize;

            /// <summary>
            /// The order of the checks decides precedence: ritual wins over grid, and grid over
            /// gems. A plain template falls through to the count read at the end.
            /// </summary>
            public List<ItemReading> Build()
            {
                if (State.ritual)
                    return State.owner.ReadRitualSlots(Frame.frame, State.layout, Context.market, Context.token, Context.deferring);
                else if (State.grid)
                    return State.owner.ReadStashItems(Frame.frame, State.layout, referenceSize, Context.market);
                else if (State.gems)
                {
                    // The bands are stored on Context so ReadCycle can hand them to
                    // ApplyStashReadings and ScanContext after the await.
                    Context.gemBands = GemScanner.Instance.ScanBands(Frame.frame, State.layout, State.owner.gemReader, Context.market);
                    return Context.gemBands.SelectMany(SelectRows).ToList();
                }
                // GetResult blocks until the count read finishes; Build already runs inside
                // Task.Run, so the blocked thread is a pool thread, not the UI thread.
                List<ItemReading> readings = State.owner.quantityReader.ReadCellCounts(Frame.frame, State.layout, Reference.reference, Context.cells, false, Context.covered).GetAwaiter().GetResult();
                // When cells are covered, icons are placed only for uncovered readings; for
                // example, 2 covered cells out of 12 leave 10 readings. With covered null or
                // empty, every reading is passed.
                State.owner.PlaceCatalogIcons(Frame.frame, State.layout, referenceSize, Context.market, Context.covered == null || Context.covered.Count == 0 ? readings : readings.Where(IsUncovered).ToList(), Context.fixedKeys);
                return readings;
            }

            private static IEnumerable<ItemReading> SelectRows(GemScanner.GemBand band)
            {
                return band.Rows;
            }

            /// <summary>
            /// This dereferences Context.covered without a null check; its one caller here reaches
            /// it only after checking for null and empty.
            /// </summary>
            public bool IsUncovered(ItemReading reading)
            {
                return !Context.covered.Contains(reading.SourceCell);
            }
        }

        private async Task ReadCycle()
        {
            var state = new ItemCountFilter();
            state.owner = this;
            // An early return here does not advance lastReadSerial, so the same frame is tried
            // again on a later tick. Equal serials mean this frame was already read.
            if (this.countBusy || this.layoutResolving || this.closing || !this.TrackingEnabled || !this.watchState.CountsEnabled || this.activeLayout == null || !this.IsLayoutActive(this.activeLayout.Name) || this.trackingFrame == null || this.referenceFrame == null || this.frameSerial == this.lastReadSerial)
                return;
            state.layout = this.activeLayout;
            string templateName = state.layout.Name;
            // The template name selects the read mode. currency is independent of the others, so a
            // plain template can also be a currency template.
            state.currency = templateName == "template-07";
            state.ritual = templateName == "ritual-rewards";
            state.gems = templateName == "stash-gems";
            state.grid = StashDetector.IsStashName(templateName);
            bool isPlainTemplate = !state.ritual && !state.gems && !state.grid;
            // While the cursor is over a tracked ritual cell, the tooltip scan replaces the read.
            // In test mode the cycle simply ends.
            if (state.ritual && this.IsCursorOverTrackedCell())
            {
                if (!this.testMode)
                    await this.ScanRitualTooltipAsync();
                return;
            }
            if (state.ritual)
            {
                // Once the cursor has left the tooltip cell, stale tooltip state is reset before
                // deciding whether to read.
                if (!this.ritualTooltipCell.IsEmpty)
                    this.ResetRitualTooltipState();
                if (!this.RitualNeedsReading || this.ritualPendingScene != null)
                    return;
            }
            if (!this.testMode && !state.ritual && !state.gems)
            {
                // A true result means the tooltip poll used this cycle.
                if (await this.PollStashTooltipAsync(this.trackingFrame))
                    return;
            }
            if (state.gems && this.IsCursorOverGem())
                return;
            // These values are captured before the worker runs and compared after it, so that
            // results from an outdated capture, ritual revision or binding set are dropped.
            DateTime trackingUtc = this.trackingFrameUtc;
            long frameSerialAtRead = this.frameSerial;
            int generation = this.captureGeneration;
            int ritualRevisionAtRead = this.ritualRevision;
            int bindingRevision = this.stashBindingRevision;
            state.readStrip = this.trackingTabStrip;
            // From here on, every exit path goes through the outer finally, which clears countBusy
            // and restores the interval to 100.
            this.countBusy = true;
            this.watcher2.Interval = state.ritual ? 100 : 200;
            try
            {
                var context = new ScanCandidateFilter();
                context.layoutFilter = state;
                context.pixels = null;
                // This parses as isPlainTemplate || (integrated && contains). Only overview reads
                // can use the cached-read shortcuts below.
                bool isOverviewRead = isPlainTemplate || this.integrated && OverviewSources.Contains(templateName);
                context.covered = null;
                // Pixels are taken only for non-ritual layouts whose area lies entirely inside the
                // frame. Without pixels, both the covered-slot logic and caching are skipped.
                if (!state.ritual && new Rectangle(Point.Empty, this.trackingFrame.Size).Contains(state.layout.Area))
                    context.pixels = new PixelBuffer(this.trackingFrame, state.layout.Area);
                if (context.pixels != null)
                {
                    bool hovering = this.IsCursorOverGridCell();
                    // Hovering over a grid cell of a panel other than the one stashSlots holds
                    // ends the cycle.
                    if (hovering && !this.stashSlots.MatchesPanel(state.layout.Area))
                        return;
                    // Covered cells are computed only for currency templates or while hovering.
                    if (state.currency || hovering)
                        context.covered = this.GetSlotCells(context.pixels, state.layout);
                    // The panel snapshot is refreshed only when nothing is hovered or covered, so
                    // an obscured image never replaces it.
                    if (!hovering && (context.covered == null || context.covered.Count == 0))
                        this.stashSlots.SetPanel(context.pixels, state.layout.Area);
                    // Non-plain layouts give up when cells are covered. Plain layouts continue and
                    // later substitute confirmed readings for the covered cells.
                    if (!isPlainTemplate && context.covered != null && context.covered.Count > 0)
                        return;
                }
                if (isOverviewRead && context.pixels != null && (context.covered == null || context.covered.Count == 0))
                {
                    ScanContext confirmed = this.confirmedStashRead;
                    // A non-plain template reuses the confirmed read without the layout and
                    // tab-strip check. Every template still needs identical pixels and a
                    // successful UpdateMarket.
                    if (confirmed != null && (!isPlainTemplate || confirmed.MatchesLayout(state.layout, state.readStrip)))
                    {
                        if (context.pixels.SamePixels(confirmed.Pixels) && confirmed.UpdateMarket(this.prices))
                        {
                            this.lastReadSerial = frameSerialAtRead;
                            this.lastReadingTemplate = templateName;
                            // Cached readings are applied with both trailing flags true and the
                            // lastReadSerial advanced, so this frame is not read again.
                            this.ApplyStashReadings(templateName, confirmed.Readings, confirmed.Gems, trackingUtc, confirmed.HasEverySlot, true, true);
                            return;
                        }
                    }
                    if (isPlainTemplate)
                    {
                        // The recent-reads list is kept most-recent-first: a hit is moved to index
                        // 0.
                        int index = this.recentStashReads.FindIndex(context.IsCandidateRead);
                        if (index >= 0)
                        {
                            ScanContext recent = this.recentStashReads[index];
                            this.recentStashReads.RemoveAt(index);
                            this.recentStashReads.Insert(0, recent);
                            // Only readings with a Count are confirmed in stashSlots; the others
                            // go to ApplyStashReadings as they are.
                            List<ItemReading> copies = recent.Readings.Select(DuplicateReading).ToList();
                            foreach (ItemReading copy in copies)
                            {
                                if (copy.Count.HasValue)
                                    this.stashSlots.Confirm(copy);
                            }
                            // The hit becomes the confirmed read with the current prices, so the
                            // next identical frame takes the faster path above.
                            this.confirmedStashRead = new ScanContext { Template = templateName, Area = state.layout.Area, Pixels = context.pixels, TabStrip = state.readStrip, Market = this.prices, Readings = copies, HasEverySlot = recent.HasEverySlot };
                            this.lastReadSerial = frameSerialAtRead;
                            this.lastReadingTemplate = templateName;
                            this.ApplyStashReadings(templateName, copies, null, trackingUtc, recent.HasEverySlot, false, true);
                            return;
                        }
                    }
                    // Both shortcuts missed, so the confirmed read is dropped. In test mode, full
                    // recognitions are counted.
                    this.confirmedStashRead = null;
                    if (this.testMode)
                        this.testStashRecognitionRuns++;
                }
                context.token = this.ritualCancellation.Token;
                context.deferring = state.ritual && this.ritualScene != null && this.ritualScene.Deferring;
                PriceBook pricesSnapshot = this.prices;
                // A fresh list is built for the worker, empty when there are no prices.
                // pricesSnapshot is later compared by reference to detect a price change during
                // the read.
                context.market = this.prices == null ? new List<MarketItem>() : new List<MarketItem>(this.prices.Items);
                context.cells = this.matcher.GetInteriors(templateName);
                context.fixedKeys = new Dictionary<Rectangle, string>();
                // Plain templates only: a saved slot binding wins; otherwise the quote found for
                // the slot is used. For other modes the dictionary stays empty.
                if (!state.grid && !state.ritual && !state.gems)
                    foreach (Rectangle cell in context.cells)
                        context.fixedKeys[cell] = this.slotBindings.TryGetValue(FormatLayoutKey(templateName, cell), out string boundKey) ? boundKey : this.FindQuoteForSlot(templateName, cell);
                context.gemBands = null;
                var frame = new FrameHolder();
                // The worker reads its own bitmap copy; the finally below disposes it.
                frame.frame = new Bitmap(this.trackingFrame);
                try
                {
                    var reference = new ReferenceHolder();
                    // The reference copy is made only for plain templates, the only path in Build
                    // that reads it.
                    reference.reference = !state.ritual && !state.gems && !state.grid ? new Bitmap(this.referenceFrame) : null;
                    try
                    {
                        var worker = new ReadWorker();
                        worker.Reference = reference;
                        worker.Frame = frame;
                        worker.Context = context;
                        worker.State = state;
                        worker.referenceSize = this.referenceFrame.Size;
                        List<ItemReading> readings = await Task.Run(() => worker.Build());
                        // Results are dropped if the form is closing, the capture generation
                        // changed, counts were disabled or the layout deactivated. For non-ritual
                        // reads, a changed prices object or binding revision also drops them.
                        // lastReadSerial stays unchanged, so the frame is read again.
                        if (this.closing || generation != this.captureGeneration || !this.watchState.CountsEnabled || !this.IsLayoutActive(templateName) || !state.ritual && (!object.ReferenceEquals(pricesSnapshot, this.prices) || bindingRevision != this.stashBindingRevision))
                            return;
                        // Ritual reads must also be accepted by TrackRitualFrame for the revision
                        // seen at the start.
                        if (state.ritual && !this.TrackRitualFrame(ritualRevisionAtRead))
                            return;
                        this.lastReadSerial = frameSerialAtRead;
                        this.lastReadingTemplate = templateName;
                        bool noCoveredSlots = context.covered == null || context.covered.Count == 0;
                        if (state.ritual)
                        {
                            // Ritual readings survive a price change; instead, market matches are
                            // reapplied against the current prices.
                            if (!object.ReferenceEquals(pricesSnapshot, this.prices))
                                OmenScanner.ApplyMarketMatches(readings, this.prices == null ? new List<MarketItem>() : this.prices.Items);
                            this.CommitReadings(readings);
                            if (this.ritualRetainedPrices.Count > 0)
                                MergeSlotReadings(readings, this.ritualRetainedPrices);
                        }
                        else if (state.grid || state.gems)
                            this.CommitUniqueHits(templateName, readings);
                        else
                            for (int i = 0; i < readings.Count; i++)
                            {
                                ItemReading reading = readings[i];
                                string slotKey = FormatLayoutKey(templateName, reading.SourceCell);
                                // For a covered cell, the stabilizer history is cleared and the
                                // last confirmed reading stands in.
                                if (context.covered != null && context.covered.Contains(reading.SourceCell))
                                {
                                    this.countStabilizer.ClearKey(slotKey);
                                    readings[i] = this.stashSlots.GetConfirmed(reading);
                                }
                                else
                                {
                                    this.countStabilizer.ApplyReading(slotKey, reading, DateTime.UtcNow);
                                    // Key priority is the slot binding, then the fixed key, then
                                    // the recognized key.
                                    reading.ItemKey = this.slotBindings.TryGetValue(slotKey, out string slotBinding) ? slotBinding : context.fixedKeys[reading.SourceCell] ?? reading.ItemKey;
                                    // For a key such as "unquoted:foo", the status gains the
                                    // display name of "foo" and the translated NoPrice text.
                                    if (!reading.Empty && reading.ItemKey != null && reading.ItemKey.StartsWith("unquoted:", StringComparison.Ordinal))
                                    {
                                        string status = reading.Status;
                                        reading.Status = status + " | " + StashText.CurrencyDisplayName(reading.ItemKey.Substring("unquoted:".Length)) + " · " + StashText.Translate("NoPrice");
                                    }
                                    // A hover-tooltip binding fills only a key that is still
                                    // empty.
                                    if (string.IsNullOrEmpty(reading.ItemKey) && this.hoverTooltipBindings.TryGetValue(slotKey, out string hoverKey))
                                        reading.ItemKey = hoverKey;
                                    if (isPlainTemplate)
                                    {
                                        // A plain reading with a Count confirms the slot. One with
                                        // only DisplayCount is replaced by the confirmed reading;
                                        // if a different object comes back, noCoveredSlots becomes
                                        // false and this read is not cached.
                                        if (reading.Count.HasValue)
                                            this.stashSlots.Confirm(reading);
                                        else if (reading.DisplayCount.HasValue)
                                        {
                                            readings[i] = this.stashSlots.GetConfirmed(reading);
                                            if (!object.ReferenceEquals(readings[i], reading))
                                                noCoveredSlots = false;
                                        }
                                    }
                                }
                            }
                        // For example, 12 cells and 12 readings give true. A layout with 0 cells
                        // is never complete.
                        bool hasEverySlot = context.cells.Count > 0 && readings.Count == context.cells.Count;
                        if (!this.testMode && !state.ritual && !state.gems)
                        {
                            // Unresolved readings are non-empty, keyless and uncovered. The saved
                            // image is the first one's cell, scaled from reference coordinates
                            // into the layout area.
                            List<ItemReading> unresolved = readings.Where(context.IsUncoveredCell).ToList();
                            if (unresolved.Count > 0)
                            {
                                ToolLog.LogThrottled("read.unresolved", templateName, 4000, new object[] { "tab", templateName, "cells", context.cells.Count, "readings", readings.Count, "unresolved", unresolved.Count, "slots", string.Join(";", unresolved.Take(16).Select(BuildCellKey)) });
                                Rectangle firstCell = unresolved[0].SourceCell;
                                ToolLog.SaveFrameArea("unresolved-" + templateName, this.trackingFrame, global::Widgets.DigitReader.ScaleRegion(firstCell, this.referenceFrame.Size, state.layout.Area));
                            }
                            if (!hasEverySlot)
                                ToolLog.LogThrottled("read.incomplete", "incomplete", 4000, new object[] { "tab", templateName, "cells", context.cells.Count, "readings", readings.Count });
                        }
                        // gemBands is non-null only in gem mode, and the && short-circuit keeps it
                        // from being read otherwise.
                        bool hasGemBands = state.gems && context.gemBands.Count > 0;
                        // A read is cached as confirmed only when it is complete (or has gem
                        // bands), nothing was covered and every reading counts. Plain templates
                        // also join the recent list when every reading has a count.
                        if (isOverviewRead && context.pixels != null && noCoveredSlots && (hasEverySlot || hasGemBands))
                        {
                            if (readings.All(state.IsCountedItem))
                            {
                                this.confirmedStashRead = new ScanContext { Template = templateName, Area = state.layout.Area, Pixels = context.pixels, TabStrip = state.readStrip, Market = pricesSnapshot, Readings = readings, Gems = context.gemBands, HasEverySlot = hasEverySlot };
                                if (isPlainTemplate)
                                {
                                    if (readings.All(HasCount))
                                        this.InsertStashReading(state.layout, this.confirmedStashRead);
                                }
                            }
                        }
                        bool currencyMatch;
                        // The currency flag is true only when the lengths match and every pair
                        // with the previous slot readings is equivalent.
                        if (state.currency && readings.Count == this.slotReadings.Count)
                            currencyMatch = readings.Zip(this.slotReadings, AreEquivalentReadings).All(PassThrough);
                        else
                            currencyMatch = false;
                        this.ApplyStashReadings(templateName, readings, context.gemBands, trackingUtc, hasEverySlot, currencyMatch, noCoveredSlots);
                    }
                    finally
                    {
                        if (reference.reference != null)
                            reference.reference.Dispose();
                    }
                }
                finally
                {
                    if (frame.frame != null)
                        frame.frame.Dispose();
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Cancellation is swallowed silently. Other errors are reported only while the
                // read still belongs to the current capture and the form is open.
                if (!this.closing && generation == this.captureGeneration)
                {
                    ToolLog.LogError("watcher3", ex, new object[] { "tab", templateName });
                    // The status bar shows a fixed prefix followed by the exception message.
                    this.status.Text = "Вотчер 3: " + ex.Message;
                }
            }
            finally
            {
                this.countBusy = false;
                this.watcher2.Interval = 100;
            }
        }

        /// <summary>
        /// Holds the per-read mode flags, layout and tab strip, and is shared with the worker and
        /// with ScanCandidateFilter.
        /// </summary>
        private sealed class ItemCountFilter
        {
            public OverlayForm owner;
            public LayoutMatch layout;
            public bool currency, ritual, gems, grid;
            public PixelBuffer readStrip;

            // A reading the profit ledger can count without an unknown: zero, empty, or a
            // positive count with an item key.
            public bool IsCountedItem(ItemReading reading)
            {
                // For example, Count 3 with a null key fails, and so does a non-empty reading with
                // no Count.
                return reading.Count == 0 || reading.Empty && !reading.Count.HasValue || reading.Count > 0 && !string.IsNullOrEmpty(reading.ItemKey);
            }
        }

        /// <summary>
        /// Holds the per-read context shared between ReadCycle and the worker. Its methods serve as
        /// LINQ and FindIndex predicates.
        /// </summary>
        private sealed class ScanCandidateFilter
        {
            public ItemCountFilter layoutFilter;
            public PixelBuffer pixels;
            public HashSet<Rectangle> covered;
            public System.Threading.CancellationToken token;
            public bool deferring;
            public List<MarketItem> market;
            public IList<Rectangle> cells;
            public Dictionary<Rectangle, string> fixedKeys;
            public List<GemScanner.GemBand> gemBands;

            public bool IsCandidateRead(ScanContext read)
            {
                // Because of && short-circuiting, UpdateMarket runs only after both the layout and
                // the pixels match.
                return read.MatchesLayout(layoutFilter.layout, layoutFilter.readStrip) && pixels.SamePixels(read.Pixels) && read.UpdateMarket(layoutFilter.owner.prices);
            }

            public bool IsUncoveredCell(ItemReading reading)
            {
                // Unlike IsUncovered, this checks covered for null, since it also runs on reads
                // where nothing was covered.
                return !reading.Empty && string.IsNullOrEmpty(reading.ItemKey) && (covered == null || !covered.Contains(reading.SourceCell));
            }
        }

        /// <summary>
        /// Boxes the frame bitmap so the worker and ReadCycle's finally refer to the same field.
        /// </summary>
        private sealed class FrameHolder
        {
            public Bitmap frame;
        }

        /// <summary>
        /// Boxes the reference bitmap, which stays null for ritual, gem and grid reads.
        /// </summary>
        private sealed class ReferenceHolder
        {
            public Bitmap reference;
        }

        /// <summary>
        /// A predicate object comparing League.Name with the stored string using ordinal string
        /// equality.
        /// </summary>
        private sealed class NameMatcher
        {
            public string saved;
            public NameMatcher() { }
            public bool MatchesName(League label)
            {
                return label.Name == this.saved;
            }
        }
    }
}
