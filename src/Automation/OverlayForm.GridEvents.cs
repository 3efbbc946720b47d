/*
 * Holds the event handlers, disposal steps and small per-item predicates and projections of
 * OverlayForm, together with the nested helper types they use. The one-line static helpers take a
 * single ItemReading, MarketItem, OverviewEntry or grid row, so they can be passed as delegates to
 * LINQ or list methods. Shutdown runs in two phases: FormClosing handlers stop timers or hide
 * forms, and FormClosed handlers then dispose timers, images and child forms. ScanContext keeps
 * the template, area, tab-strip pixels, price book and readings of one scan, and decides whether
 * those results still hold for a new layout match or a new price book.
 */
namespace Automation;
using Widgets;
using App.Vision;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal partial class OverlayForm : Form
    {
        private static RitualRow<Rectangle, string, string, long?, long?, string> CreateSlotRecord(ItemReading reading)
        {
            // Copies six reading fields into a RitualRow in a fixed order: cell, ritual name, item
            // key, count, display count, status.
            return new RitualRow<Rectangle, string, string, long?, long?, string>(reading.SourceCell, reading.RitualName, reading.ItemKey, reading.Count, reading.DisplayCount, reading.Status);
        }
        /// <summary>
        /// In test mode the scanner gets null instead of MarketCachePath, so it is built without
        /// the cache path.
        /// </summary>
        private OmenScanner CreateMarketStore() { return new OmenScanner(AppDomain.CurrentDomain.BaseDirectory, testMode ? null : MarketCachePath); }
        private void HandleFormClosing(object sender, FormClosingEventArgs e)
        {
            StopWatchers();
        }
        private static ItemReading CopyReading(ItemReading reading) { return reading.ShallowCopy(); }
        private static bool HasPositiveCount(ItemReading reading)
        {
            long? value = reading.Count;
            // A null count yields 0 from GetValueOrDefault and fails the first test, so only
            // counts of 1 or more pass.
            return value.GetValueOrDefault() > 0L && value != null;
        }
        /// <summary>
        /// True only for a non-empty reading whose count could not be read, which is different from
        /// a reading that is simply empty.
        /// </summary>
        private static bool HasNoCount(ItemReading reading) { return !reading.Empty && reading.Count == null; }
        private static IEnumerable<Rectangle> GetGemCellRects(GemScanner.GemBand band) { return band.Cells; }
        private static ItemReading DuplicateReading(ItemReading reading) { return reading.ShallowCopy(); }
        /// <summary>
        /// The key joins the cell position, size and count. A cell at (10,20) sized 30x40 with
        /// count 5 gives "10,20x30x40=5". With a null count the "=" suffix is dropped, giving
        /// "10,20x30x40".
        /// </summary>
        private static string BuildCellKey(ItemReading reading) { return reading.SourceCell.X + "," + reading.SourceCell.Y + "x" + reading.SourceCell.Width + "x" + reading.SourceCell.Height +
                    (reading.Count == null ? "" : "=" + reading.Count.Value); }
        private static bool HasCount(ItemReading reading) { return reading.Count != null; }
        /// <summary>
        /// Two readings are treated as equivalent when their cell, count, empty flag and item key
        /// match; display count and status are not compared.
        /// </summary>
        private static bool AreEquivalentReadings(ItemReading first, ItemReading second) { return first.SourceCell == second.SourceCell && first.Count == second.Count && first.Empty == second.Empty && first.ItemKey == second.ItemKey; }
        private static bool PassThrough(bool value) { return value; }
        private static DateTime GetUtcNow() { return DateTime.UtcNow; }
        private void OnPriceCellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            decimal value;
            // Only column 2 is formatted, and only when there is a value, a price set and a number
            // that TryParseCount can read. Every other cell keeps the grid's default formatting.
            if (e.ColumnIndex != 2 || e.Value == null || prices == null || !TryParseCount(e.Value, out value)) return;
            e.Value = MarketData.FormatPrice(value, prices, valuation);
            // Setting FormattingApplied tells the DataGridView that e.Value is already the final
            // display text.
            e.FormattingApplied = true;
        }
        private void HandleCellClick(object sender, DataGridViewCellEventArgs e)
        {
            UpdateTotals();
        }
        /// <summary>
        /// Turns off the exception the grid would otherwise raise for a data error, so bad cell
        /// values do not interrupt the user.
        /// </summary>
        private static void SuppressDataError(object sender, DataGridViewDataErrorEventArgs e) { e.ThrowException = false; }
        private void ToggleOverlay()
        {
            if (overlay.Visible) overlay.Hide(); else overlay.Show();
        }
        private void HandleWatchToggled(object sender, EventArgs e)
        {
            if (watch.Checked)
            {
                // Switching watching on with no loaded templates, or none at all, unchecks the box
                // again and shows a status message instead of starting watchers.
                if (matcher == null || matcher.Count == 0) { watch.Checked = false; status.Text = "Нет трафаретов в папке Templates."; return; }
            }
            UpdateWatcherState();
        }
        private void ShowOverlayIfHidden(object sender, EventArgs e)
        {
            // Closes the total HUD only while the overlay is hidden; if the overlay is visible,
            // nothing happens.
            if (!overlay.Visible) CloseTotalHud();
        }
        private void HideOnUserClose(object sender, FormClosingEventArgs e)
        {
            // A close by the user is cancelled and the overlay is only hidden, so it can be shown
            // again later. Closes for any other reason go ahead.
            if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; overlay.Hide(); }
        }
        private void OpenMarketPage()
        {
            // Does nothing until a league is known. The link is built from the league slug and the
            // current currency code and opened through the shell.
            if (league is not null) Process.Start(new ProcessStartInfo("https://poe.ninja/poe2/economy/" + league.Slug + "/" + CurrentCurrencyCode()) { UseShellExecute = true });
        }
        private void MarkClosing(object sender, FormClosingEventArgs e)
        {
            closing = true;
            // Raising requestVersion means any version number captured before closing no longer
            // matches the current one.
            requestVersion++;
        }
        private void DisposeResources(object sender, FormClosedEventArgs e)
        {
            // Watchers are stopped first, then the other resources, the preview, the timer, cached
            // icons, the template image and finally the overlay form are released.
            StopWatchers();
            ReleaseResources();
            CloseTemplatePreview();
            previewExpiry.Dispose();
            foreach (Image image in currencyIcons.Values) image.Dispose();
            if (template != null) template.Dispose();
            overlay.Dispose();
        }
        private static bool IsRitualItem(MarketItem item)
        {
            return item.Category == "Ritual";
        }
        private void PaintRowColorDot(object sender, DataGridViewCellPaintingEventArgs e)
        {
            // Header cells (row index below 0) and cells outside column 0 keep their default
            // painting.
            if (e.RowIndex < 0 || e.ColumnIndex != 0) return;
            // Paints the background, including the selection colour, before the dot is drawn over
            // it.
            e.PaintBackground(e.ClipBounds, true);
            OverviewEntry row = overviewRows.Rows[e.RowIndex].Tag as OverviewEntry;
            // Draws a 10x10 circle 9 px from the cell's left edge, centred vertically. A 22 px
            // tall cell puts the circle's top at Top + 6.
            if (row != null) using (var brush = new SolidBrush(row.Color)) e.Graphics.FillEllipse(brush, e.CellBounds.Left + 9, e.CellBounds.Top + (e.CellBounds.Height - 10) / 2, 10, 10);
            // Marks the cell as handled so the grid draws nothing else in it, including text.
            e.Handled = true;
        }
        private static bool HasPositiveTotal(OverviewEntry entry) { return entry.Total > 0; }
        private static decimal TotalOf(OverviewEntry entry) { return entry.Total; }
        private void OnOverviewRefresh(object sender, EventArgs e)
        {
            // The cache save is called with false here and with true when the overview closes.
            SaveCacheIfDue(false);
            RefreshOverview();
        }
        private void OnOverviewClosing(object sender, FormClosingEventArgs e)
        {
            SaveCacheIfDue(true);
        }
        private void DisposeOverviewClock(object sender, FormClosedEventArgs e)
        {
            overviewClock.Dispose();
        }
        private static bool HasUnknownValue(OverviewEntry entry) { return entry.HasValue && entry.Unknown > 0; }
        private static bool IsValued(OverviewEntry entry) { return entry.HasValue; }
        private static decimal ValueOf(OverviewEntry entry) { return entry.Total; }
        /// <summary>
        /// Returns the index of the OverviewTabs layout whose first element equals the entry id, or
        /// -1 when none matches.
        /// </summary>
        private static int FindTabIndex(OverviewEntry entry) { return Array.FindIndex(OverviewTabs, layout => entry.Id == layout[0]); }
        /// <summary>
        /// Puts every displayed field into one string, so two rows with equal keys show the same
        /// values. Total uses the invariant culture so its part of the key does not depend on the
        /// current locale.
        /// </summary>
        private static string FormatRowKey(OverviewEntry entry) { return entry.Id + ":" + entry.HasValue + ":" + entry.Total.ToString(CultureInfo.InvariantCulture) + ":" + entry.Unknown + ":" + entry.Profit + ":" + entry.BaselineUtc + ":" + entry.ProfitUtc + ":" + entry.Stale; }
        private static bool RowHasValue(OverviewEntry entry) { return entry.HasValue; }
        private static decimal TotalAmount(OverviewEntry entry) { return entry.Total; }
        private static bool HasUnknownItems(OverviewEntry entry) { return entry.Unknown > 0; }
        private bool IsActionControl(Control control)
        {
            return control is Button || control == watch;
        }
        private void OnIntegratedClosing(object sender, FormClosingEventArgs e)
        {
            // Stops the refresh timer when closing begins; it is disposed later in DisposeTimers.
            integratedRefresh.Stop();
        }
        private void DisposeTimers(object sender, FormClosedEventArgs e)
        {
            integratedRefresh.Dispose();
            categoryTip.Dispose();
        }
        private void UpdateCategoryTip(object sender, MouseEventArgs e)
        {
            // IndexFromPoint returns a negative value when the pointer is not over an item, and
            // that clears the tooltip text.
            int item = categories.IndexFromPoint(e.Location);
            string text = item >= 0 ? Convert.ToString(categories.Items[item]) : "";
            // The tooltip is only reset when the hovered text changes, not on every mouse move.
            if (text == categoryTipText) return;
            categoryTipText = text;
            categoryTip.SetToolTip(categories, text);
        }
        private static bool IsStandardCategory(MarketItem item) { return item.Category != "UncutGems" && item.Category != "LineageSupportGems"; }
        private static string GetKey(MarketItem item) { return item.Key; }
        private static MarketItem FirstOfGroup(IGrouping<string, MarketItem> group) { return group.First(); }
        private static string GetName(MarketItem item) { return item.Name; }
        private static bool IsExaltedOrb(MarketItem item) { return item.Category == "Currency" && item.Name == "Exalted Orb"; }
        private static bool HasPopularRate(MarketItem item) { return item.PopularRate.HasValue && item.PopularCurrency != null; }
        private static bool IsLineageSupportGem(MarketItem item) { return item.Category == "LineageSupportGems"; }
        private static string FormatItemRecord(MarketItem item) { return item.Key + "|" + item.Name + "|" + item.BaseType + "|" + item.Variant; }
        private static bool IsMirrorOfKalandra(SlotMap.SlotEntry slot) { return slot.Name == "Mirror of Kalandra"; }
        private static bool IsPerfectRegalOrb(SlotMap.SlotEntry slot) { return slot.Name == "Perfect Regal Orb"; }
        private static Rectangle GetSourceCellBounds(ItemReading reading) { return reading.SourceCell; }
        private static string GetSourceCellLabel(ItemReading reading) { return reading.ItemKey; }
        /// <summary>
        /// Builds a display name from name, base type and variant, all localized. With parts X, Y
        /// and Z the result is "X - Y (Z)". An empty base type or variant drops its part entirely.
        /// </summary>
        private static CategoryOption ToCategoryOption(MarketItem item) { return new CategoryOption { Key = item.Key, Name = StashText.CurrencyDisplayName(item.Name) + (string.IsNullOrEmpty(item.BaseType) ? "" : " - " + StashText.CurrencyDisplayName(item.BaseType)) + (string.IsNullOrEmpty(item.Variant) ? "" : " (" + StashText.LocalizeCorrupted(item.Variant) + ")") }; }
        private static void IgnoreDataError(object sender, DataGridViewDataErrorEventArgs e) { e.ThrowException = false; }
        private static CellSnapshot<Rectangle, string, long?, long?, string> ToPriceRecord(ItemReading reading) { return new CellSnapshot<Rectangle, string, long?, long?, string>(reading.SourceCell, reading.ItemKey, reading.Count, reading.DisplayCount, reading.Status); }
        private void OnLayoutTick(object sender, EventArgs e)
        {
            StopSectionAnimation();
        }
        private void OnTotalsTabChecked(object sender, EventArgs e)
        {
            // The handler also runs when the tab becomes unchecked, so the animation starts only
            // for the tab that becomes checked.
            if (stashTotalsTab.Checked) AnimateSectionSwitch();
        }
        private void OnHourlyTabChecked(object sender, EventArgs e)
        {
            if (stashHourlyTab.Checked) AnimateSectionSwitch();
        }
        private void OnStripLayout(object sender, LayoutEventArgs e)
        {
            // While a section animation is running the highlight is left alone. Otherwise it snaps
            // to the slot of the checked tab, with the totals tab as the fallback.
            if (sectionAnimation == null || !sectionAnimation.Running)
                stashSectionStrip.SetHighlight(stashSectionStrip.GetSlotBounds(stashHourlyTab.Checked ? stashHourlyTab : stashTotalsTab));
        }
        private void DisposeSectionResources(object sender, FormClosedEventArgs e)
        {
            // The animation and the canvas may never have been created, so each is disposed only
            // if it exists.
            if (sectionAnimation != null) sectionAnimation.Dispose();
            if (sectionCanvas != null) sectionCanvas.Dispose();
        }
        private static bool IsVisibleDataRow(DataGridViewRow row) { return row.Visible && !row.IsNewRow; }
        private static bool IsRowVisible(DataGridViewRow row) { return row.Visible; }
        private void OnTabletTick(object sender, EventArgs e)
        {
            UpdateGradeOverlay();
        }
        private void OnTabletClosing(object sender, FormClosingEventArgs e)
        {
            tabletTimer.Stop();
            // The timer is stopped before the overlays are reset, so no further tick runs during
            // closing.
            ResetTabletOverlays();
        }
        private void DisposeTabletTimers(object sender, FormClosedEventArgs e)
        {
            tabletTimer.Dispose();
            tabletBadgeTimer.Dispose();
            tabletScanCache.Clear();
        }
        private static bool HasTier(TabletReader.TextBlock block) { return block.Tier != null; }
        private static Rectangle GetArea(LayoutRegion region) { return region.Area; }
        private bool IsStash12WatcherActive()
        {
            // True only when the active layout is named "stash-12" and watcher3 is enabled.
            return activeLayout != null && activeLayout.Name == "stash-12" && watcher3.Enabled;
        }
        private static bool IsNotEmpty(ItemReading reading) { return !reading.Empty; }
        private bool HasStash12FullRow()
        {
            // Requires the last reading template to be "stash-12" and at least 5 readings with the
            // key "UniqueJewels:test-mega".
            return lastReadingTemplate == "stash-12" && slotReadings.Count(IsTestJewelSlot) >= 5;
        }
        private static bool IsTestJewelEntry(ItemReading reading) { return reading.ItemKey == "UniqueJewels:test-mega"; }
        private bool HasStash24FullRow()
        {
            // Same check for "stash-24", with a threshold of 3 matching readings.
            return lastReadingTemplate == "stash-24" && slotReadings.Count(IsTestJewelReading) >= 3;
        }
        private static bool IsTestJewelItem(ItemReading reading) { return reading.ItemKey == "UniqueJewels:test-mega"; }
        private static bool HasItemKey(ItemReading reading) { return reading.ItemKey != null; }
        private static string BuildStatusKey(ItemReading reading) { return reading.Status + ":" + reading.ItemKey; }
        private bool HasStash12FullRowAtTop()
        {
            // Requires the "stash-12" template, a layout whose top is within 2 px of 124, and at
            // least 10 readings with a positive cell width.
            return lastReadingTemplate == "stash-12" && activeLayout != null && Math.Abs(activeLayout.Area.Y - 124) <= 2 && slotReadings.Count(HasPositiveWidth2) >= 10;
        }
        private static bool HasCellWidth(ItemReading reading) { return reading.SourceCell.Width > 0; }
        private bool HasAnySlot()
        {
            return slotReadings.Any(IsFixtureSlot);
        }
        private static bool IsFixtureIngenuity(ItemReading reading)
        {
            // The key must match and the cell must equal the bounds StashDetector.GetCellBounds
            // computes for a 638x638 area with these grid arguments.
            return reading.ItemKey == "UniqueAccessories:fixture-ingenuity" && reading.SourceCell == StashDetector.GetCellBounds(new Size(638, 638), 12, 6, 2, 2, 1);
        }
        private static bool IsTestJewelSlot(ItemReading reading) { return reading.ItemKey == "UniqueJewels:test-mega"; }
        private static bool IsTestJewelReading(ItemReading reading) { return reading.ItemKey == "UniqueJewels:test-mega"; }
        private static bool HasPositiveWidth2(ItemReading reading) { return reading.SourceCell.Width > 0; }
        private static bool IsFixtureSlot(ItemReading reading)
        {
            return reading.ItemKey == "UniqueAccessories:fixture-ingenuity" && reading.SourceCell == StashDetector.GetCellBounds(new Size(638, 638), 12, 6, 2, 2, 1);
        }
        private static bool HasCellArea(ItemReading reading) { return reading.SourceCell.Width > 0; }
        private static string GetTabKey(string[] tab) { return tab[0]; }
        private static bool IsNotSocketTab(string key) { return key != "socketables"; }
    /// <summary>
    /// Subclasses a native window to change the size carried by message 0x46 when its flags include
    /// 0x80.
    /// </summary>
    private sealed class ResizeBlockerWindow : NativeWindow
    {
        /// <summary>
        /// Set once a size has been rewritten; nothing in this class resets it.
        /// </summary>
        internal bool Resized;
        [StructLayout(LayoutKind.Sequential)] private struct WindowPosData
        {
            public IntPtr Window,InsertAfter;
            public int X,Y,Width,Height;
            public uint Flags;
        }
        protected override void WndProc(ref Message message)
        {
            if (message.Msg == 0x46)
            {
                // Copies the structure behind LParam into a managed struct; changes only take
                // effect once they are written back below.
                WindowPosData position = (WindowPosData)Marshal.PtrToStructure(message.LParam, typeof(WindowPosData));
                if ((position.Flags & 0x80) != 0)
                {
                    position.Width = 43;
                    position.Height = 19;
                    // Clears flag bit 0x1 and writes the 43x19 size back to the same memory before
                    // the base WndProc handles the message.
                    position.Flags &= ~0x1u;
                    Marshal.StructureToPtr(position, message.LParam, false);
                    Resized = true;
                }
            }
            base.WndProc(ref message);
        }
    }
    private sealed class ExpeditionEntry { public ulong Key; public Size FrameSize; public Rectangle Panel; public OverlayState Scan; }
    /// <summary>
    /// List controls show ToString, so the item is displayed as the translated text of its key.
    /// </summary>
    private sealed class LabelItem { public string Key; public override string ToString() { return StashText.Translate(Key); } }
    private sealed class ScanContext
    {
        /// <summary>
        /// Holds the results of one scan so they can be reused while the layout and price data
        /// still match.
        /// </summary>
        internal string Template;
        internal Rectangle Area;
        internal PixelBuffer Pixels;
        internal PixelBuffer TabStrip;
        internal PriceBook Market;
        internal List<ItemReading> Readings;
        internal List<GemScanner.GemBand> Gems;
        internal bool HasEverySlot;
        /// <summary>
        /// A cached scan fits a layout only when template name, area and tab-strip pixels all
        /// match. A null strip never matches.
        /// </summary>
        internal bool MatchesLayout(LayoutMatch layout, PixelBuffer strip) { return Template == layout.Name && Area == layout.Area && strip != null && strip.SamePixels(TabStrip); }
        internal bool UpdateMarket(PriceBook book)
        {
            // The same price book object is accepted at once without building an index.
            if (ReferenceEquals(Market, book)) return true;
            // A missing book on either side, or a change of league, rejects the cached scan.
            if (Market == null || book == null || Market.League != book.League) return false;
            Dictionary<string, MarketItem> index = MarketData.BuildItemIndex(book);
            // Each reading with a count above zero must have an item key present in the new book's
            // index. Readings with a null count fail the lifted comparison and are skipped.
            if (Readings.Any(reading => reading.Count > 0 && (string.IsNullOrEmpty(reading.ItemKey) || !index.ContainsKey(reading.ItemKey)))) return false;
            // The new book is stored only after every counted reading has passed the check.
            Market = book;
            return true;
        }
    }
    private sealed class OverviewEntry
    {
        public string Id; public decimal Total; public bool HasValue, Stale; public int Unknown; public decimal? Profit;
        public long LastScanUtc, BaselineUtc, ProfitUtc; public Color Color;
    }
    /// <summary>
    /// Double buffering reduces flicker, and ResizeRedraw repaints the whole panel when its size
    /// changes instead of only the newly exposed area.
    /// </summary>
    private sealed class BufferedPanel : Panel { public BufferedPanel() { DoubleBuffered = true; ResizeRedraw = true; } }
    private sealed class CategoryOption
    {
        public string Key { get; set; }
        public string Name { get; set; }
    }
    private sealed class LayoutRegion
    {
        /// <summary>
        /// Holds a text with the screen area it belongs to; GetArea projects only the area.
        /// </summary>
        internal string Text;
        internal Rectangle Area;
    }
}
