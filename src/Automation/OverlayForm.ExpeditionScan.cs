/*
 * Reads two game panels from one captured frame per tick and draws overlays for them. The
 * expedition scan captures the window, starts the atlas rumour read on that same frame, then finds
 * the expedition panel, reusing a three-entry pixel-hash cache or starting one background read.
 * Both paths re-capture the window after their slow step and commit only if bounds, panel and
 * pixels still match. They drop results if a generation counter, the price book, the valuation
 * mode or the language changed meanwhile. Busy flags, shown-overlay state and per-row atlas arrays
 * are form fields shared across these awaits.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Vision;

namespace Automation
{
    internal partial class OverlayForm : Form
    {
        private async Task ScanExpeditionAsync()
        {
            if (closing || !expeditionTracking) return;

            // Only the call that set expeditionBusy clears it in finally, so a call that returns
            // early while another read runs leaves that read's flag alone.
            bool startedRead = false;
            // Generation, price book and mode are snapshotted so a result finished after the await
            // can be dropped if any of them changed.
            int generation = expeditionGeneration;
            PriceBook market = prices;
            string mode = valuation;
            Bitmap frame = null;

            try
            {
                try
                {
                    Rectangle bounds;
                    frame = CaptureGameFrame(out bounds, 0);
                    if (frame == null) { ResetExpeditionPresentation(); ResetAtlasState(); return; }

                    // The rumour read runs alongside the expedition work on the same frame, and
                    // the normal returns await it before finally disposes the frame.
                    Task ocr = ReadAtlasRumoursAsync(frame, bounds);
                    // A new frame size clears the search throttle so the panel is looked for at
                    // once instead of waiting out the delay.
                    if (expeditionSearchSize != frame.Size)
                    {
                        expeditionSearchSize = frame.Size;
                        expeditionSearchAt = DateTime.MinValue;
                    }
                    Rectangle panel = expeditionReader == null ? Rectangle.Empty : expeditionReader.LocatePanel(frame);
                    if (panel.IsEmpty)
                    {
                        ResetExpeditionPresentation();
                        // With no panel located, full reads are throttled to one per 600 ms; past
                        // the throttle, control falls through to the background read, whose own
                        // result decides whether a panel exists.
                        if (expeditionBusy || DateTime.UtcNow < expeditionSearchAt)
                        {
                            await ocr;
                            return;
                        }
                        expeditionSearchAt = DateTime.UtcNow.AddMilliseconds(600);
                    }
                    else
                    {
                        ulong key = HashPixels(frame, panel);
                        // A hit needs the same frame size, panel rectangle and pixel hash, so the
                        // same panel contents at another size or place are read again.
                        ExpeditionEntry cached = expeditionCache.FirstOrDefault(entry => entry.FrameSize == frame.Size && entry.Panel == panel && entry.Key == key);
                        if (cached != null)
                        {
                            // Redraw only when the window bounds, language, panel pixels, price
                            // book instance or valuation mode differ from what is already shown;
                            // otherwise the overlay stays as is.
                            if (!expeditionPresentationValid || expeditionShownBounds != bounds
                                || expeditionShownLanguage != StashText.Code
                                || expeditionShownKey != key || !ReferenceEquals(expeditionShownMarket, market)
                                || expeditionShownMode != mode)
                            {
                                ShowExpeditionOverlay(cached.Scan, bounds, market, mode);
                                expeditionShownKey = key; expeditionShownMarket = market;
                                expeditionShownMode = mode; expeditionShownBounds = bounds;
                                expeditionShownLanguage = StashText.Code;
                                expeditionPresentationValid = true;
                            }
                            await ocr;
                            return;
                        }
                        // The panel is visible but its contents are new, so the old overlay is
                        // hidden until the read finishes.
                        ResetExpeditionPresentation();
                    }

                    if (expeditionBusy)
                    {
                        await ocr;
                        return;
                    }

                    expeditionBusy = true;
                    startedRead = true;
                    ExpeditionReads++;
                    // The read runs on a pool thread; the rumour task is awaited after it so
                    // neither outlives the frame.
                    OverlayState scan = await Task.Run(new FrameReadContext { frame = frame, Owner = this }.ReadAsync);
                    await ocr;
                    // Any change to closing, tracking, generation, price book or mode during the
                    // read makes this result stale.
                    if (closing || !expeditionTracking || generation != expeditionGeneration
                        || !ReferenceEquals(market, prices) || mode != valuation)
                        return;
                    if (scan.Panel.IsEmpty) { ResetExpeditionPresentation(); return; }
                    if (scan.Rows.Count == 0 && scan.Runes.Count == 0) { ResetExpeditionPresentation(); return; }
                    ulong sourceKey = HashPixels(frame, scan.Panel);
                    Rectangle currentBounds;
                    // A second capture checks that the window, panel position and panel pixels did
                    // not change during the read, so the overlay never shows values for contents
                    // that are gone.
                    using (Bitmap now = CaptureGameFrame(out currentBounds, 0))
                    {
                        if (now == null || currentBounds != bounds
                            || expeditionReader.LocatePanel(now) != scan.Panel
                            || HashPixels(now, scan.Panel) != sourceKey)
                        { ResetExpeditionPresentation(); return; }
                    }

                    // The cache stays newest-first with at most three entries and no repeated key:
                    // with keys A, B, C, storing D gives D, A, B, C and the trim leaves D, A, B.
                    expeditionCache.RemoveAll(entry => entry.Key == sourceKey);
                    expeditionCache.Insert(0, new ExpeditionEntry { Key = sourceKey,
                        FrameSize = frame.Size, Panel = scan.Panel, Scan = scan });
                    if (expeditionCache.Count > 3) expeditionCache.RemoveAt(3);
                    ShowExpeditionOverlay(scan, bounds, market, mode);
                    expeditionShownKey = sourceKey; expeditionShownMarket = market;
                    expeditionShownMode = mode; expeditionShownBounds = bounds;
                    expeditionShownLanguage = StashText.Code;
                    expeditionPresentationValid = true;
                }
                catch (Exception ex)
                {
                    ToolLog.LogError("expedition", ex, new object[0]);
                    ResetExpeditionPresentation();
                    if (!closing) status.Text = "Экспедиция: " + ex.Message;
                }
            }
            finally
            {
                if (frame != null) frame.Dispose();
                if (startedRead) expeditionBusy = false;
            }
        }

        /// <summary>
        /// Reads the atlas rumour rows from a frame, OCRs only rows whose pixels changed and stayed
        /// stable across two scans, and commits the text only after a fresh capture confirms the
        /// panel is unchanged.
        /// </summary>
        private async Task ReadAtlasRumoursAsync(Bitmap frame, Rectangle bounds)
        {
            try
            {
                if (atlasDetector == null) atlasDetector = new AtlasDetector(null);
                // A resized game window invalidates the remembered panel rectangle.
                if (!atlasPanel.IsEmpty && atlasGameBounds.Size != bounds.Size) ResetAtlasState();
                if (!atlasDetector.ContainsHeader(frame)) { ResetAtlasState(); return; }

                string language = StashText.Code;
                bool search = DateTime.UtcNow >= nextAtlasSearch;
                // Searching is allowed at most once per 450 ms unless a panel is already known.
                Rectangle found = atlasDetector.FindHeaderBounds(frame, atlasPanel, search || !atlasPanel.IsEmpty);
                if (found.IsEmpty)
                {
                    // The known panel is dropped only after two misses in a row, so one bad frame
                    // does not clear it.
                    if (!atlasPanel.IsEmpty && ++atlasPanelMisses >= 2) ResetAtlasState();
                    if (search) nextAtlasSearch = DateTime.UtcNow.AddMilliseconds(450);
                    return;
                }

                atlasPanelMisses = 0;
                RouteStoneTracker.RouteStone row0 = atlasHistory.MatchOrAddStone(AtlasDetector.CollectFilledCells(frame, found));
                // Stones are compared by reference; a different stone bumps the generation and
                // clears all per-row state, which makes any read in flight discard its results.
                bool restack = !ReferenceEquals(row0, atlasStone);
                if (restack)
                {
                    atlasGeneration++;
                    atlasStone = row0;
                    Array.Clear(atlasRumourIds, 0, atlasRumourIds.Length);
                    Array.Clear(atlasRowPixels, 0, atlasRowPixels.Length);
                    Array.Clear(atlasPendingPixels, 0, atlasPendingPixels.Length);
                    DisposeAtlasRumourOverlay();
                }
                byte[][] pixels = AtlasDetector.ExtractRowSamples(frame, found);
                bool changed = atlasPanel != found || atlasGameBounds != bounds;
                bool languageChanged = atlasLanguage != language;
                if (changed || languageChanged)
                {
                    atlasPanel = found; atlasGameBounds = bounds; atlasLanguage = language;
                }
                if (changed || languageChanged || restack) ShowAtlasRumours(frame.Size, bounds);

                List<int> changedRows = new List<int>();
                // Each row index also indexes atlasRowPixels and atlasPendingPixels, so those
                // arrays must be at least as long as the sample array. A row is queued only when
                // it differs from the accepted sample but matches the pending one from the
                // previous scan: a new row text becomes pending on scan N and is queued on scan
                // N+1.
                for (int i = 0; i < pixels.Length; i++)
                {
                    if (AtlasDetector.IsSimilarBitmap(pixels[i], atlasRowPixels[i]))
                        atlasPendingPixels[i] = null;
                    else if (AtlasDetector.IsSimilarBitmap(pixels[i], atlasPendingPixels[i]))
                        changedRows.Add(i);
                    else
                        atlasPendingPixels[i] = pixels[i];
                }
                // Only one read runs at a time; rows skipped here keep their pending sample and
                // are queued again on a later scan.
                if (atlasReading || changedRows.Count == 0) return;

                atlasReading = true;
                int generation = atlasGeneration;
                try
                {
                    // Rows are recognised one after another, so results[i] belongs to
                    // changedRows[i].
                    string[] results = await Task.Run(async () =>
                    {
                        if (atlasReader == null) atlasReader = new RumourReader(null);
                        string[] read = new string[changedRows.Count];
                        for (int i = 0; i < changedRows.Count; i++)
                            read[i] = await atlasReader.RecognizeAsync(pixels[changedRows[i]], language)
                                .ConfigureAwait(false);
                        return read;
                    });
                    if (closing || !expeditionTracking || generation != atlasGeneration
                        || language != atlasLanguage || language != StashText.Code) return;

                    Rectangle boundsNow;
                    using (Bitmap now = CaptureGameFrame(out boundsNow, 0))
                    {
                        if (now == null || boundsNow != atlasGameBounds || !atlasDetector.ContainsHeader(now)) return;
                        Rectangle panelNow = atlasDetector.FindHeaderBounds(now, atlasPanel, false);
                        if (panelNow.IsEmpty) return;
                        if (!ReferenceEquals(row0, atlasHistory.MatchOrAddStone(AtlasDetector.CollectFilledCells(now, panelNow)))) return;
                        byte[][] current = AtlasDetector.ExtractRowSamples(now, panelNow);
                        // Every row, not only the changed ones, must still match, so the committed
                        // ids come from one stable view of the panel.
                        for (int i = 0; i < pixels.Length; i++)
                            if (!AtlasDetector.IsSimilarBitmap(pixels[i], current[i])) return;

                        for (int i = 0; i < changedRows.Count; i++)
                        {
                            int row = changedRows[i];
                            atlasRowPixels[row] = pixels[row];
                            atlasRumourIds[row] = results[i];
                        }
                        // The whole id array is passed, including rows accepted by earlier reads.
                        if (row0 != null) row0.AddRumours(atlasRumourIds);
                        atlasPanel = panelNow;
                        ShowAtlasRumours(now.Size, boundsNow);
                    }
                }
                finally { atlasReading = false; }
            }
            catch (Exception ex)
            {
                // Exceptions stop here, so awaiting this task from the expedition scan does not
                // raise them.
                ToolLog.LogError("atlasRumours", ex, new object[0]);
                if (!closing) status.Text = "Слухи Атласа: " + ex.Message;
            }
        }
    }
}
