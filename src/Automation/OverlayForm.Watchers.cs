/*
 * Watches the game window on three Windows Forms timers, locks onto a stash or ritual-reward
 * layout, reads its item slots and draws price labels in a click-through preview over the matching
 * cells. watcher1 runs TrackingRefresh while tracking is on, watcher2 runs LayoutRefresh, and
 * watcher3 runs ReadCycle once ApplyCapture or another path has settled on a layout. ResetWatchers
 * and StopWatchers clear the shared state together: activeLayout, gameBounds, the tracking frames,
 * the count stabilizer, stash slots and uniqueHits. Every stop or restart of reading increments
 * captureGeneration. Frames come from CaptureGameFrameWithVersion, and the preview is built by
 * RenderTemplatePreview and DrawOutlinedLabel. The file also relocalizes the market grid and
 * persists the ritual-tracking switch.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Linq;
using System.Media;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Media.Ocr;

namespace Automation {
        internal partial class OverlayForm : Form {
        /// <summary>
        /// Turns ritual tracking on or off and persists the choice as "on" or "off" in
        /// RitualAutoPath, which LoadRitualTracking reads at startup. The file is written on every
        /// call, even when the value did not change. The logging and the watcher reset or stop run
        /// only on an actual change, so repeating the same value does not tear down a live session.
        /// </summary>
        public void SetRitualTracking(bool enabled) {
            if (closing) { return; }
            bool changed = enabled != ritualTracking;
            ritualTracking = enabled;
            if (changed) { global::App.Vision.ToolLog.LogPipeline("ritual.tracking", "enabled", enabled); }
            if (enabled) { StartRitualReader(); }
            // Ritual tracking makes the polling timer tick every 200 ms instead of 500 ms,
            // matching the 200 ms capture interval chosen in CaptureGameFrameWithVersion.
            watcher1.Interval = enabled ? 200 : 500;
            if (changed) {
                if (TrackingEnabled) { ResetWatchers(); } else { StopWatchers(); }
            }
            // Test mode never touches the disk. A failed directory or file write shows the
            // SaveFailed price status instead of throwing, and the in-memory flag stays changed.
            if (!testMode) {
                try {
                    Directory.CreateDirectory(Path.GetDirectoryName(RitualAutoPath));
                    File.WriteAllText(RitualAutoPath, enabled ? "on" : "off");
                } catch { SetPriceStatus("SaveFailed"); }
            }
        }
        /// <summary>
        /// Restores the persisted ritual switch. Only the exact trimmed text "on" enables it, and a
        /// missing file gives false. If reading throws, the assignment is skipped and the previous
        /// in-memory value survives.
        /// </summary>
        private void LoadRitualTracking() {
            if (!testMode) {
                LoadRitualSettings();
                try { ritualTracking = File.Exists(RitualAutoPath) && File.ReadAllText(RitualAutoPath).Trim() == "on"; } catch { }
            }
            // This repeats what SetRitualTracking(true) does to the reader and the timer, but
            // without logging, resetting watchers or rewriting the file.
            if (ritualTracking) { StartRitualReader(); watcher1.Interval = 200; }
        }
        /// <summary>
        /// Returns an empty match while ritual tracking is off, so callers see no ritual layout.
        /// The RewardMatcher is created lazily on first use and then reused.
        /// </summary>
        private global::App.Vision.LayoutMatch LocateRitualItems(Bitmap frame) {
            if (!ritualTracking) { return new global::App.Vision.LayoutMatch(); }
            if (ritualLocator == null) { ritualLocator = new global::App.Vision.RewardMatcher(AppDomain.CurrentDomain.BaseDirectory); }
            // When the current layout is already the ritual one, its area is passed to Match as a
            // hint; otherwise an empty nullable rectangle is passed.
            return ritualLocator.Match(frame, activeLayout != null && activeLayout.Name == "ritual-rewards" ? new System.Drawing.Rectangle?(activeLayout.Area) : new System.Drawing.Rectangle?());
        }
        /// <summary>
        /// Scans ritual reward slots with a lazily obtained reader. The first call blocks the
        /// caller until the reader task completes, and GetResult rethrows that task's original
        /// exception here if startup failed.
        /// </summary>
        private List<global::Widgets.ItemReading> ReadRitualSlots(Bitmap frame, global::App.Vision.LayoutMatch match, List<global::App.Vision.MarketItem> items, CancellationToken token, bool thorough) {
            if (ritualReader == null) {
                if (ritualReaderTask == null) { StartRitualReader(); }
                ritualReader = ritualReaderTask.GetAwaiter().GetResult();
            }
            return ritualReader.Scan(frame, match, items, token, thorough);
        }
        /// <summary>
        /// Reports whether the cursor sits over a tinted cell of a 12-by-10 grid laid over the
        /// active layout area, judged on the last stored trackingFrame rather than a fresh capture.
        /// </summary>
        private bool IsCursorOverTrackedCell() {
            if (testMode) { return testHover; }
            Point cursor = Cursor.Position;
            // Cursor.Position is in screen coordinates; subtracting the game client origin puts it
            // in the same space as activeLayout.Area and trackingFrame.
            cursor.Offset(-gameBounds.X, -gameBounds.Y);
            if (activeLayout == null || trackingFrame == null || !activeLayout.Area.Contains(cursor)) { return false; }
            // Maps the cursor to a column proportionally, for example with an area 600 wide and a
            // cursor 250 pixels from its left edge: 250 * 12 / 600 = 5. Math.Min keeps the column
            // at 11 or below at the right edge.
            int column = Math.Min(11, (cursor.X - activeLayout.Area.Left) * 12 / activeLayout.Area.Width);
            int row = Math.Min(9, (cursor.Y - activeLayout.Area.Top) * 10 / activeLayout.Area.Height);
            // Grid cell bounds are defined against RewardMatcher.Reference and scaled into the
            // detected area before the tint is sampled.
            Rectangle cell = global::App.Vision.GemRecognizer.ScaleRectangle(global::App.Vision.OmenScanner.GridCellBounds(column, row), activeLayout.Area, global::App.Vision.RewardMatcher.Reference);
            return global::App.Vision.OmenScanner.HasColorTint(trackingFrame, cell);
        }
        /// <summary>
        /// Locks the watcher onto a detected ritual-reward layout, processes the frame and keeps
        /// the preview and the read timer running. The version argument lets repeated calls with
        /// the same captured frame skip copying it again.
        /// </summary>
        private void ApplyCapture(Bitmap frame, Rectangle bounds, global::App.Vision.LayoutMatch match, long version = 0L) {
            // A session restarts when there was no layout, the layout was not the ritual one, the
            // game client changed size, or LayoutScale reports that the area moved or resized
            // significantly.
            bool reset = activeLayout == null || activeLayout.Name != "ritual-rewards" || gameBounds.Size != bounds.Size || global::Widgets.LayoutScale.DiffersSignificantly(activeLayout.Area, match.Area);
            if (reset) {
                // A reset drops all per-slot history and increments captureGeneration, so counts,
                // readings and unique-item confirmations from the old placement cannot carry over.
                ResetRitualSession(); ClearSlotReadings(); stashSlots.Reset(); captureGeneration++; countStabilizer.Reset(); uniqueHits.Clear(); slotReadings.Clear();
                if (referenceFrame != null) { referenceFrame.Dispose(); }
                // The reference frame is a fresh blank 638 by 532 bitmap. IsCursorOverGridCell and
                // RenderTemplatePreview use its width and height as the coordinate space of the
                // layout cells.
                referenceFrame = new Bitmap(638, 532);
            }
            watchState.EnterTrackPhase();
            watchState.Apply(match);
            activeLayout = match;
            gameBounds = bounds;
            unmatchedSinceUtc = DateTime.MinValue;
            // A version of 0 means unversioned, as with test frames, so the frame is always
            // copied; a nonzero version equal to the stored one means trackingFrame already holds
            // this frame.
            if (reset || version == 0L || version != trackingFrameVersion) {
                if (trackingFrame != null) { trackingFrame.Dispose(); }
                trackingFrame = new Bitmap(frame);
                trackingFrameVersion = version;
            }
            frameSerial++;
            ProcessRitualFrame(frame, version);
            // The preview is re-rendered only after a reset. Otherwise it is created or shown
            // again only when it is missing or hidden.
            if (reset || templatePreview == null || !templatePreview.Visible) { UpdateTemplatePreview(reset); }
            // Reading then runs every 100 ms through watcher3's ReadCycle handler.
            watcher3.Interval = 100;
            watcher3.Start();
            status.Text = Localizer.Translate("Ритуал: оценка наград");
        }
        /// <summary>
        /// Feeds currency readings into the count stabilizer, then applies the two-pass unique
        /// confirmation to the whole list.
        /// </summary>
        private void CommitReadings(List<global::Widgets.ItemReading> readings) {
            foreach (global::Widgets.ItemReading reading in readings) {
                if (global::App.Vision.OmenScanner.IsCurrencyCategory(reading.RitualCategory)) {
                    // Whatever ApplyReading writes to Status is discarded by restoring the saved
                    // value afterwards. Each stabilizer key combines the layout, cell and item, so
                    // the same item in two cells is tracked separately.
                    string savedStatus = reading.Status;
                    countStabilizer.ApplyReading("ritual-rewards:" + reading.SourceCell + ":" + reading.ItemKey, reading, DateTime.UtcNow);
                    reading.Status = savedStatus;
                }
            }
            CommitUniqueHits("ritual-rewards", readings);
        }
        /// <summary>
        /// Keeps the untranslated key and arguments so RebuildMarketUi can render the same status
        /// again after a language change.
        /// </summary>
        private void SetPriceStatus(string key, params object[] args) {
            priceStatusKey = key;
            priceStatusArgs = args;
            priceStatus.Text = global::App.Vision.StashText.TranslateFormat(key, args);
        }
        /// <summary>
        /// Re-applies the current language to every market control while keeping the selected
        /// group, the selected category and row contents.
        /// </summary>
        public void RebuildMarketUi() {
            ApplyTabLocalization();
            int groupIndex = marketGroup.SelectedIndex;
            // The flag is raised while the group items are replaced and the old selection
            // restored, and the finally block lowers it even if that throws.
            changingGroupLanguage = true;
            try {
                marketGroup.Items.Clear();
                marketGroup.Items.AddRange(new object[] { new LabelItem { Key = "CurrencyGroup" }, new LabelItem { Key = "ItemGroup" } });
                marketGroup.SelectedIndex = groupIndex;
            } finally { changingGroupLanguage = false; }
            search.AccessibleName = global::App.Vision.StashText.Translate("Search");
            int categoryIndex = categories.SelectedIndex;
            categories.BeginUpdate();
            try {
                categories.Items.Clear();
                // With categoryOffset 0 the list shows MarketData.Categories indices 0 to 13; any
                // other offset shows from the offset to the end. The old selection is restored
                // only when it still falls inside the new item count.
                int end = categoryOffset == 0 ? 14 : global::App.Vision.MarketData.Categories.Length;
                for (int index = categoryOffset; index < end; index++) { categories.Items.Add(global::App.Vision.StashText.TranslateCategory(global::App.Vision.MarketData.Categories[index][1])); }
                if (categoryIndex >= 0 && categoryIndex < categories.Items.Count) { categories.SelectedIndex = categoryIndex; }
            } finally { categories.EndUpdate(); }
            // Headers map to grid columns by position, so the grid must have no more than nine
            // columns. The empty entry at index 4 leaves that column's header unchanged, and the
            // last header switches between Popular and Listings with the offset.
            string[] headers = new string[] { "Name", "Quantity", "Price", "Value", "", "SevenDays", "Chart", "Volume", categoryOffset == 0 ? "Popular" : "Listings" };
            for (int column = 0; column < grid.Columns.Count; column++) { if (headers[column] != "") { grid.Columns[column].HeaderText = global::App.Vision.StashText.Translate(headers[column]); } }
            grid.Columns[7].ToolTipText = global::App.Vision.StashText.Translate("VolumeHelp");
            grid.Columns[8].ToolTipText = global::App.Vision.StashText.Translate(categoryOffset == 0 ? "PopularHelp" : "ListingsHelp");
            ((global::Widgets.PlaceholderTextBox)search).Hint = global::App.Vision.StashText.Translate("Search");
            foreach (DataGridViewRow row in grid.Rows) {
                global::App.Vision.MarketItem item = row.Tag as global::App.Vision.MarketItem;
                if (item == null) {
                    // With no price data and exactly three untagged rows, those rows are
                    // placeholders named by index: row 0 Exalted Orb, row 1 Divine Orb, row 2
                    // Chaos Orb.
                    if (prices == null && grid.Rows.Count == 3) { row.Cells[0].Value = global::App.Vision.StashText.CurrencyDisplayName(new string[] { "Exalted Orb", "Divine Orb", "Chaos Orb" }[row.Index]); }
                } else {
                    // The display name is built as name, then " — " and the base type when
                    // present, then the localized variant in parentheses when present.
                    row.Cells[0].Value = global::App.Vision.StashText.CurrencyDisplayName(item.Name) + (string.IsNullOrEmpty(item.BaseType) ? "" : " — " + global::App.Vision.StashText.CurrencyDisplayName(item.BaseType)) + (string.IsNullOrEmpty(item.Variant) ? "" : " (" + global::App.Vision.StashText.LocalizeCorrupted(item.Variant) + ")");
                    // Unique categories show the listing count in the UI culture, or an em dash
                    // when it is unknown; every other category shows the formatted price.
                    row.Cells[8].Value = global::App.Vision.MarketData.IsUniqueCategory(item.Category) ? (item.Listings.HasValue ? item.Listings.Value.ToString(global::App.Vision.StashText.Culture) : "—") : global::App.Vision.StashText.PriceText(item);
                }
            }
            marketGroup.Refresh();
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            grid.Invalidate();
            // Rebuilds the status line from the key saved by SetPriceStatus.
            priceStatus.Text = global::App.Vision.StashText.TranslateFormat(priceStatusKey, priceStatusArgs);
            UpdateTotals();
            RefreshTemplatePreview();
            if (activeLayout != null && watchState.CountsEnabled) { UpdateSlotTotals(); }
        }
        /// <summary>
        /// Stash scanning runs when the watch box is checked or background profit tracking is on.
        /// </summary>
        private bool StashScannerEnabled { get { return watch.Checked || backgroundProfit; } }
        /// <summary>
        /// The ritual layout follows only the ritual switch; every other layout follows only the
        /// watch box.
        /// </summary>
        private bool IsLayoutTracked(string layoutName) { return layoutName == "ritual-rewards" ? ritualTracking : watch.Checked; }
        /// <summary>
        /// A layout that is not tracked can still stay active when background profit is on and it
        /// is one of the overview sources.
        /// </summary>
        private bool IsLayoutActive(string layoutName) { return IsLayoutTracked(layoutName) || (backgroundProfit && OverviewSources.Contains(layoutName)); }
        private void HideOverlays() {
            if (templatePreview != null || totalHud != null) { CloseTemplatePreview(); }
            if (overlay.Visible) { overlay.Hide(); }
        }
        /// <summary>
        /// Brings the timers in line with the current switches after one of them changes. Tracking
        /// off or closing stops everything, and a stalled or no-longer-wanted stash session
        /// restarts detection from scratch.
        /// </summary>
        private void UpdateWatcherState() {
            if (!TrackingEnabled || closing) { StopWatchers(); return; }
            // It restarts when neither the polling nor the layout timer is running, or when stash
            // scanning is off while a non-ritual layout is still held.
            if ((!watcher1.Enabled && !watcher2.Enabled) || (!StashScannerEnabled && activeLayout != null && activeLayout.Name != "ritual-rewards")) { ResetAndStartWatchers(); return; }
            if (activeLayout != null && !IsLayoutTracked(activeLayout.Name)) {
                HideOverlays();
                // Untracked and not needed in the background either, so reading stops and the
                // confirmed stash state is dropped. Incrementing captureGeneration marks that
                // earlier reads belong to a stopped session.
                if (!IsLayoutActive(activeLayout.Name)) { watcher3.Stop(); captureGeneration++; confirmedStashRead = null; stashSlots.Reset(); countStabilizer.Reset(); }
            }
        }
        /// <summary>
        /// Builds the capture, recognizers and timer wiring, with asset files resolved against the
        /// application base directory. Run it once, because every call adds another Tick and
        /// FormClosing subscription.
        /// </summary>
        private void InitializeServices() {
            InitializeGameCapture();
            stashHeader = new global::Widgets.StashLayoutMatcher(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stash-header.png"));
            quantityReader = new global::Widgets.DigitReader(null);
            gemReader = new global::App.Vision.GemRecognizer(AppDomain.CurrentDomain.BaseDirectory);
            uniqueReader = new global::Widgets.GridRecognizer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UniqueModels.json"), null, false);
            LoadSlotBindings();
            watch.Text = "Автоматически: тайник 2 раза/с • вкладка 10 раз/с • количество 2 раза/с";
            // watcher3's handler is async void, so a Windows Forms timer can tick again while a
            // previous ReadCycle is still awaiting. Exceptions from it surface on the UI thread's
            // synchronization context.
            watcher1.Tick += (sender, e) => TrackingRefresh(); watcher2.Tick += (sender, e) => LayoutRefresh(); watcher3.Tick += async (sender, e) => await ReadCycle();
            FormClosing += HandleFormClosing;
        }
        /// <summary>
        /// Checks bundled templates and timer wiring, throwing on the first mismatch. The grids
        /// must have exact interior counts: 52 for template-07, 70 for template-13, 86 for
        /// template-12 and none for template-10, with 13 templates in total.
        /// </summary>
        public void RunSelfAudit() {
            global::Widgets.DigitReader.ValidateAssets(); global::Widgets.CountConfirmer.RunSelfTest();
            if (matcher.GetInteriors("template-07").Count != 52) { throw new Exception("Currency slots incomplete"); }
            if (matcher.Count != 13 || matcher.GetInteriors("template-13").Count != 70 || matcher.GetInteriors("template-10").Count != 0) { throw new Exception("Template audit"); }
            if (matcher.GetInteriors("template-12").Count != 86) { throw new Exception("Essence grid incomplete"); }
            // The expected default cadence is 500 ms for polling, 100 ms for layout and 500 ms for
            // reading. This holds only while ritual tracking has not switched polling to 200 ms.
            if (watcher1.Interval != 500 || watcher2.Interval != 100 || watcher3.Interval != 500) { throw new Exception("Watcher cadence"); }
            // Checking the watch box must start only the polling timer, and clearing it must stop
            // all three; the audit leaves the box cleared.
            watch.Checked = true;
            if (!watcher1.Enabled || watcher2.Enabled || watcher3.Enabled) { throw new Exception("Initial watcher gating"); }
            watch.Checked = false;
            if (watcher1.Enabled || watcher2.Enabled || watcher3.Enabled) { throw new Exception("Watcher stop"); }
        }
        /// <summary>
        /// Cancels pending ritual work before disposing its token source, then disposes the
        /// capture, the font, the timers and both owned bitmaps.
        /// </summary>
        private void ReleaseResources() {
            ritualCancellation.Cancel();
            ritualCancellation.Dispose();
            if (gameCapture != null) { gameCapture.Dispose(); }
            if (scaledTotalFont != null) { scaledTotalFont.Dispose(); }
            watcher1.Dispose(); watcher2.Dispose(); watcher3.Dispose();
            if (trackingFrame != null) { trackingFrame.Dispose(); }
            if (referenceFrame != null) { referenceFrame.Dispose(); }
        }
        /// <summary>
        /// Unlike ResetWatchers alone, this starts the polling timer whenever tracking is enabled,
        /// even during closing.
        /// </summary>
        private void ResetAndStartWatchers() { ResetWatchers(); if (TrackingEnabled) { watcher1.Start(); } }
        /// <summary>
        /// Fully stops watching and clears every per-session structure. While ritual tracking is on
        /// and the form is not closing, it degrades to ResetWatchers so polling keeps looking for
        /// the ritual window.
        /// </summary>
        private void StopWatchers() {
            global::App.Vision.ToolLog.LogThrottled("watchers.stop", "stop", 1000, "layout", activeLayout == null ? "none" : activeLayout.Name, "ritual", ritualTracking);
            ResetRitualSession(); ResetStashTooltip();
            hoverTooltipBindings.Clear();
            if (ritualTracking && !closing) { ResetWatchers(); return; }
            if (gameCapture != null) { gameCapture.Reset(); }
            unmatchedSinceUtc = DateTime.MinValue;
            countStabilizer.Reset();
            stashSlots.Reset();
            stashTooltipPaused = false;
            uniqueHits.Clear();
            watcher1.Stop(); watcher2.Stop(); watcher3.Stop(); watchState.Reset(); captureGeneration++;
            activeLayout = null; confirmedStashRead = null;
            CloseTemplatePreview(); overlay.Hide();
        }
        /// <summary>
        /// Drops the current layout and all derived state, then restarts only the polling timer, so
        /// detection begins again from nothing. The log call is throttled to one entry per second.
        /// </summary>
        private void ResetWatchers() {
            global::App.Vision.ToolLog.LogThrottled("watchers.reset", "reset", 1000, "layout", activeLayout == null ? "none" : activeLayout.Name, "phase", watchState.Phase);
            ResetRitualSession(); ResetStashTooltip();
            hoverTooltipBindings.Clear();
            watcher1.Stop(); unmatchedSinceUtc = DateTime.MinValue;
            watcher2.Stop(); watcher3.Stop(); watchState.Reset(); captureGeneration++;
            activeLayout = null; confirmedStashRead = null;
            countStabilizer.Reset();
            stashSlots.Reset();
            stashTooltipPaused = false;
            uniqueHits.Clear();
            CloseTemplatePreview(); overlay.Hide();
            if (TrackingEnabled && !closing) { watcher1.Start(); }
        }
        private Bitmap CaptureGameFrame(out Rectangle bounds, int maxAge = 0) {
            long version;
            return CaptureGameFrameWithVersion(out bounds, out version, maxAge);
        }
        /// <summary>
        /// Grabs the game's client area when it is the foreground window, returning null otherwise
        /// and resetting the capture. The frame version is 0 for test frames and for every rejected
        /// case.
        /// </summary>
        private Bitmap CaptureGameFrameWithVersion(out Rectangle bounds, out long version, int maxAge = 0) {
            version = 0L;
            bounds = Rectangle.Empty;
            // In test mode a copy of the test frame is returned, so callers may dispose the result
            // without affecting testFrame.
            if (testMode && testFrame != null) {
                bounds = new Rectangle(Point.Empty, testFrame.Size);
                return new Bitmap(testFrame);
            }
            IntPtr handle = GetForegroundWindow();
            if (handle == IntPtr.Zero) { gameCapture.Reset(); return null; }
            uint processId;
            GetWindowThreadProcessId(handle, out processId);
            // The foreground process name must contain the expected game process text, compared
            // case-insensitively; any other window is ignored and logged at most once every five
            // seconds.
            if (Process.GetProcessById((int)processId).ProcessName.IndexOf("PathOfExile", StringComparison.OrdinalIgnoreCase) < 0) {
                gameCapture.Reset(); global::App.Vision.ToolLog.LogThrottled("capture.noWindow", "window", 5000, "pid", processId); return null;
            }
            NativeRect clientRect; Point origin = Point.Empty;
            if (!GetClientRect(handle, out clientRect) || !ClientToScreen(handle, ref origin)) {
                gameCapture.Reset(); global::App.Vision.ToolLog.LogThrottled("capture.noClientRect", "rect", 5000, "hwnd", handle.ToInt64()); return null;
            }
            // The client rectangle's origin is converted to screen coordinates, so bounds can be
            // used directly to offset Cursor.Position elsewhere.
            bounds = new Rectangle(origin, new Size(clientRect.Right - clientRect.Left, clientRect.Bottom - clientRect.Top));
            // Client areas below 960 by 540 are rejected. Here bounds keeps the measured rectangle
            // even though null is returned.
            if (bounds.Width < 960 || bounds.Height < 540) { gameCapture.Reset(); global::App.Vision.ToolLog.LogThrottled("capture.tooSmall", "size", 5000, "bounds", bounds); return null; }
            // Capture freshness follows the phase: 100 ms while tracking a tab, 150 for
            // expedition, 200 for ritual and 500 otherwise. A shown tablet can lower it to
            // TabletVisibleInterval.
            int interval = watchState.Phase == global::Widgets.StashAction.TrackTab ? 100 : expeditionTracking ? 150 : ritualTracking ? 200 : 500;
            if (shownTablet != null) { interval = Math.Min(interval, TabletVisibleInterval); }
            // A positive maxAge only tightens the limit. For example, ritual tracking with maxAge
            // 150 passes min(150, 200) = 150.
            Bitmap frame = gameCapture.CaptureFrame(handle, bounds, maxAge > 0 ? Math.Min(maxAge, interval) : interval);
            version = gameCapture.FrameVersion;
            return frame;
        }
        /// <summary>
        /// Reports whether the foreground window belongs to one of three named screen-clipping
        /// processes; any lookup failure counts as not active.
        /// </summary>
        private bool IsSnippingToolActive() {
            try {
                uint processId; GetWindowThreadProcessId(GetForegroundWindow(), out processId);
                string processName = Process.GetProcessById((int)processId).ProcessName;
                return processName.Equals("SnippingTool", StringComparison.OrdinalIgnoreCase) || processName.Equals("ScreenClippingHost", StringComparison.OrdinalIgnoreCase) || processName.Equals("ScreenSketch", StringComparison.OrdinalIgnoreCase);
            } catch { return false; }
        }
        /// <summary>
        /// Renders the stash overlay for the detected header layout into a pixel buffer. The
        /// rendered bitmap is disposed once the buffer has been built from it.
        /// </summary>
        private global::App.Vision.PixelBuffer CaptureStashTab(Bitmap frame) {
            global::Widgets.LayoutScale layout;
            // When no header is found, the first layout computed for the frame size is used as a
            // fallback.
            if (!stashHeader.TryDetect(frame, out layout)) { layout = global::Widgets.LayoutScale.ComputeLayouts(frame.Size)[0]; }
            using (Bitmap rendered = global::Widgets.StashLayoutMatcher.RenderOverlay(frame, layout, activeLayout == null ? Rectangle.Empty : activeLayout.Area, false)) {
                return new global::App.Vision.PixelBuffer(rendered);
            }
        }
        /// <summary>
        /// The caller's buffer is filled only when it is null, so one capture can serve several
        /// comparisons within a cycle. A missing tab-strip reference returns false without
        /// capturing anything.
        /// </summary>
        private bool IsTabStripMatch(Bitmap frame, ref global::App.Vision.PixelBuffer buffer, bool strict = false) {
            if (tabStrip == null) { return false; }
            if (buffer == null) { buffer = CaptureStashTab(frame); }
            return global::Widgets.StashLayoutMatcher.ImagesMatch(tabStrip, buffer, strict);
        }
        /// <summary>
        /// Returns false while any listed key is down, because those keys mean navigation rather
        /// than hovering. A nonzero GetAsyncKeyState also counts a press since the previous query.
        /// </summary>
        private bool IsCursorOverGridCell() {
            if (testMode) { return testHover; }
            if (activeLayout == null || referenceFrame == null) { return false; }
            foreach (int key in new int[] { 27, 9, 37, 39, TabletVisibleInterval, 34, 73 }) {
                if (GetAsyncKeyState(key) != 0) { return false; }
            }
            Point cursor = Cursor.Position;
            cursor.Offset(-gameBounds.X, -gameBounds.Y);
            foreach (Rectangle cell in GetLayoutCells(activeLayout.Name)) {
                // Cells are stored in reference-frame coordinates and scaled into the detected
                // area. For example, with a reference 638 wide and an area 1276 wide, cell x 100
                // lands at area left + 200.
                int left = activeLayout.Area.Left + cell.X * activeLayout.Area.Width / referenceFrame.Width;
                int top = activeLayout.Area.Top + cell.Y * activeLayout.Area.Height / referenceFrame.Height;
                Rectangle screenCell = new Rectangle(left, top, cell.Width * activeLayout.Area.Width / referenceFrame.Width, cell.Height * activeLayout.Area.Height / referenceFrame.Height);
                if (screenCell.Contains(cursor)) { return true; }
            }
            return false;
        }
        /// <summary>
        /// Detects input that may change what the stash shows. In test mode the flag is consumed,
        /// so it reports true at most once per setting.
        /// </summary>
        private bool IsNavigationInputActive() {
            if (testMode) {
                bool pending = testNavigation;
                testNavigation = false;
                return pending;
            }
            foreach (int key in new int[] { 27, 9, 37, 39, TabletVisibleInterval, 34, 73 }) {
                if (GetAsyncKeyState(key) != 0) { return true; }
            }
            // A press of key code 1 counts only inside a top band that spans from the client's
            // left edge to the area's right edge.
            if (GetAsyncKeyState(1) != 0 && activeLayout != null) {
                Point cursor = Cursor.Position;
                cursor.Offset(-gameBounds.X, -gameBounds.Y);
                // The band height scales 78 units out of 636 of the area height. For example, with
                // area top 100 and height 1272 the band ends at y 256.
                if (cursor.X >= 0 && cursor.X < activeLayout.Area.Right && cursor.Y >= 0 && cursor.Y < activeLayout.Area.Top + 78 * activeLayout.Area.Height / 636) { return true; }
            }
            return false;
        }
        /// <summary>
        /// Pauses reading while a tooltip covers cells and keeps the layout. The flag makes
        /// repeated calls no-ops until a reset or stop clears it.
        /// </summary>
        private void PauseTooltipScanning() {
            if (stashTooltipPaused) { return; }
            stashTooltipPaused = true;
            global::App.Vision.ToolLog.LogThrottled("pause.tooltip", "tooltip", 1000, "layout", activeLayout == null ? "none" : activeLayout.Name, "phase", watchState.Phase);
            watcher3.Stop();
            captureGeneration++;
            status.Text = "Подсказка перекрывает ячейки: трафарет сохранён, чтение ожидает видимости.";
        }
        /// <summary>
        /// Creates or updates the click-through price preview over the active area, but only for
        /// tracked layouts. With rerender false, an existing preview is only repositioned.
        /// </summary>
        private void UpdateTemplatePreview(bool rerender) {
            if (activeLayout == null || !IsLayoutTracked(activeLayout.Name)) { return; }
            // Showing the preview cancels any pending expiry timer.
            previewExpiry.Stop();
            if (templatePreview == null) {
                using (Bitmap image = RenderTemplatePreview()) {
                    templatePreview = new global::Widgets.OverlayForm(image, false);
                }
                templatePreview.Bounds = new Rectangle(gameBounds.X + activeLayout.Area.X, gameBounds.Y + activeLayout.Area.Y, activeLayout.Area.Width, activeLayout.Area.Height);
                // The preview must be excluded from screen capture, otherwise later frames would
                // contain its own labels. If exclusion fails it is closed and the exception asks
                // for a retry.
                previewCaptureExcluded = ApplyWindowAffinity(templatePreview.Handle);
                if (!previewCaptureExcluded) {
                    CloseTemplatePreview();
                    throw new InvalidOperationException("Windows не исключила оверлей из захвата. Автопроверка повторит попытку.");
                }
                templatePreview.Show();
            } else if (rerender) {
                using (Bitmap image = RenderTemplatePreview()) {
                    templatePreview.ReplaceImage(image);
                }
            }
            // Runs on every call so the preview follows the game window and area. The insert-after
            // handle -1 is the Win32 topmost position.
            SetWindowPos(templatePreview.Handle, new IntPtr(-1), gameBounds.X + activeLayout.Area.X, gameBounds.Y + activeLayout.Area.Y, activeLayout.Area.Width, activeLayout.Area.Height, 592u);
        }
        /// <summary>
        /// Ritual uses one fixed reference image. Other layouts load their PNG from ItemGrids when
        /// StashDetector names them a stash, otherwise from Templates.
        /// </summary>
        private static string GetReferenceImagePath(string layoutName) {
            if (layoutName == "ritual-rewards") { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Ritual/reference.png"); }
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, global::Widgets.StashDetector.IsStashName(layoutName) ? "ItemGrids" : "Templates", layoutName + ".png");
        }
        /// <summary>
        /// Confirms item identifications only after two consecutive passes. On the first sighting
        /// of a layout-cell-item key the ItemKey is cleared; on the second it is kept, and the
        /// counter stays capped at 2.
        /// </summary>
        private void CommitUniqueHits(string layoutName, List<global::Widgets.ItemReading> readings) {
            HashSet<string> seen = new HashSet<string>();
            foreach (global::Widgets.ItemReading reading in readings) {
                if (reading.ItemKey != null) {
                    string key = layoutName + ":" + reading.SourceCell + ":" + reading.ItemKey;
                    seen.Add(key);
                    int hits;
                    uniqueHits.TryGetValue(key, out hits);
                    // If the same key occurs twice in one list, the second occurrence is confirmed
                    // within the same pass.
                    uniqueHits[key] = Math.Min(2, hits + 1);
                    if (uniqueHits[key] < 2) { reading.ItemKey = null; }
                }
            }
            // Keys absent from this pass are forgotten, so an item that disappears for one pass
            // must be seen twice again. The keys are copied first because removing entries while
            // enumerating the dictionary would throw.
            foreach (string key in new List<string>(uniqueHits.Keys)) {
                if (!seen.Contains(key)) { uniqueHits.Remove(key); }
            }
        }
        /// <summary>
        /// Draws one label per priced or flagged slot on a transparent bitmap in reference-frame
        /// coordinates; the preview window stretches it over the layout area.
        /// </summary>
        private Bitmap RenderTemplatePreview() {
            Dictionary<string, global::App.Vision.MarketItem> index = global::App.Vision.MarketData.BuildItemIndex(prices);
            bool ritual = activeLayout != null && activeLayout.Name == "ritual-rewards";
            // Without a reference frame the canvas falls back to 636 by 636.
            Bitmap image = new Bitmap(referenceFrame != null ? referenceFrame.Width : 636, referenceFrame != null ? referenceFrame.Height : 636, PixelFormat.Format32bppArgb);
            using (Graphics graphics = Graphics.FromImage(image)) {
                // Optional slot numbering starts at #1 and follows the matcher's interior order
                // for the active layout.
                if (showSlotIds) {
                    using (Font idFont = new Font("Segoe UI", 7f)) {
                        int number = 0;
                        foreach (Rectangle cell in matcher.GetInteriors(activeLayout.Name)) {
                            graphics.DrawString("#" + (++number), idFont, Brushes.DarkGoldenrod, cell.Left + 2, cell.Top + 2);
                        }
                    }
                }
                foreach (global::Widgets.ItemReading reading in slotReadings) {
                    // Empty, deferred and zero-width slots get no label.
                    if (reading.Empty || reading.RitualDeferred || reading.SourceCell.Width < 1) { continue; }
                    CurrencyItemFilter filter = new CurrencyItemFilter();
                    string text = null;
                    filter.unit = null;
                    Image icon = null;
                    global::App.Vision.MarketItem item;
                    index.TryGetValue(reading.ItemKey ?? "", out item);
                    decimal value = 0m;
                    // Value is unit price times count. On overflow the exception is swallowed
                    // before value is assigned, leaving it 0 and the unit null, so the slot falls
                    // through to the estimate or no-price cases.
                    if (reading.Count.HasValue && item != null && item.Value.HasValue && prices != null) {
                        try {
                            value = item.Value.Value * reading.Count.Value;
                            decimal converted;
                            string unit;
                            if (global::App.Vision.MarketData.TryConvertToCurrency(value, prices, valuation, out converted, out unit)) {
                                // A leading ≈ marks an estimated price, a status starting with
                                // "Unique:", or a runeforged item on the ritual layout.
                                bool estimated = item.EstimatedPrice || (reading.Status != null && reading.Status.StartsWith("Unique:")) || (ritual && global::App.Vision.PriceLookup.HasRuneforgedPrefix(item));
                                text = (estimated ? "≈" : "") + global::App.Vision.MarketData.FormatCompactPrice(converted);
                                filter.unit = unit;
                            }
                        } catch (OverflowException) { }
                    }
                    // The icon comes from a Currency-category item named after the converted unit
                    // through the image cache, or from GetCurrencyIcon as a fallback. With no
                    // icon, the currency code is appended to the text.
                    if (filter.unit != null) {
                        global::App.Vision.MarketItem currency = prices.Items.Find(filter.Matches);
                        if (currency != null && currency.Image != null) { images.TryGetValue(currency.Image, out icon); }
                        if (icon == null) { icon = GetCurrencyIcon(filter.unit); }
                    }
                    Rectangle target = reading.SourceCell;
                    if (filter.unit != null && icon == null) { text = text + " " + global::App.Vision.StashText.CurrencyCode(filter.unit); }
                    // Estimate and no-price labels are possible only when no currency unit was
                    // found, so they never replace a converted price.
                    bool estimate = prices != null && reading.Count.HasValue && reading.RecognizedWithoutQuote && filter.unit == null;
                    // No price applies to a positive count whose key starts with "unquoted:" or
                    // whose market item has no value.
                    bool unpriced = prices != null && reading.Count.GetValueOrDefault() > 0L && filter.unit == null && ((reading.ItemKey != null && reading.ItemKey.StartsWith("unquoted:", StringComparison.Ordinal)) || (item != null && !item.Value.HasValue));
                    if (estimate) {
                        text = global::App.Vision.StashText.Translate("RitualEstimate");
                    } else if (unpriced) {
                        text = global::App.Vision.StashText.Translate("NoPrice");
                    } else if (filter.unit == null) {
                        // Anything else without a converted price is left unlabelled.
                        continue;
                    }
                    Brush brush = estimate ? Brushes.LightGreen : Brushes.Yellow;
                    // Cells up to 54 by 54 get 10-pt estimate and no-price text; every other label
                    // is drawn at 14 pt before DrawOutlinedLabel scales it to fit.
                    bool compact = target.Width <= 54 && target.Height <= 54;
                    float size = (estimate || unpriced) && compact ? 10f : 14f;
                    if (filter.unit != null) {
                        // Price labels are coloured by GetPriceColor from the unconverted value,
                        // not from the converted amount shown.
                        using (SolidBrush priceBrush = new SolidBrush(global::App.Vision.MarketData.GetPriceColor(value, prices))) {
                            DrawOutlinedLabel(graphics, target, text, icon, priceBrush, size);
                        }
                    } else {
                        DrawOutlinedLabel(graphics, target, text, icon, brush, size);
                    }
                }
            }
            return image;
        }
        /// <summary>
        /// Draws bold, black-outlined text with an optional icon, bottom-centred in a cell and
        /// shrunk but never enlarged to fit. Cells under 3 pixels in either dimension, empty text
        /// and text with no ink are skipped.
        /// </summary>
        internal static void DrawOutlinedLabel(Graphics graphics, Rectangle cell, string text, Image icon, Brush fill, float emSize = 14f) {
            if (cell.Width < 3 || cell.Height < 3 || string.IsNullOrEmpty(text)) { return; }
            using (GraphicsPath path = new GraphicsPath()) {
                path.AddString(text, new FontFamily("Segoe UI"), (int)FontStyle.Bold, emSize, PointF.Empty, StringFormat.GenericTypographic);
                RectangleF textBounds = path.GetBounds();
                if (textBounds.Width <= 0f || textBounds.Height <= 0f) { return; }
                // The 1.6 pad equals the outline pen width. An icon adds a square as tall as the
                // label plus a 1.5 gap.
                float labelHeight = textBounds.Height + 1.6f;
                float iconSize = icon == null ? 0f : labelHeight;
                float labelWidth = textBounds.Width + 1.6f + (icon == null ? 0f : 1.5f + iconSize);
                float maxHeight = Math.Min(17f, cell.Height * 0.32f);
                // For example, in a 50 by 50 cell with text bounds 40 by 12: the label is 41.6 by
                // 13.6 and the height cap is min(17, 16) = 16. Without an icon the scale is 1;
                // with an icon the width becomes 56.7 and the scale is 48 / 56.7 ≈ 0.85.
                float scale = Math.Min(1f, Math.Min((cell.Width - 2f) / labelWidth, maxHeight / labelHeight));
                float left = cell.Left + (cell.Width - labelWidth * scale) / 2f;
                // The label sits 1 pixel above the cell bottom, at its scaled height.
                float top = cell.Bottom - 1f - labelHeight * scale;
                GraphicsState state = graphics.Save();
                try {
                    // Clipping and transforms apply only inside the saved state, which the finally
                    // block restores for the next label.
                    graphics.SetClip(cell, CombineMode.Intersect);
                    graphics.TranslateTransform(left, top);
                    graphics.ScaleTransform(scale, scale);
                    graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    using (Matrix shift = new Matrix()) {
                        // Moves the glyphs so their ink starts at 0.8, half the outline width,
                        // keeping the stroke inside the label box.
                        shift.Translate(0.8f - textBounds.Left, 0.8f - textBounds.Top);
                        path.Transform(shift);
                    }
                    using (Pen outline = new Pen(Color.Black, 1.6f)) {
                        outline.LineJoin = LineJoin.Round;
                        graphics.DrawPath(outline, path);
                    }
                    graphics.FillPath(fill, path);
                    if (icon != null) {
                        float iconWidth = iconSize;
                        float iconHeight = iconSize;
                        // The icon keeps its aspect ratio by shrinking its shorter side within the
                        // square, then is centred in the square right of the text.
                        if (icon.Width > icon.Height) {
                            iconHeight *= (float)icon.Height / icon.Width;
                        } else {
                            iconWidth *= (float)icon.Width / icon.Height;
                        }
                        graphics.DrawImage(icon, new RectangleF(textBounds.Width + 1.6f + 1.5f + (iconSize - iconWidth) / 2f, (labelHeight - iconHeight) / 2f, iconWidth, iconHeight));
                    }
                } finally {
                    graphics.Restore(state);
                }
            }
        }
        /// <summary>
        /// Redraws an existing preview with current prices and readings; unlike
        /// UpdateTemplatePreview it never creates, shows or moves the window.
        /// </summary>
        private void RefreshTemplatePreview() {
            if (activeLayout == null || templatePreview == null) { return; }
            using (Bitmap image = RenderTemplatePreview()) {
                templatePreview.ReplaceImage(image);
            }
        }
        /// <summary>
        /// The gem stash uses its own hover cells, returned as a copy so callers cannot change the
        /// stored list; other layouts use the matcher's interiors.
        /// </summary>
        private IList<Rectangle> GetLayoutCells(string layoutName) {
            if (layoutName != "stash-gems") { return matcher.GetInteriors(layoutName); }
            return new List<Rectangle>(gemHoverCells);
        }
        /// <summary>
        /// Supplies a Predicate for List.Find: a Currency item whose name equals the unit set on
        /// the instance.
        /// </summary>
        sealed class CurrencyItemFilter {
            internal string unit;
            internal bool Matches(global::App.Vision.MarketItem item) { return item.Category == "Currency" && item.Name == unit; }
        }
    }
}
