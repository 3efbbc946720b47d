/*
 * Builds and drives the stash overview page of the overlay: a donut chart of per-tab totals on the
 * left and a read-only grid of tabs on the right. BuildLayout first calls InitializeCache, which
 * creates the on-disk scan cache and the refresh timer, then assembles the controls and calls
 * RefreshOverview. Incoming scans reach ApplyOverviewData, which records them in the cache, saves
 * it when a period baseline moves or the five-second throttle allows, and refreshes the view.
 * Values are rendered through FormatValue, which uses live prices when present and otherwise a
 * price book rebuilt from the cached league.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App.Vision;
using Widgets;

namespace Automation {
    internal partial class OverlayForm : Form {
        /// <summary>
        /// InitializeCache must run first so the cache and timer exist before the closing
        /// RefreshOverview reads them.
        /// </summary>
        void BuildLayout() {
            InitializeCache();
            // Two columns split 44/56 percent: the chart panel on the left and the list stack on
            // the right.
            var split = new TableLayoutPanel {Dock = DockStyle.Fill, BackColor = DarkBackground, Padding = new Padding(8, 14, 0, 8), ColumnCount = 2, RowCount = 1};
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 44));
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 56));
            split.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var left = new TableLayoutPanel {Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = new Padding(0, 0, 18, 0)};
            left.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Fixed heights for the title (34) and total (32) rows; the pie takes all remaining
            // height, which OnPiePaint measures to size the ring.
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            overviewTitle = new Label {Dock = DockStyle.Fill, ForeColor = Gold, Font = new Font(Font.FontFamily, 13, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft};
            overviewTotal = new Label {Dock = DockStyle.Fill, ForeColor = Color.FromArgb(185, 180, 165), TextAlign = ContentAlignment.MiddleLeft};
            overviewPie = new() {Dock = DockStyle.Fill, BackColor = Theme.Panel, Margin = Padding.Empty};
            overviewPie.Paint += OnPiePaint;
            left.Controls.Add(overviewTitle, 0, 0);
            left.Controls.Add(overviewTotal, 0, 1);
            left.Controls.Add(overviewPie, 0, 2);
            var rightStack = new TableLayoutPanel {Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Margin = Padding.Empty};
            rightStack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Rows 0, 1 and 3 have absolute height 0, so the title, summary and note take no space
            // even when added; only the grid row (percent 100) is laid out.
            rightStack.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
            rightStack.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
            rightStack.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            rightStack.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
            overviewListTitle = new Label {Visible = false, Dock = DockStyle.Fill, ForeColor = Gold, Font = new Font(Font.FontFamily, 13, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft};
            var tableHost = new Panel {Dock = DockStyle.Fill, Margin = Padding.Empty};
            // Grid is display-only: no edits, no added or deleted rows, single full-row selection,
            // and columns fill the width by FillWeight.
            overviewRows = new() {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = DarkBackground,
                BorderStyle = BorderStyle.None,
                GridColor = Color.FromArgb(47, 44, 36),
                EnableHeadersVisualStyles = false,
                ColumnHeadersHeight = 42,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false
            };
            overviewRows.DefaultCellStyle.BackColor = DarkBackground;
            overviewRows.DefaultCellStyle.ForeColor = Gold;
            overviewRows.DefaultCellStyle.SelectionBackColor = Color.FromArgb(47, 44, 36);
            overviewRows.DefaultCellStyle.SelectionForeColor = Color.White;
            overviewRows.DefaultCellStyle.Padding = new Padding(4);
            overviewRows.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(35, 34, 29);
            overviewRows.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(185, 180, 165);
            overviewRows.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            // Rows start at 44 px but AllCells auto-sizing lets them grow when the wrapped tab
            // name or hourly text needs more lines.
            overviewRows.RowTemplate.Height = 44;
            overviewRows.RowTemplate.MinimumHeight = 44;
            overviewRows.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            // Four columns: a fixed 28 px colour column drawn by PaintRowColorDot, then tab, value
            // and hourly at fill weights 50/25/25.
            overviewRows.Columns.Add("color", "");
            overviewRows.Columns.Add("tab", "");
            overviewRows.Columns.Add("value", "");
            overviewRows.Columns.Add("hourly", "");
            overviewRows.Columns[0].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            overviewRows.Columns[0].Width = 28;
            overviewRows.Columns[1].FillWeight = 50;
            overviewRows.Columns[1].DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            overviewRows.Columns[2].FillWeight = 25;
            overviewRows.Columns[3].FillWeight = 25;
            foreach (DataGridViewColumn col in overviewRows.Columns) col.SortMode = DataGridViewColumnSortMode.NotSortable;
            overviewRows.Columns[2].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            overviewRows.Columns[3].DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            overviewRows.Columns[3].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            overviewRows.CellPainting += PaintRowColorDot;
            overviewEmpty = new Label {Dock = DockStyle.Fill, ForeColor = Color.FromArgb(159, 157, 138), Padding = new Padding(18), TextAlign = ContentAlignment.MiddleCenter};
            GridStyler.ApplyGridTheme(overviewRows);
            // The grid, wrapped in ScrollSyncPanel, and the empty-state label both dock to fill
            // tableHost.
            tableHost.Controls.Add(new ScrollSyncPanel(overviewRows));
            tableHost.Controls.Add(overviewEmpty);
            overviewNote = new() {Visible = false, Dock = DockStyle.Fill, Font = new Font(Font.FontFamily, 9), ForeColor = Color.FromArgb(159, 157, 138), TextAlign = ContentAlignment.MiddleLeft, Padding = new(0, 8, 0, 0)};
            var summary = new TableLayoutPanel {Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty};
            summary.ColumnStyles.Add(new(SizeType.Percent, 50));
            summary.ColumnStyles.Add(new(SizeType.Percent, 50));
            summary.RowStyles.Add(new(SizeType.Percent, 100));
            overviewSummaryValue = new() {Dock = DockStyle.Fill, ForeColor = Gold, Font = new(Font.FontFamily, 10, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, Margin = Padding.Empty};
            overviewSummaryProfit = new() {Dock = DockStyle.Fill, ForeColor = Gold, Font = overviewSummaryValue.Font, TextAlign = ContentAlignment.MiddleRight, Margin = Padding.Empty};
            summary.Controls.Add(overviewSummaryValue, 0, 0);
            summary.Controls.Add(overviewSummaryProfit, 1, 0);
            rightStack.Controls.Add(overviewListTitle, 0, 0);
            summary.Visible = false;
            rightStack.Controls.Add(summary, 0, 1);
            rightStack.Controls.Add(tableHost, 0, 2);
            rightStack.Controls.Add(overviewNote, 0, 3);
            // rightColumn holds the left chart panel and sits in split column 0; visualFrame holds
            // the list stack in column 1.
            var rightColumn = new RoundedPanel {Dock = DockStyle.Fill, Margin = new Padding(0, 0, 14, 0)};
            var visualFrame = new RoundedPanel {Dock = DockStyle.Fill, Margin = Padding.Empty};
            left.Margin = Padding.Empty;
            left.BackColor = Theme.Panel;
            rightStack.BackColor = Theme.Panel;
            // These assignments override the DarkBackground colours set earlier, so the grid and
            // panels end up on Theme.Panel with darker alternating rows.
            overviewRows.BackgroundColor = Theme.Panel;
            overviewRows.DefaultCellStyle.BackColor = Theme.Panel;
            overviewRows.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(27, 26, 22);
            rightColumn.Controls.Add(left);
            visualFrame.Controls.Add(rightStack);
            split.Controls.Add(rightColumn, 0, 0);
            split.Controls.Add(visualFrame, 1, 0);
            stashHourlyPage.Controls.Add(split);
            RefreshOverview();
        }
        /// <summary>
        /// Draws the total header, the donut, the profit text in the hole and a two-column legend,
        /// all sized from the current control size.
        /// </summary>
        void OnPiePaint(object sender, PaintEventArgs e) {
            var graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // An unavailable measurement must not occupy or colour any portion of the ring.
            var entries = overviewEntries.Where(HasPositiveTotal).ToList();
            var total = entries.Sum(TotalOf);
            // Legend height: 24 px per row of two entries plus 12, at least 28. With 5 entries,
            // (5+1)/2 = 3 rows, giving 84.
            int rows = Math.Max(28, (entries.Count + 1) / 2 * 24 + 12);
            // Diameter is capped at 310 and fits both the width (minus 28) and the height left
            // after the legend and the 88 px of header space; below 64 nothing at all is painted,
            // header included.
            var diameter = Math.Min(310, Math.Min(overviewPie.Width - 28, overviewPie.Height - rows - 88));
            if (diameter < 64) return;
            using (var big = new Font(Font.FontFamily, 18, FontStyle.Bold)) TextRenderer.DrawText(graphics, total > 0 ? FormatValue(total) : "—", big, new Rectangle(0, 4, overviewPie.Width, 34), Gold, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter);
            TextRenderer.DrawText(graphics, StashText.Translate("OverviewTotalValue"), Font, new Rectangle(0, 40, overviewPie.Width, 24), Color.FromArgb(159, 157, 138), TextFormatFlags.HorizontalCenter);
            var rect = new Rectangle((overviewPie.Width - diameter) / 2, 76, diameter, diameter);
            if (total > 0) {
                // Angles start at -90 (twelve o'clock) and sweep clockwise. With totals 30 and 10,
                // the first slice sweeps 270 and start moves to 180; the last slice gets 270 - 180
                // = 90, which closes the ring at 360.
                float start = -90;
                for (int i = 0; i < entries.Count; i++) {
                    var e1 = entries[i];
                    // The final slice takes the remainder so the ring always closes.
                    float sweep = i == entries.Count - 1 ? 270 - start : (float)((double)(e1.Total / total) * 360);
                    using (var brush = new SolidBrush(e1.Color)) graphics.FillPie(brush, rect, start, sweep);
                    // With more than one slice, each is outlined in the background colour at 3 px
                    // so neighbouring slices look separated.
                    if (entries.Count > 1) using (var separator = new Pen(overviewPie.BackColor, 3)) graphics.DrawPie(separator, rect, start, sweep);
                    start += sweep;
                }
            } else using (var empty = new SolidBrush(Color.FromArgb(57, 51, 38))) graphics.FillEllipse(empty, rect);
            // The hole is 53% of the diameter and centred: a 200 px ring gets a 106 px hole inset
            // by 47 px on each side.
            int hole = (int)(diameter * .53);
            var hrect = new Rectangle(rect.X + (diameter - hole) / 2, rect.Y + (diameter - hole) / 2, hole, hole);
            using (var hb = new SolidBrush(overviewPie.BackColor)) graphics.FillEllipse(hb, hrect);
            string profit = overviewProfit.HasValue ? FormatValue(overviewProfit.Value) : "—";
            using (var f = new Font(Font.FontFamily, 11, FontStyle.Bold)) TextRenderer.DrawText(graphics, profit, f, new Rectangle(hrect.X + 8, hrect.Y + hole / 2 - 22, hole - 16, 28), Gold, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter);
            // The stale notice is added only when a profit value exists; with no value the hole
            // shows "—" and just the hourly caption.
            string suffix = StashText.Translate("TrackerHourly") + (overviewProfit.HasValue && overviewProfitStale ? "\n" + StashText.Translate("OverviewStale") : "");
            using (var f = new Font(Font.FontFamily, 8.5f)) TextRenderer.DrawText(graphics, suffix, f, new Rectangle(hrect.X + 6, hrect.Y + hole / 2 + 6, hole - 12, 52), Color.FromArgb(159, 157, 138), TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak);
            int legendY = rect.Bottom + 16, columnWidth = overviewPie.Width / 2;
            using (var f = new Font(Font.FontFamily, 8.5f)) for (int i = 0; i < entries.Count; i++) {
                // Entry i goes in column i % 2 and row i / 2, so entries 0 and 1 share the first
                // 24 px row.
                int x = i % 2 * columnWidth + 4, y = legendY + i / 2 * 24;
                using (var brush = new SolidBrush(entries[i].Color)) graphics.FillEllipse(brush, x, y + 5, 8, 8);
                TextRenderer.DrawText(graphics, TabNameFor(entries[i].Id), f, new Rectangle(x + 15, y, columnWidth - 22, 22), Gold, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            }
        }
        /// <summary>
        /// Uses the live price book's league when prices are loaded, otherwise
        /// IntegratedLeagueName.
        /// </summary>
        string OverviewLeagueName => prices != null ? prices.League : IntegratedLeagueName;
        /// <summary>
        /// In test mode the cache has no file path, is not loaded and the timer is never started,
        /// but the tick and form close handlers are still attached.
        /// </summary>
        void InitializeCache() {
            var path = testMode ? null : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PoEHub", "stash-hourly-cache.json");
            // The "socketables" key together with OverviewSocketMembers lets the cache group those
            // tabs under one shared period.
            overviewCache = new(path, OverviewSources, "socketables", OverviewSocketMembers);
            if (!testMode) overviewCache.Load();
            overviewClock.Tick += OnOverviewRefresh;
            if (!testMode) overviewClock.Start();
            FormClosing += OnOverviewClosing;
            FormClosed += DisposeOverviewClock;
        }
        /// <summary>
        /// Throttles disk writes to at most one per five seconds unless forced. Last save at
        /// 12:00:00: a call at 12:00:03 returns, one at 12:00:06 proceeds.
        /// </summary>
        void SaveCacheIfDue(bool force) {
            if (overviewCache == null) return;
            var now = OverviewUtcNow();
            // If the clock reads earlier than the last save, the throttle is skipped and the call
            // proceeds.
            if (!force && now >= overviewLastSave && now - overviewLastSave < TimeSpan.FromSeconds(5)) return;
            // The timestamp advances even when nothing is dirty, so a clean call still restarts
            // the five-second window.
            overviewLastSave = now;
            if (overviewCache.Dirty) overviewCache.Save();
        }

        /// <summary>
        /// Ignores input unless integrated mode is on, the chart exists, prices are loaded, lines
        /// are present and the tab is a known overview source.
        /// </summary>
        void ApplyOverviewData(string tab, List<ItemReading> lines, DateTime measuredUtc, DateTime? auctionUtc = null, bool checkBaseline = true) {
            if (!integrated || overviewPie == null || prices == null || lines == null || !OverviewSources.Contains(tab)) return;
            overviewCache.UpdatePrices(prices);
            var league = overviewCache.GetLeague(prices.League, true);
            // Baselines are captured before RecordScan so a change caused by this scan can be
            // detected; socket member tabs are looked up under the shared "socketables" period.
            var previous = overviewCache.GetPeriod(league, OverviewSocketMembers.Contains(tab) ? "socketables" : tab)?.BaselineUtc ?? 0;
            var previousTotal = league.Total.BaselineUtc;
            // The auction time defaults to the measurement time when not supplied.
            overviewCache.RecordScan(tab, lines, auctionUtc ?? measuredUtc, measuredUtc, checkBaseline);
            var active = overviewCache.GetPeriod(league, OverviewSocketMembers.Contains(tab) ? "socketables" : tab);
            // Forces an immediate save when the tab's period baseline or the league total baseline
            // moved; otherwise the five-second throttle applies.
            SaveCacheIfDue(active != null && active.BaselineUtc != previous || league.Total.BaselineUtc != previousTotal);
            RefreshOverview();
        }
        /// <summary>
        /// Clears overviewSignature before refreshing, so RefreshOverview sees no previous
        /// signature.
        /// </summary>
        void ResetSignature() {
            overviewSignature = null;
            RefreshOverview();
        }
        /// <summary>
        /// Each OverviewTabs entry holds an id at [0] and a translation key at [1]; First throws if
        /// the id is not listed.
        /// </summary>
        string TabNameFor(string id) => StashText.Translate(OverviewTabs.First(t => t[0] == id)[1]);
        /// <summary>
        /// Falls back to a price book rebuilt from the cached league's rates and currency names;
        /// the false argument means a missing league yields null rather than a new entry.
        /// </summary>
        PriceBook GetPriceSnapshot() {
            if (prices != null) return prices;
            var cached = overviewCache == null ? null : overviewCache.GetLeague(OverviewLeagueName, false);
            if (cached == null) return null;
            return new PriceBook {League = OverviewLeagueName, Prices = cached.Rates, PrimaryName = cached.PrimaryName, SecondaryName = cached.SecondaryName};
        }
        /// <summary>
        /// Converts the absolute value, then prefixes a minus sign for negatives, so -1500 is
        /// formatted as 1500 with "−" in front. Returns "—" when no prices are available or
        /// conversion fails.
        /// </summary>
        string FormatValue(decimal value) {
            var valued = GetPriceSnapshot();
            decimal shown;
            string unit;
            if (valued == null || !MarketData.TryConvertToCurrency(Math.Abs(value), valued, valuation, out shown, out unit)) return "—";
            return (value < 0 ? "−" : "") + MarketData.FormatCompactPrice(shown) + " " + StashText.CurrencyCode(unit);
        }
        string FormatProfit(decimal? value, bool stale) => value.HasValue ? FormatValue(value.Value) + (stale ? " · " + StashText.Translate("OverviewStale") : "") : "—";
        /// <summary>
        /// Checks run in order: never scanned, grouped socketables period, no completed baseline,
        /// then time until the next scan. Baseline and profit times are stored as UTC ticks.
        /// </summary>
        string DescribeNextScan(OverviewEntry entry, DateTime now) {
            if (!entry.HasValue) return StashText.Translate("OverviewNeverScanned");
            if (entry.Id == "socketables") return StashText.Translate("OverviewGroupedPeriod") + "\n" + (entry.BaselineUtc == 0 ? StashText.Translate("OverviewNeedComplete") : StashText.Translate("OverviewGroupedRefresh"));
            if (entry.BaselineUtc == 0) return StashText.Translate("OverviewNeedComplete");
            // Remaining wait is the cache interval minus the time elapsed since the baseline; zero
            // or less means a scan is due.
            long waitTicks = LeagueCache.Interval.Ticks - (now.Ticks - entry.BaselineUtc);
            string next = waitTicks > 0
            ? StashText.TranslateFormat("OverviewNextMinutes", Math.Max(1, (int)Math.Ceiling(TimeSpan.FromTicks(waitTicks).TotalMinutes)))
            : StashText.Translate("OverviewAwaitScan");
            // The profit-updated line, in local time using the "g" format of the StashText
            // culture, appears only when a profit time has been recorded.
            string profit = entry.ProfitUtc <= 0 ? "" : StashText.TranslateFormat("OverviewProfitUpdated", new DateTime(entry.ProfitUtc, DateTimeKind.Utc).ToLocalTime().ToString("g", StashText.Culture)) + "\n";
            return profit + next;
        }
    }
}
