/*
 * Keeps the stash value overview up to date, lets an embedding host read settings, sets up the
 * integrated layout and timers, and totals OCR slot readings into an on-screen HUD.
 * RefreshOverview pushes prices into overviewCache, reads each tab's total and profit, sorts them,
 * and rebuilds the grid only when a combined signature changes. ScheduleRefresh arms the price
 * timer for whichever comes first: the snapshot refresh interval or the omen refresh deadline set
 * by SetOmenRefresh. UpdateSlotTotals prices each slot reading, writes the summed counts back into
 * grid rows and places the overlay. ShowSlotBindingDialog maps slot cells to items, saves the map
 * and recomputes the totals, and RunSelfCheck throws when UpdateSlotTotals reports partial totals
 * incorrectly.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Net.Http;
using Microsoft.Web.WebView2.Core;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using App.Vision;
using Widgets;

namespace Automation {
    partial class OverlayForm : Form {
        /// <summary>
        /// Does nothing until both the pie control and the cache exist. Each tab in OverviewTabs
        /// gives one entry, and that entry is stale when prices are missing, the tab has unknown
        /// items, or LeagueCache says its profit needs a refresh.
        /// </summary>
        private void RefreshOverview() {
            if (overviewPie == null || overviewCache == null) return;
            DateTime now = OverviewUtcNow();
            DateTime utc = now.ToUniversalTime();
            overviewLeague = OverviewLeagueName;
            // Prices are pushed into the cache before any totals are read, so the tab values
            // reflect the current price book.
            overviewCache.UpdatePrices(prices);
            LeagueLedger cache = overviewCache.GetLeague(overviewLeague, false);
            List<OverviewEntry> items = new List<OverviewEntry>();
            for (int i = 0; i < OverviewTabs.Length; i++) {
                string id = OverviewTabs[i][0]; int unknown;
                long scanUtc;
                // A null total means the tab has no value, so the entry gets HasValue false and
                // Total 0.
                decimal? total = overviewCache.GetTotalValue(cache, id, out unknown, out scanUtc);
                PeriodLedger state = overviewCache.GetPeriod(cache, id);
                items.Add(new OverviewEntry {
                    Id = id, Color = OverviewColors[i], HasValue = total.HasValue,
                    Total = total ?? 0, Unknown = unknown,
                    Profit = state == null ? (decimal?)null : state.Profit,
                    LastScanUtc = scanUtc, BaselineUtc = state == null ? 0 : state.BaselineUtc,
                    ProfitUtc = state == null ? 0 : state.ProfitUtc,
                    Stale = prices == null || unknown > 0 || LeagueCache.NeedsProfitRefresh(state, utc.Ticks)
                });
            }
            PeriodLedger profitState = cache == null ? null : cache.Total;
            overviewProfit = profitState == null ? (decimal?)null : profitState.Profit;
            // Overall profit counts as stale as soon as any tab has unknown values, even when the
            // league total itself is fresh.
            overviewProfitStale = prices == null || items.Any(HasUnknownValue) || LeagueCache.NeedsProfitRefresh(profitState, utc.Ticks);
            // Tabs with values come first, sorted by total descending, and ties keep tab order, so
            // tabs that were never scanned sink to the bottom.
            items = items.OrderByDescending(x => x.HasValue).ThenByDescending(x => x.Total).ThenBy(FindTabIndex).ToList();
            PriceBook profitSignature = GetPriceSnapshot();
            bool partial = overviewCache.SaveFailed || overviewCache.LoadFailed;
            // The signature covers every input that affects the display. Dividing ticks by
            // 600,000,000 (60 s of 100 ns ticks) changes it once a minute: 12:00:05 and 12:00:59
            // fall in one bucket, but 12:01:00 forces a rebuild that refreshes the time-based
            // tooltips.
            string signature = StashText.Code + "|" + valuation + "|" + overviewLeague + "|" + (profitSignature == null ? "none" : string.Join(";", profitSignature.Prices)) + "|" + partial + "|" + overviewProfit + "|" + overviewProfitStale + "|" + (utc.Ticks / 600000000) + "|" + string.Join(";", items.Select(x => x.Id + ":" + (x.HasValue ? x.Total.ToString() : "") + ":" + x.Unknown + ":" + x.Stale + ":" + (x.Profit.HasValue ? x.Profit.Value.ToString() : "") + ":" + x.LastScanUtc + ":" + x.BaselineUtc + ":" + x.ProfitUtc));
            // An unchanged signature skips all UI work, so scrolling and selection are left alone.
            if (signature == overviewSignature) return;
            overviewSignature = signature; overviewEntries = items;
            overviewTitle.Text = StashText.Translate("OverviewDistribution");
            overviewListTitle.Text = "";
            overviewListTitle.Visible = false;
            overviewNote.Visible = false;
            overviewRows.Columns[1].HeaderText = StashText.Translate("OverviewTab");
            overviewRows.Columns[2].HeaderText = StashText.Translate("Value");
            overviewRows.Columns[3].HeaderText = StashText.Translate("TrackerHourly");
            List<OverviewEntry> visible = items.Where(x => x.HasValue).ToList();
            // Only tabs with values are summed, and any of them with unknown items marks the total
            // approximate. For example, tabs of 120 and 30, one of them with an unknown item, show
            // "≈ " plus the formatted 150.
            decimal sum = visible.Sum(x => x.Total); bool approx = visible.Any(x => x.Unknown > 0);
            string totalText = visible.Count == 0 ? "—" : (approx ? "≈ " : "") + FormatValue(sum);
            string profitText = FormatProfit(overviewProfit, overviewProfitStale);
            overviewTotal.Text = StashText.Translate("OverviewTotal") + ": " + totalText;
            overviewSummaryValue.Text = StashText.Translate("OverviewTotalValue") + ": " + totalText;
            overviewSummaryProfit.Text = StashText.Translate("OverviewHourlyProfit") + ": " + profitText;
            overviewEmpty.Visible = false;
            // A cache save or load failure takes priority over the approximate note, and the
            // league name is added on a new line when it is set.
            overviewNote.Text = StashText.Translate(partial ? "OverviewCacheIssue" : (approx ? "OverviewPartialHourly" : "OverviewCacheHourly")) + (String.IsNullOrEmpty(overviewLeague) ? "" : "\n" + overviewLeague);
            // The scroll position is saved because Rows.Clear resets it. It is restored only when
            // it was past the first row and is still in range.
            int scrollIndex = overviewRows.FirstDisplayedScrollingRowIndex;
            overviewRows.Rows.Clear();
            foreach (OverviewEntry item in items) {
                string val = item.HasValue ? (item.Unknown > 0 ? "≈ " : "") + FormatValue(item.Total) : "—";
                int row = overviewRows.Rows.Add("", TabNameFor(item.Id), val, FormatProfit(item.Profit, item.Stale));
                DataGridViewRow source = overviewRows.Rows[row];
                source.Tag = item;
                if (!item.HasValue) source.DefaultCellStyle.ForeColor = Color.FromArgb(133, 130, 118);
                source.Cells[1].ToolTipText = TabNameFor(item.Id) + (item.Id == "stash-gems" ? "\n" + StashText.Translate("OverviewGemHelp") : "");
                // Scan times are stored as UTC ticks and shown in local time in the culture's
                // short "g" format. The unknown-item count is added only when it is nonzero.
                source.Cells[2].ToolTipText = item.HasValue ? val + "\n" + StashText.TranslateFormat("OverviewScannedAt", new object[] { new DateTime(item.LastScanUtc, DateTimeKind.Utc).ToLocalTime().ToString("g", StashText.Culture) }) + (item.Unknown > 0 ? "\n" + StashText.TranslateFormat("OverviewUnknown", new object[] { item.Unknown }) : "") : StashText.Translate("OverviewNeverScanned");
                source.Cells[3].ToolTipText = (item.Profit.HasValue && item.Stale ? StashText.Translate("OverviewStale") + "\n" : "") + DescribeNextScan(item, utc);
            }
            overviewRows.ClearSelection();
            if (scrollIndex > 0 && scrollIndex < overviewRows.Rows.Count) overviewRows.FirstDisplayedScrollingRowIndex = scrollIndex;
            // The pie's accessible name combines the title, total and profit text, so it follows
            // each rebuild.
            overviewPie.AccessibleName = overviewTitle.Text + ". " + overviewTotal.Text + ". " + overviewSummaryProfit.Text;
            overviewPie.Invalidate();
        }

        public event Action IntegratedSettingsChanged;
        /// <summary>
        /// Returns a new list, so callers cannot change the form's own league list.
        /// </summary>
        public List<League> IntegratedLeagues { get { return new List<League>(leagues); } }
        /// <summary>
        /// Falls back to the league name read from the settings file until a league object is
        /// chosen.
        /// </summary>
        public string IntegratedLeagueName { get { return league == null ? savedIntegratedLeague : league.Name; } }
        public string IntegratedCurrency { get { return valuation; } }
        public bool IntegratedBackgroundProfit { get { return backgroundProfit; } }
        public bool IntegratedAutomatic { get { return watch.Checked; } }
        /// <summary>
        /// Tracking counts as on when any one of the three watchers is enabled.
        /// </summary>
        public bool IntegratedTracking { get { return watcher1.Enabled || watcher2.Enabled || watcher3.Enabled; } }
        /// <summary>
        /// Walks every control recursively through WalkControls and reports clean only when none
        /// matches IsActionControl.
        /// </summary>
        public bool IntegratedClean { get { return !this.Controls.Cast<Control>().SelectMany(WalkControls).Any(IsActionControl); } }

        /// <summary>
        /// The control at column 0, row 2 is taken out of root before the form's controls are
        /// cleared, so BuildSectionLayout can reuse it in the new layout. priceStatus is also
        /// detached before that.
        /// </summary>
        private void BuildLayout(TableLayoutPanel root) {
            Control top = root.GetControlFromPosition(0, 2);
            root.Controls.Remove(top); priceStatus.Parent = null; Controls.Clear(); BuildSectionLayout(top);
            SetPriceStatus("Loading", new object[0]);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.None; MinimumSize = new Size(0, 0); AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            grid.ReadOnly = true; grid.Columns[1].HeaderText = "Количество"; grid.Columns[2].HeaderText = "Цена"; grid.Columns[3].HeaderText = "Стоимость";
            if (!testMode) {
                try {
                    // When no settings file exists, a league.txt from an older
                    // LocalApplicationData folder is copied over once, after its target directory
                    // is created.
                    if (!File.Exists(SettingsPath)) { string old = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PoEHubExperimental", "league.txt"); if (File.Exists(old)) { Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)); File.Copy(old, SettingsPath); } }
                    // The first line is the league name. The second line replaces the valuation
                    // only when it is one of the four listed values, and any file error is
                    // ignored, so the layout still builds.
                    if (File.Exists(SettingsPath)) { string[] saved = File.ReadAllLines(SettingsPath); if (saved.Length > 0) savedIntegratedLeague = saved[0]; if (saved.Length > 1 && new string[] { "Divine", "Exalted", "Chaos", "Adaptive" }.Contains(saved[1])) valuation = saved[1]; }
                } catch {}
            }
            integratedRefresh.Tick += OnTimerTickAsync;
            SubscribeEvents();
            CreateTabletTimers();
            RebuildMarketUi();
            FormClosing += OnIntegratedClosing;
            // Timers are disposed when the form closes.
            FormClosed += DisposeTimers;
            categories.MouseMove += UpdateCategoryTip;
        }
        /// <summary>
        /// Acts only when the league changes, so repeat calls for the same league keep the existing
        /// deadline. The deadline is now when there is no part or its Loaded time lies in the
        /// future, otherwise Loaded plus OmenRefreshInterval; for example, loaded at 10:00 with a
        /// 30 minute interval gives 10:30.
        /// </summary>
        private void SetOmenRefresh(string leagueName, PriceBook part) {
            if (omenRefreshLeague == leagueName) return;
            omenRefreshLeague = leagueName;
            ritualMarketPart = part;
            DateTime now = DateTime.UtcNow;
            nextOmenRefreshUtc = part == null || part.Loaded.ToUniversalTime() > now ? now : part.Loaded.ToUniversalTime() + OmenRefreshInterval;
        }
        private void ScheduleRefresh() {
            // Does nothing while closing, in test mode, or before the integrated view has started.
            if (closing || testMode || !integratedStarted) return;
            DateTime now = DateTime.UtcNow;
            TimeSpan wait = SnapshotCache.RefreshInterval;
            // Fresh prices shorten the wait by their age. For example, a 10 minute interval with
            // prices loaded 4 minutes ago waits 6 minutes.
            if (SnapshotCache.IsFresh(prices, now)) wait -= now - prices.Loaded.ToUniversalTime();
            // The omen deadline counts only for the current league. The earlier deadline wins and
            // may already be past.
            if (league != null && omenRefreshLeague == league.Name) {
                TimeSpan omen = nextOmenRefreshUtc - now;
                if (omen < wait) wait = omen;
            }
            integratedRefresh.Stop();
            // Ceiling rounds fractional milliseconds up, and the floor of 1000 ms makes overdue or
            // negative waits fire after one second. Stopping first restarts the countdown with the
            // new interval.
            integratedRefresh.Interval = Math.Max(1000, (int)Math.Ceiling(wait.TotalMilliseconds));
            integratedRefresh.Start();
        }

        /// <summary>
        /// Reads price-fixture.json from the application base directory and parses it as the first
        /// category under the league "Fixture".
        /// </summary>
        public void LoadFixturePrices()  { ApplyPriceList(MarketData.ParseCategoryOverview(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "price-fixture.json")), "Fixture", MarketData.Categories[0])); }
        /// <summary>
        /// Sets up fixed prices, a layout and three readings: a known item with 100, a missing item
        /// with count 0, and an empty one with no count. The last two must be skipped, so the total
        /// must contain no "?". Adding the missing item with count 2 must then change totalHudKey
        /// and mark it ":True:", and everything is reset at the end.
        /// </summary>
        public void RunSelfCheck() {
            prices = new PriceBook { League = "Fixture" };
            prices.Prices["Divine Orb"] = 100;
            prices.Prices["Chaos Orb"] = 10;
            valuation = "Adaptive";
            gameBounds = new Rectangle(0, 0, 1920, 1080);
            activeLayout = new LayoutMatch { Name = "template-07", Area = new Rectangle(14, 124, 637, 637), Score = .95 };
            watchState.Reset();
            watchState.Template = activeLayout.Name;
            prices.Items.Add(new MarketItem { Category = "Currency", Id = "known", Name = "Known", Value = 1M });
            prices.Items.Add(new MarketItem { Category = "Currency", Id = "missing", Name = "Missing" });
            slotReadings = new List<ItemReading> {
                new ItemReading { Count = 100, ItemKey = "Currency:known" },
                new ItemReading { Count = 0, Empty = true, ItemKey = "Currency:missing" },
                new ItemReading { Empty = true, DisplayCount = 0, ItemKey = "Currency:missing" }
            };
            UpdateSlotTotals();
            if (overlayTotal.Text.Contains("?")) throw new Exception("Empty slots counted as unknown");
            string withoutUnknown = totalHudKey;
            slotReadings.Add(new ItemReading { Count = 2, ItemKey = "Currency:missing" });
            UpdateSlotTotals();
            if (overlayTotal.Text.Contains("+ ?") || totalHudKey == withoutUnknown) throw new Exception("Partial total indication");
            if (!totalHudKey.Contains(":True:")) throw new Exception("Partial total not approximate");
            watch.Checked = false;
            StopWatchers();
            slotReadings.Clear();
            prices = null;
            grid.Rows.Clear();
        }

        private void ApplyOverlayScale(double factor) {
            // The font's pixel size scales linearly with factor and never drops below 10.
            float pixels = Math.Max(10F, (float)(13.333333 * factor));
            // Changes under 0.2 pixels keep the current font, so small layout jitter does not
            // create new fonts.
            if (scaledTotalFont != null && Math.Abs(pixels - scaledTotalPixels) < .2) return;
            Font old = scaledTotalFont;
            scaledTotalFont = new Font("Segoe UI", pixels, FontStyle.Regular, GraphicsUnit.Pixel);
            scaledTotalPixels = pixels;
            overlayTotal.Font = scaledTotalFont;
            // The old font is disposed only after the label has switched to the new one.
            if (old != null) old.Dispose();
        }

        // --- Привязка и точное количество слотов ---
        private static string FormatLayoutKey(string template, Rectangle cell) { return template + ":" + cell.X + "," + cell.Y + "," + cell.Width + "," + cell.Height; }
        /// <summary>
        /// A missing file leaves the current bindings as they are. A null result or a parse failure
        /// gives an empty map.
        /// </summary>
        private void LoadSlotBindings() { try { if (File.Exists(BindingsPath)) slotBindings = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(BindingsPath)) ?? new Dictionary<string, string>(); } catch { slotBindings = new Dictionary<string, string>(); } }
        private void UpdateSlotTotals() {
            // With no layout, or the ritual-rewards layout, the HUD and overlay are hidden and no
            // totals are computed.
            if (activeLayout == null || activeLayout.Name == "ritual-rewards") { CloseTotalHud(); overlay.Hide(); return; }
            var lookup = MarketData.BuildItemIndex(prices);
            decimal total = 0;
            int unknown = 0;
            var counts = new Dictionary<string, long>();
            foreach (var r in slotReadings) {
                // For stash layouts, readings without a source cell (width 0) are ignored.
                if (StashDetector.IsStashName(activeLayout.Name) && r.SourceCell.Width == 0) continue;
                MarketItem item; lookup.TryGetValue(r.ItemKey ?? "", out item);
                // Zero counts and empty slots with no count are skipped before the unknown check,
                // so neither one makes the total approximate.
                if (r.Count == 0) continue;
                if (r.Empty && r.Count == null) continue;
                // A reading is unknown when its count, its item or the item's value is missing.
                if (r.Count == null || item == null || item.Value == null) unknown++;
                else try {
                    // A failed multiplication, such as a decimal overflow, counts the reading as
                    // unknown instead of aborting the loop.
                    total += item.Value.Value * r.Count.Value;
                    // Counts are summed by item key across slots. Two slots of a 1-valued item
                    // holding 40 and 60 give a count of 100 and a value of 100.
                    if (!counts.ContainsKey(item.Key)) counts[item.Key] = 0;
                    counts[item.Key] += r.Count.Value;
                } catch { unknown++; }
            }
            if (activeLayout.Name != "ritual-rewards") {
            foreach (DataGridViewRow row in grid.Rows) {
                MarketItem item = row.Tag as MarketItem;
                long count;
                // Rows get the summed count. A row whose item has a reading without a count is
                // cleared to null, and other rows keep their value.
                if (item != null && counts.TryGetValue(item.Key, out count)) row.Cells[1].Value = count;
                else if (item != null && slotReadings.Exists(x => x.ItemKey == item.Key && !x.Count.HasValue)) row.Cells[1].Value = null;
            }
            SaveQuantities(); UpdateTotals();
            }
            overlay.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None; overlay.MinimumSize = new Size(0,0); overlay.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            overlay.BackColor = Color.Black;
            // A black back color together with a black transparency key makes the overlay
            // background see-through.
            overlay.TransparencyKey = Color.Black;
            // The scale is the area height over 637, so an area 637 pixels high gives a factor of
            // 1.
            ApplyOverlayScale(activeLayout.Area.Height / 637d);
            // Bounds are computed relative to the game window and then shifted by its location
            // into screen coordinates.
            Rectangle bounds = LayoutScale.ComputeHudBounds(activeLayout.Area, gameBounds.Size); bounds.Offset(gameBounds.Location); overlay.Bounds = bounds;
            overlayTotal.BackColor = Color.Black; overlayTotal.ForeColor = Color.White; overlayTotal.Padding = Padding.Empty;
            // The label gets "?" without prices and stays hidden. The total and unknown count are
            // passed to UpdateTotalHud.
            overlayTotal.Text = StashText.Translate("Total") + " ( " + (prices == null ? "?" : MarketData.FormatPrice(total, prices, valuation)) + " )";
            overlayTotal.Visible = false;
            UpdateTotalHud(total, unknown);
            // The overlay is shown only when counts are enabled and it is not already visible.
            if (watchState.CountsEnabled && !overlay.Visible) overlay.Show();
        }
        private void ShowSlotBindingDialog() {
            if (slotReadings.Count == 0) {
                MessageBox.Show(this, "Сначала включите автоматическую проверку и откройте поддерживаемую вкладку. После чтения вернитесь сюда.", "Количества и привязка"); return;
            }
            // Binding keys use the active layout's name, or the last reading's template when no
            // layout is active.
            string template = activeLayout == null ? lastReadingTemplate : activeLayout.Name;
            var dialog = new Form { Text = "Слоты: " + template, Size = new Size(900, 650), StartPosition = FormStartPosition.CenterParent, BackColor = DarkBackground, ForeColor = Gold, Font = Font };
            try {
                var hint = new Label { Dock = DockStyle.Top, Height = 70, Text = "Последнее чтение. OCR показывает число в ячейке. Для расчёта стоимости нужна привязка к предмету.\nСомнительные цифры не принимаются за 0. Выбранные вручную привязки сохраняются." };
                dialog.Controls.Add(hint);
                var table = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = DarkBackground, DefaultCellStyle = { BackColor = Color.FromArgb(35,34,29), ForeColor = Gold }, EnableHeadersVisualStyles = false, ColumnHeadersDefaultCellStyle = { BackColor = DarkBackground, ForeColor = Gold } };
                table.Columns.Add("slot", "Слот");
                table.Columns.Add("count", "Количество");
                table.Columns.Add("status", "Результат");
                // Only the item combo column can be edited.
                for (int i = 0; i < 3; i++) table.Columns[i].ReadOnly = true;
                var items = new List<CategoryOption> { new CategoryOption { Key="", Name="— не назначено —" } };
                // A blank "unassigned" option comes first, followed by standard-category items
                // with duplicate keys removed, sorted by name.
                if (prices != null) items.AddRange(prices.Items.Where(IsStandardCategory).GroupBy(GetKey).Select(FirstOfGroup).OrderBy(GetName).Select(ToCategoryOption));
                table.Columns.Add(new DataGridViewComboBoxColumn { Name="item", HeaderText="Предмет / валюта", DataSource=items, ValueMember="Key", DisplayMember="Name", FillWeight=220 });
                // The empty handler swallows combo value errors, so the grid does not show its
                // default error dialog.
                table.DataError += delegate { };
                // The rows are built from a copy, so later changes to slotReadings do not affect
                // them.
                var snapshot = new List<ItemReading>(slotReadings);
                foreach (var r in snapshot) {
                    string current = r.ItemKey ?? "";
                    // A reading whose key is not among the options is shown as unassigned.
                    if (!items.Exists(i => i.Key == current)) current = "";
                    // Shows the exact count, else "~" plus the display count, else "?".
                    int row = table.Rows.Add(r.Index, r.Count == null ? (r.DisplayCount == null ? "?" : "~" + r.DisplayCount.Value) : r.Count.Value.ToString(), r.Status, current);
                    table.Rows[row].Tag = r;
                }
                Button save = CreateButton("Сохранить привязки", delegate {
                    if (slotBindings == null) slotBindings = new Dictionary<string, string>();
                    foreach (DataGridViewRow row in table.Rows) {
                        ItemReading reading = row.Tag as ItemReading;
                        // Readings without a source cell cannot form a layout key and are skipped.
                        if (reading == null || reading.SourceCell.Width <= 0) continue;
                        string key = FormatLayoutKey(template, reading.SourceCell);
                        string value = row.Cells[3].Value as string;
                        // Choosing the blank option removes the binding for that cell.
                        if (String.IsNullOrEmpty(value)) slotBindings.Remove(key);
                        else slotBindings[key] = value;
                    }
                    // Write failures are ignored, and the in-memory bindings still apply to the
                    // recompute below.
                    try { File.WriteAllText(BindingsPath, new JavaScriptSerializer().Serialize(slotBindings)); } catch { }
                    // Reads kept for reuse carry the old item keys.
                    ResetStashReads();
                    UpdateSlotTotals();
                    dialog.Close();
                });
                save.Dock = DockStyle.Bottom; save.Height = 40;
                var ids = new CheckBox { Text = "Показывать номера слотов на оверлее", Dock = DockStyle.Top, Height = 28, Checked = showSlotIds, ForeColor = Gold };
                ids.CheckedChanged += delegate { showSlotIds = ids.Checked; }; dialog.Controls.Add(ids);
                dialog.Controls.Add(table); dialog.Controls.Add(save);
                // Docking runs from the highest child index down, so the Fill table at index 0
                // takes the space left after the top and bottom controls.
                dialog.Controls.SetChildIndex(table, 0); dialog.Controls.SetChildIndex(ids, 1); dialog.Controls.SetChildIndex(hint, 2); dialog.Controls.SetChildIndex(save, 3);
                dialog.ShowDialog(this);
            } finally { if (dialog != null) dialog.Dispose(); }
        }
    }
}
