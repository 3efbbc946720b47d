/*
 * Two timer-driven passes decide what the overlay tracks. Watcher1PassAsync looks for ritual items
 * or an open stash header and, on either, stops watcher1 and starts watcher2. Watcher2PassAsync
 * re-checks the tracked layout each tick. It pauses tooltip scanning while that layout still
 * plausibly shows. Otherwise it resolves a layout through LocateRitualAsync, verifies it on a
 * fresh capture and commits it into shared fields such as activeLayout, gameBounds, tabStrip,
 * trackingFrame and referenceFrame. Both passes use layoutBusy as a re-entrancy guard and
 * captureGeneration as a token that makes work started before an await stale.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Vision;
using Widgets;
#pragma warning disable CS0618, CS0067

namespace Automation
{
    internal partial class OverlayForm : Form
    {
        /// <summary>
        /// Runs one detection tick. It returns at once while another pass holds layoutBusy, while
        /// the form is closing or while tracking is off.
        /// </summary>
        internal async Task Watcher1PassAsync()
        {
            if (layoutBusy || closing || !TrackingEnabled) return;
            layoutBusy = true;
            // This snapshot is compared again after the await below, so a reset or tab change made
            // meanwhile discards this frame's result.
            int generation = captureGeneration;
            // Set only in the stash-open branch. The follow-up Watcher2PassAsync call runs after
            // the finally block has cleared layoutBusy; called inside the try, that pass would
            // return at its own guard.
            bool resolve = false;
            try
            {
                // The frame is disposed when this block ends, so nothing may keep a reference to
                // it past the branches below.
                using (Bitmap frame = CaptureGameFrameWithVersion(out Rectangle stashBounds, out long frameVersion, 0))
                {
                    if (frame == null)
                    {
                        status.Text = "Вотчер 1: ожидание активного окна PoE";
                        ToolLog.LogThrottled("watcher1.noFrame", "w1", 5000);
                        return;
                    }

                    bool stashHeaderVisible = StashScannerEnabled
                        && await Task.Run(() => stashHeader.IsStashOpen(frame)).ConfigureAwait(true);
                    // When the stash header is visible, ritual location is skipped and a new
                    // LayoutMatch is used instead.
                    LayoutMatch ritual = stashHeaderVisible ? new LayoutMatch() : LocateRitualItems(frame);
                    if (closing || generation != captureGeneration || !TrackingEnabled) return;
                    if (ritual.Accepted)
                    {
                        ToolLog.LogPipeline("watcher1.ritual", "score", ritual.Score, "area", ritual.Area);
                        ApplyCapture(frame, stashBounds, ritual, frameVersion);
                        // The ReadCycle task is not awaited, so the finally block releases
                        // layoutBusy while reading continues. In test mode no read starts.
                        watcher1.Stop(); watcher2.Start(); if (!testMode) _ = ReadCycle();
                    }
                    else if (stashHeaderVisible)
                    {
                        // Logged only on the transition, because watcher2 is not yet running the
                        // first time the stash is seen.
                        if (!watcher2.Enabled) ToolLog.LogPipeline("stash.opened", "generation", generation);
                        // This timestamp feeds watcher2's 250 ms grace window for a briefly
                        // missing header.
                        lastStashVisibleUtc = DateTime.UtcNow;
                        // Watcher2PassAsync returns unless watchState.Phase is
                        // StashAction.TrackTab, so the track phase is entered before the follow-up
                        // pass.
                        watchState.EnterTrackPhase(); watcher1.Stop(); watcher2.Start();
                        status.Text = "Вотчер 2: тайник открыт, определение вкладки";
                        resolve = !testMode;
                    }
                    else
                    {
                        if (StashScannerEnabled)
                            ToolLog.LogThrottled("stash.headerMissing", "search", 5000, "bounds", stashBounds);
                        status.Text = "Вотчер 1: тайник закрыт";
                    }
                }
            }
            catch (Exception ex) { ToolLog.LogError("watcher1", ex); status.Text = "Вотчер 1: " + ex.Message; }
            finally { layoutBusy = false; layoutResolving = false; }
            if (resolve) await Watcher2PassAsync().ConfigureAwait(true);
        }
        private async Task Watcher2PassAsync()
        {
            // Besides the shared guards, this pass runs only in the TrackTab phase.
            if (layoutBusy || closing || !TrackingEnabled || watchState.Phase != StashAction.TrackTab) return;
            layoutBusy = true;
            int generation = captureGeneration;
            bool resolveStash = false;
            try
            {
                using (Bitmap frame = CaptureGameFrameWithVersion(out Rectangle frameBounds, out long frameVersion, 0))
                {
                    // Taken right after capture. It reaches trackingFrameUtc only if the tracking
                    // snapshot is refreshed below.
                    DateTime frameUtc = OverviewUtcNow();
                    if (frame == null)
                    {
                        // With a layout tracked and the snipping tool active, scanning is only
                        // paused, so the layout survives. Otherwise tracking falls back to
                        // watcher1.
                        if (activeLayout != null && IsSnippingToolActive()) PauseTooltipScanning();
                        else ResetWatchers();
                        return;
                    }
                    bool stashHeaderVisible = StashScannerEnabled && stashHeader.IsStashOpen(frame);
                    bool navigationActive = IsNavigationInputActive();
                    // A non-ritual layout is active, and the window bounds equal those stored when
                    // it was committed.
                    bool currentSizeTab = activeLayout != null && activeLayout.Name != "ritual-rewards"
                        && IsLayoutActive(activeLayout.Name) && this.gameBounds == frameBounds;
                    // Dynamic tabs exclude names that StashDetector recognises and the gem tab.
                    // Only these get the region re-match below.
                    bool currentDynamicTab = currentSizeTab && !StashDetector.IsStashName(activeLayout.Name)
                        && activeLayout.Name != "stash-gems";
                    PixelBuffer consistentTabStrip = null;
                    // Computed only with the header visible and no navigation input.
                    // IsTabStripMatch may fill consistentTabStrip, which is reused for tabStrip
                    // when the area is unchanged.
                    bool confirmedTabStrip = currentSizeTab && !navigationActive && stashHeaderVisible
                        && IsTabStripMatch(frame, ref consistentTabStrip, true);
                    LayoutMatch current = null;

                    if (currentDynamicTab)
                    {
                        Rectangle area = activeLayout.Area;
                        // Re-matches the region of the tracked layout to see whether the same tab
                        // is still shown.
                        current = matcher.MatchRegion(frame, area, 0);
                        current.HeaderVerified = stashHeaderVisible;
                        bool stillVisible = current.Accepted && current.Name == activeLayout.Name;
                        // The lowered check is skipped during navigation, when a different layout
                        // was accepted, or when header and tab strip already confirm the current
                        // tab.
                        bool skipLocalCheck = navigationActive || (current.Accepted && !stillVisible)
                            || (stashHeaderVisible && stillVisible && confirmedTabStrip);
                        if (!skipLocalCheck)
                        {
                            // A second match is made with a lower start. For an area with Top 100
                            // and Height 640 the argument is 100 + 640 * 5 / 8 = 500.
                            LayoutMatch lowered = matcher.MatchRegion(frame, area, area.Top + area.Height * 5 / 8);
                            // When the header is visible and the first match was accepted, the
                            // lowered match also needs the slot panel to fit the area and at least
                            // one slot cell.
                            bool loweredStillVisible = lowered.Accepted && lowered.Name == activeLayout.Name
                                && (!stashHeaderVisible || !current.Accepted || (stashSlots.MatchesPanel(area)
                                    && GetSlotCells(new PixelBuffer(frame, area), activeLayout).Count > 0));
                            if (loweredStillVisible)
                            {
                                // The layout counts as still visible, so the tab is kept and only
                                // tooltip scanning pauses.
                                PauseTooltipScanning();
                                return;
                            }
                        }
                    }
                    else if (currentSizeTab && !navigationActive && !stashHeaderVisible
                        && IsCursorOverGridCell())
                    {
                        // With no header but the cursor over a grid cell, a matching slot panel
                        // signature is enough to keep the current tab.
                        Rectangle area = activeLayout.Area;
                        if (stashSlots.MatchesPanel(area) && stashSlots.HasPanelSignature(new PixelBuffer(frame, area), area))
                        {
                            PauseTooltipScanning();
                            return;
                        }
                    }

                    // Reuses the active ritual layout without relocating it. This needs tracking
                    // enabled, unchanged bounds, the cursor over a tracked cell, and the ritual
                    // panel or stash slots still present.
                    bool ritualConfirmed = !testMode && !stashHeaderVisible && ritualTracking && activeLayout != null
                        && activeLayout.Name == "ritual-rewards"
                        && this.gameBounds == frameBounds
                        && IsCursorOverTrackedCell()
                        && (ritualLocator.IsPresent(frame, activeLayout.Area) || ScanStashSlotsIfVisible(frame));
                    // Priority: an open stash header suppresses ritual handling; a confirmed
                    // ritual reuses activeLayout; otherwise the whole frame is searched.
                    LayoutMatch ritual = stashHeaderVisible ? new LayoutMatch()
                        : ritualConfirmed ? activeLayout : LocateRitualItems(frame);
                    if (ritual.Accepted)
                    {
                        ApplyCapture(frame, frameBounds, ritual, frameVersion);
                        if (!testMode) _ = ReadCycle();
                        return;
                    }
                    // The ritual layout was tracked but is no longer found, so control returns to
                    // watcher1.
                    if (activeLayout != null && activeLayout.Name == "ritual-rewards")
                    {
                        ResetWatchers();
                        return;
                    }

                    if (!StashScannerEnabled) { ResetWatchers(); return; }

                    // A dynamic tab reuses the strict strip result. Other layouts take the looser
                    // check, with false as the last argument.
                    bool compatibleTabStrip = currentDynamicTab ? confirmedTabStrip
                        : activeLayout != null && !navigationActive && IsTabStripMatch(frame, ref consistentTabStrip, false);
                    bool stopped = false;
                    if (!stashHeaderVisible)
                    {
                        ToolLog.LogThrottled("stash.headerMissing", "tracking", 5000,
                            "bounds", frameBounds,
                            "tab", activeLayout == null ? null : activeLayout.Name);
                        if (activeLayout != null && !navigationActive)
                        {
                            // Grace window. A header last seen 180 ms ago pauses scanning and
                            // keeps the layout; at 300 ms the watchers reset.
                            TimeSpan absence = DateTime.UtcNow - lastStashVisibleUtc;
                            if (absence.TotalMilliseconds < 250)
                            {
                                PauseTooltipScanning();
                                return;
                            }
                        }
                        ResetWatchers();
                        return;
                    }
                    // Reached only with the header visible.
                    lastStashVisibleUtc = DateTime.UtcNow;

                    // stable is null when no layout is tracked or the window size changed. An
                    // accepted current match is reused; otherwise the tracked area is read again
                    // with the header flag true.
                    LayoutMatch stable = activeLayout == null || this.gameBounds.Size != frameBounds.Size
                        ? null
                        : current != null && current.Accepted ? current : matcher.ReadRegion(frame, activeLayout.Area, true, current);
                    if (stable != null && !stable.Accepted)
                    {
                        // DateTime.MinValue marks "not unmatched". The first miss starts the clock
                        // and logs once, and committing a layout clears it.
                        if (unmatchedSinceUtc == DateTime.MinValue)
                        {
                            unmatchedSinceUtc = DateTime.UtcNow;
                            ToolLog.LogPipeline("tab.unmatched", "name", stable.Name, "score", stable.Score,
                                "runnerUp", stable.RunnerUp, "area", stable.Area);
                        }
                        // Within 750 ms of the first miss, a cursor on a grid cell still counts as
                        // the known tab. For example, 600 ms keeps it and 800 ms does not.
                        bool recentKnownTab = !navigationActive && IsCursorOverGridCell()
                            && (DateTime.UtcNow - unmatchedSinceUtc).TotalMilliseconds < 750;
                        if (compatibleTabStrip || recentKnownTab)
                        {
                            // Tries to read the hovered cell's tooltip. A count read already in
                            // progress counts as success, so no second poll starts.
                            if (!testMode && this.gameBounds == frameBounds && IsLayoutActive(activeLayout.Name)
                                && TryFindHoveredCell(out Rectangle quantityBounds, out ItemReading quantityCell)
                                && (countBusy || await PollStashTooltipAsync(frame).ConfigureAwait(true)))
                            {
                                status.Text = "Подсказка: читаю имя нераспознанной ячейки.";
                                return;
                            }
                            PauseTooltipScanning();
                            return;
                        }
                    }

                    // A stash tab whose strip fails both the loose and the strict check is treated
                    // as a tab switch, even when the name matches.
                    bool dynamicTransition = activeLayout != null && StashDetector.IsStashName(activeLayout.Name)
                        && !compatibleTabStrip && !IsTabStripMatch(frame, ref consistentTabStrip, true);
                    if (activeLayout != null && stable != null && stable.Accepted && (stable.Name != activeLayout.Name || dynamicTransition))
                    {
                        // Bumping captureGeneration makes older in-flight work stale. The local
                        // copy is updated so this pass's own staleness check still passes.
                        watcher3.Stop(); layoutResolving = true; stopped = true; captureGeneration++;
                        generation = captureGeneration;
                        if (templatePreview != null)
                            using (Bitmap placeholder = new Bitmap(referenceFrame.Width, referenceFrame.Height))
                                templatePreview.ReplaceImage(placeholder);
                        overlay.Hide();
                        stable = await LocateRitualAsync(frame).ConfigureAwait(true);
                    }
                    // No usable layout: the preview is closed, not blanked, before a full lookup.
                    if (!stopped && (stable == null || !stable.Accepted))
                    {
                        watcher3.Stop();
                        CloseTemplatePreview();
                        overlay.Hide();
                        layoutResolving = true;
                        stopped = true;
                        captureGeneration++;
                        generation = captureGeneration;
                        stable = await LocateRitualAsync(frame).ConfigureAwait(true);
                    }

                    // The awaits above may have let a reset or another generation bump happen, and
                    // then this result is dropped.
                    if (closing || generation != captureGeneration || !TrackingEnabled) return;

                    if (stopped)
                        ToolLog.LogPipeline("tab.lookup", "name", stable.Name, "score", stable.Score,
                            "runnerUp", stable.RunnerUp, "accepted", stable.Accepted, "area", stable.Area);
                    // A resolved layout is confirmed on a new capture. Bounds, header, acceptance
                    // and name must all agree, or the pass ends without committing.
                    if (stopped && stable.Accepted && !testMode)
                    {
                        using (Bitmap verifyFrame = CaptureGameFrame(out Rectangle verifiedBounds, 0))
                        {
                            if (verifyFrame == null)
                            {
                                ToolLog.LogThrottled("tab.verifyNoFrame", stable.Name, 1500, "tab", stable.Name);
                                return;
                            }

                            bool verifiedHeader = stashHeader.IsStashOpen(verifyFrame);
                            LayoutMatch verified = matcher.ReadRegion(verifyFrame, stable.Area, verifiedHeader, null);
                            if (verifiedBounds != frameBounds || !verifiedHeader || !verified.Accepted
                                || verified.Name != stable.Name)
                            {
                                ToolLog.LogThrottled("tab.verifyRejected", stable.Name, 1500,
                                    "expected", stable.Name, "actual", verified.Name, "header", verifiedHeader,
                                    "score", verified.Score, "runnerUp", verified.RunnerUp,
                                    "area", verified.Area, "bounds", verifiedBounds);
                                return;
                            }
                        }
                    }
                    // A tab counts as changed on a new name, a new window size or a significant
                    // area difference, and also when nothing was tracked before.
                    bool changedTab = activeLayout == null || activeLayout.Name != stable.Name || this.gameBounds.Size != frameBounds.Size || LayoutScale.DiffersSignificantly(activeLayout.Area, stable.Area);
                    // Tabs listed in OverviewSources also count as changed when both strip checks
                    // fail.
                    if (!changedTab && !compatibleTabStrip && OverviewSources.Contains(stable.Name) && !IsTabStripMatch(frame, ref consistentTabStrip, true))
                        changedTab = true;
                    // Without a previous layout there is no watcher3 work to invalidate.
                    if (changedTab && activeLayout != null)
                    {
                        watcher3.Stop(); layoutResolving = true; captureGeneration++;
                        generation = captureGeneration;
                    }
                    // If watchState rejects the match, nothing is committed.
                    if (!watchState.Apply(stable))
                    {
                        ToolLog.LogThrottled("tab.reject", "reject", 1500, "name", stable.Name, "score", stable.Score,
                            "accepted", stable.Accepted, "phase", watchState.Phase);
                        CloseTemplatePreview(); overlay.Hide();
                        // Only a return to FindStash hands control back to watcher 1. Other phases
                        // keep waiting for further confirmation.
                        if (watchState.Phase == StashAction.FindStash) ResetWatchers();
                        status.Text = watchState.Phase == StashAction.FindStash
                            ? "Вотчер 1: подходящая вкладка не найдена"
                            : "Вотчер 2: подтверждение сходства " + stable.Score.ToString("P0");
                        return;
                    }
                    if (changedTab)
                    {
                        ToolLog.LogPipeline("tab.changed", "from", activeLayout == null ? "none" : activeLayout.Name,
                            "to", stable.Name, "score", stable.Score, "area", stable.Area);
                        // Per-tab caches are cleared so readings from the previous tab cannot mix
                        // with the new one.
                        captureGeneration++;
                        countStabilizer.Reset();
                        stashSlots.Reset();
                        uniqueHits.Clear();
                        slotReadings.Clear();
                        confirmedStashRead = null;
                        // Disposed here, so the reference image is reloaded for the new tab a few
                        // steps below.
                        if (referenceFrame != null) { referenceFrame.Dispose(); referenceFrame = null; }
                    }
                    // Compared before activeLayout is overwritten on the next line.
                    bool activeTabSwitched = activeLayout == null || activeLayout.Area != stable.Area;
                    activeLayout = stable;
                    this.gameBounds = frameBounds;
                    unmatchedSinceUtc = DateTime.MinValue;
                    // The strip from IsTabStripMatch is reused only when the area is unchanged and
                    // a strip was produced; otherwise it is captured again.
                    tabStrip = (activeTabSwitched || consistentTabStrip == null ? CaptureStashTab(frame) : consistentTabStrip);
                    // A resolved but inactive layout stops watcher3 and hides the overlays, yet it
                    // stays recorded as activeLayout.
                    if (!IsLayoutActive(stable.Name)) { watcher3.Stop(); HideOverlays(); return; }
                    if (referenceFrame == null) referenceFrame = new Bitmap(GetReferenceImagePath(stable.Name));

                    // While countBusy is set, the tracking snapshot fields are not replaced.
                    if (!countBusy)
                    {
                        // A frameVersion of 0 always forces a copy. A nonzero version copies only
                        // when it differs from the stored one, unless the tab changed or scanning
                        // was paused.
                        if (changedTab || stashTooltipPaused || frameVersion == 0
                            || frameVersion != trackingFrameVersion)
                        {
                            if (trackingFrame != null) trackingFrame.Dispose();
                            // The frame is copied because the using block disposes the captured
                            // bitmap.
                            trackingFrame = new Bitmap(frame);
                            trackingFrameVersion = frameVersion;
                        }
                        trackingTabStrip = tabStrip;
                        trackingFrameUtc = frameUtc;
                        frameSerial++;
                    }
                    if (IsLayoutTracked(stable.Name)) UpdateTemplatePreview(changedTab);

                    // Stash-named and gem tabs are polled every 250 ms, and other tabs every 500
                    // ms.
                    watcher3.Interval = StashDetector.IsStashName(stable.Name) || stable.Name == "stash-gems" ? 250 : 500;
                    // Without OCR, watcher3 still runs for gem and stash-named tabs.
                    if (quantityReader.Available || stable.Name == "stash-gems" || StashDetector.IsStashName(stable.Name)) watcher3.Start();
                    status.Text = "Вотчер 2: " + stable.Name + " • " + stable.Score.ToString("P0") + " | Вотчер 3: "
                        + (quantityReader.Available ? "чтение количеств" : "OCR недоступно: " + quantityReader.Error);
                    if (!quantityReader.Available && !testMode) ToolLog.LogThrottled("ocr.unavailable", "ocr", 10000, "tab", stable.Name, "error", quantityReader.Error);

                    // A full read follows only after a tab change or a paused scan, and only if
                    // watcher3 is running.
                    resolveStash = (changedTab || stashTooltipPaused) && watcher3.Enabled;
                    stashTooltipPaused = false;
                }
            }
            catch (Exception ex)
            {
                ToolLog.LogError("watcher2", ex, "layout", activeLayout == null ? "none" : activeLayout.Name);
                // Any failure resets to watcher1 instead of leaving a half-committed layout.
                ResetWatchers();
                status.Text = "Проверка приостановлена: " + ex.Message;
            }
            finally { layoutBusy = false; layoutResolving = false; }
            // Awaited after finally, so layoutBusy is already clear while the read runs.
            if (resolveStash) await ReadCycle().ConfigureAwait(true);
        }

        /// <summary>
        /// Resolves the shown layout. It first tries recent stash reads whose tab strip still
        /// matches pixel for pixel, then falls back to a full stash read.
        /// </summary>
        private async Task<LayoutMatch> LocateRitualAsync(Bitmap frame)
        {
            if (recentStashReads.Count != 0)
            {
                LayoutScale scale;
                // If the header gives no scale, the first layout computed from the frame size is
                // used.
                if (!stashHeader.TryDetect(frame, out scale))
                    scale = LayoutScale.ComputeLayouts(frame.Size)[0];
                // Caches rendered strips by area, so several recent reads over one area render
                // only once.
                Dictionary<Rectangle, PixelBuffer> rendered = new Dictionary<Rectangle, PixelBuffer>();
                Rectangle frameArea = new Rectangle(Point.Empty, frame.Size);
                foreach (ScanContext reading in recentStashReads)
                {
                    // Reads recorded for a larger window are skipped, because their area no longer
                    // fits in the frame.
                    if (!frameArea.Contains(reading.Area)) continue;
                    PixelBuffer pixels;
                    if (!rendered.TryGetValue(reading.Area, out pixels))
                    {
                        using (Bitmap strip = StashLayoutMatcher.RenderOverlay(frame, scale, reading.Area, false))
                            pixels = new PixelBuffer(strip);
                        rendered.Add(reading.Area, pixels);
                    }
                    // The strip must equal the stored one exactly before the region is matched.
                    if (!pixels.SamePixels(reading.TabStrip)) continue;
                    LayoutMatch match = matcher.MatchRegion(frame, reading.Area, 0);
                    match.HeaderVerified = true;
                    // The first read whose template is matched again wins, so the order of
                    // recentStashReads decides ties.
                    if (match.Accepted && match.Name == reading.Template) return match;
                }
            }
            // The full read runs on the thread pool and resumes on the UI thread.
            return await Task.Run(() => matcher.ReadStash(frame, true)).ConfigureAwait(true);
        }
    }
}
