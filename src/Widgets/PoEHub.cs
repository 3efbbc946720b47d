/*
 * Keeps per-league item counts read from scanned sources, values them with the current price book,
 * and derives an hourly profit for each period by comparing a baseline set of snapshots with a
 * later complete set. UpdatePrices must run before RecordScan, which returns early while no prices
 * are set. RecordScan stores each source's latest snapshot in the league's tabs and passes it to
 * that source's period (or the shared group period) and to the league total; Accumulate queues it
 * as pending, and Normalize promotes a full pending set to the baseline, computing profit once an
 * Interval has passed. Dirty marks unsaved state that Save writes atomically and Load restores
 * after validation. PanelDetector compares frames against a stored clear-panel image to spot the
 * panel and rows with darkened borders, and remembers confirmed readings per cell.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using App.Vision;

namespace Widgets
{
    internal sealed class LeagueCache
    {
        private readonly string path;
        /// <summary>
        /// Period key shared by every source in groupMembers; other sources get a period under
        /// their own key.
        /// </summary>
        private readonly string group;
        /// <summary>
        /// Only snapshots from these source keys are recorded or accepted on load.
        /// </summary>
        private readonly HashSet<string> sources;
        private readonly HashSet<string> groupMembers;
        /// <summary>
        /// Current price book; while null RecordScan does nothing and GetTotalValue returns null.
        /// </summary>
        private PriceBook prices;

        internal LeagueCache(string path, IEnumerable<string> sources,
                             string group, IEnumerable<string> groupMembers) {
            this.path = path;
            this.group = group;
            this.sources = new HashSet<string>(sources);
            this.groupMembers = new HashSet<string>(groupMembers);
        }

        internal bool Dirty { get; private set; }
        internal bool SaveFailed { get; private set; }
        internal bool LoadFailed { get; private set; }

        private SaveFile data = new SaveFile();
        /// <summary>
        /// Item index built from prices; ValueCredits looks every counted key up here.
        /// </summary>
        private Dictionary<string, MarketItem> quotes = new Dictionary<string, MarketItem>();

        /// <summary>
        /// Minimum span between a baseline and the next candidate set, and how long after a
        /// baseline new snapshots are ignored (see BoundaryUtc).
        /// </summary>
        internal static readonly TimeSpan Interval = TimeSpan.FromMinutes(60);
        /// <summary>
        /// Tick values from 0 to DateTime.MaxValue.Ticks; 0 is used throughout as "unset".
        /// </summary>
        private static bool Valid(long u) { return u >= 0 && u <= DateTime.MaxValue.Ticks; }
        /// <summary>
        /// A snapshot needs a positive start not later than its report time, and only positive
        /// counts under non-empty keys.
        /// </summary>
        private static bool Valid(PeriodSnapshot c) {
            return c != null && c.FromUtc > 0 && c.FromUtc <= c.AtUtc && Valid(c.AtUtc)
                && c.Counts != null && c.Counts.All(i => !string.IsNullOrEmpty(i.Key) && i.Value > 0);
        }
        private bool Valid(Dictionary<string, PeriodSnapshot> values) {
            return values != null && values.All(i => Valid(i.Key, i.Value));
        }
        private bool Valid(string key, PeriodSnapshot value) {
            return sources.Contains(key) && Valid(value);
        }
        /// <summary>
        /// Besides range checks, a set baseline must hold exactly the expected members, and
        /// BaselineUtc must equal the latest AtUtc among baseline snapshots, which also forces it
        /// to 0 when the baseline is empty.
        /// </summary>
        private bool Valid(PeriodLedger p, IEnumerable<string> members) {
            return p != null && Valid(p.BaselineUtc) && Valid(p.EarliestUtc) && Valid(p.ProfitUtc)
                && Valid(p.Baseline) && Valid(p.Pending)
                && (p.BaselineUtc == 0 || new HashSet<string>(members).SetEquals(p.Baseline.Keys))
                && p.BaselineUtc == p.Baseline.Values.Select(i => i.AtUtc).DefaultIfEmpty(0).Max();
        }

        /// <summary>
        /// A null path or missing file leaves the in-memory data untouched.
        /// </summary>
        internal void Load() {
            if (path == null || !File.Exists(path)) return;
            try {
                var info = new FileInfo(path);
                // The byte cap matches the serializer's length limit so oversized files fail
                // before being read.
                if (info.Length > 4000000) throw new InvalidDataException("Cache too large");
                var serializer = new JavaScriptSerializer { MaxJsonLength = 4000000 };
                var loaded = serializer.Deserialize<SaveFile>(File.ReadAllText(path));
                // A version 1 file is ignored: current data stays and LoadFailed is not cleared.
                if (loaded != null && loaded.Version == 1) return;
                // Other versions, a missing league map or more than 100 leagues throw and end up
                // as LoadFailed.
                if (loaded == null || loaded.Version != 2 || loaded.Leagues == null || loaded.Leagues.Count > 100) throw new InvalidDataException("Invalid cache schema");
                var clean = new SaveFile();
                // Leagues are checked one by one; an invalid league is dropped instead of failing
                // the whole load.
                foreach (var league in loaded.Leagues) {
                    var value = league.Value;
                    // Period keys must be the group key or a known source outside the group, and
                    // each period is checked against the members that key implies.
                    if (string.IsNullOrWhiteSpace(league.Key) || league.Key.Length > 200 || value == null
                        || !Valid(value.LastScanUtc) || value.Tabs == null
                        || value.Tabs.Any(i => !sources.Contains(i.Key) || i.Value == null || i.Value.Unknown < 0 || !Valid(i.Value.Latest))
                        || value.Periods == null
                        || value.Periods.Any(i => i.Key != group && (!sources.Contains(i.Key) || groupMembers.Contains(i.Key)) || !Valid(i.Value, Members(i.Key)))) continue;
                    // The total is checked against the tab keys, widened to all group members when
                    // any tab belongs to the group.
                    if (!Valid(value.Total, Members(value))) continue;
                    // Only positive rates for the three built-in currencies are kept.
                    value.Rates = (value.Rates ?? new Dictionary<string, decimal>()).Where(i => BuiltIn(i.Key) && i.Value > 0).ToDictionary(i => i.Key, i => i.Value);
                    clean.Leagues[league.Key] = value;
                }
                data = clean;
                Dirty = false;
                LoadFailed = false;
            } catch {
                LoadFailed = true;
            }
        }

        /// <summary>
        /// Returns null for an empty name; with create, adds an empty ledger and marks the cache
        /// dirty.
        /// </summary>
        internal LeagueLedger GetLeague(string name, bool create = false) {
            if (string.IsNullOrEmpty(name)) return null;
            LeagueLedger value;
            if (data.Leagues.TryGetValue(name, out value)) return value;
            if (!create) return null;
            value = new LeagueLedger();
            data.Leagues[name] = value;
            Dirty = true;
            return value;
        }

        private static bool BuiltIn(string key) {
            return key == "Divine Orb" || key == "Chaos Orb" || key == "Exalted Orb";
        }

        /// <summary>
        /// The same book instance is a no-op; otherwise quotes are rebuilt, even for a null book.
        /// </summary>
        internal void UpdatePrices(PriceBook book) {
            if (ReferenceEquals(prices, book)) return;
            prices = book;
            quotes = MarketData.BuildItemIndex(book);
            if (book == null || string.IsNullOrEmpty(book.League)) return;
            var league = GetLeague(book.League, true);
            // Copies positive built-in currency prices into the league rates, marking dirty only
            // when a value changes.
            foreach (var price in book.Prices.Where(i => BuiltIn(i.Key) && i.Value > 0)) {
                decimal old;
                if (!league.Rates.TryGetValue(price.Key, out old) || old != price.Value) { league.Rates[price.Key] = price.Value; Dirty = true; }
            }
            if (league.PrimaryName != book.PrimaryName || league.SecondaryName != book.SecondaryName) {
                league.PrimaryName = book.PrimaryName; league.SecondaryName = book.SecondaryName; Dirty = true;
            }
            // New prices may make previously unpriced pending sets fully valued, so every period
            // and the total are retried.
            foreach (var period in league.Periods) Normalize(period.Value, Members(period.Key));
            Normalize(league.Total, Members(league));
        }

        private IEnumerable<string> Members(string key) {
            return key == group ? groupMembers : new[] { key };
        }

        /// <summary>
        /// Any group member among the tabs pulls the whole group in: tabs {X, G1} with group
        /// members {G1, G2} give {X, G1, G2}.
        /// </summary>
        private IEnumerable<string> Members(LeagueLedger league) {
            return league.Tabs.Keys.Any(groupMembers.Contains) ? league.Tabs.Keys.Union(groupMembers) : (IEnumerable<string>)league.Tabs.Keys;
        }

        internal PeriodLedger GetPeriod(LeagueLedger league, string period) {
            PeriodLedger p;
            return league == null || !league.Periods.TryGetValue(period, out p) ? null : p;
        }

        /// <summary>
        /// Earliest snapshot start a period accepts: one Interval after the baseline, or
        /// EarliestUtc when there is no baseline; a baseline at t gives t + 1 hour.
        /// </summary>
        private static long BoundaryUtc(PeriodLedger p) {
            return p == null ? 0 : p.BaselineUtc != 0 ? p.BaselineUtc + Interval.Ticks : p.EarliestUtc;
        }

        /// <summary>
        /// Returns the later of the period and total boundaries, ignoring any boundary after
        /// reportUtc; 0 when the league is unknown.
        /// </summary>
        internal long GetLastCoveredUtc(string league, string period, long reportUtc) {
            var l = GetLeague(league, false);
            if (l == null) return 0;
            var tab = BoundaryUtc(GetPeriod(l, period));
            var total = BoundaryUtc(l.Total);
            return Math.Max(tab <= reportUtc ? tab : 0, total <= reportUtc ? total : 0);
        }

        internal void RecordScan(string source, List<ItemReading> rows, DateTime clipUtc, DateTime reportUtc, bool complete = true) {
            if (prices == null || !sources.Contains(source)) return;
            var league = GetLeague(prices.League, true);
            if (league == null) return;
            var reportTicks = reportUtc.ToUniversalTime().Ticks;
            var now = clipUtc.ToUniversalTime().Ticks;
            // The clip time must be positive and not later than the report time.
            if (reportTicks <= 0 || now <= 0 || now > reportTicks) return;
            // A report older than the last scan means time went backwards, so all baselines are
            // dropped with the floor moved to this report.
            if (reportTicks < league.LastScanUtc) {
                foreach (var period in league.Periods.Values) ClearHistory(period, reportTicks);
                ClearHistory(league.Total, reportTicks);
            }
            league.LastScanUtc = reportTicks;
            // This local shadows the field: it becomes the period key, the group key for group
            // members and the source itself otherwise.
            var group = groupMembers.Contains(source) ? this.group : source;
            var selected = GetPeriod(league, group);
            if (selected == null) league.Periods[group] = selected = new PeriodLedger();
            var total = league.Total;
            // A new source changes the total's member set, so its baseline no longer fits and is
            // cleared.
            if (!league.Tabs.ContainsKey(source) && total.BaselineUtc != 0 && !total.Baseline.ContainsKey(source)) {
                // While the total has no profit and its oldest snapshot started less than an
                // Interval ago, baseline snapshots from complete tabs are kept as pending and the
                // old floor stays; otherwise history restarts at this report.
                var young = !total.Profit.HasValue && reportTicks - total.Baseline.Values.Min(i => i.FromUtc) < Interval.Ticks;
                var preserved = young ? total.Baseline.Where(i => league.Tabs[i.Key].Unknown == 0).ToArray() : null;
                ClearHistory(total, young ? total.EarliestUtc : reportTicks);
                if (preserved != null) foreach (var i in preserved) total.Pending[i.Key] = i.Value;
            }
            var counts = new Dictionary<string, long>();
            // An incomplete scan starts with one unknown, so its snapshot is never accumulated.
            int unknown = complete ? 0 : 1;
            foreach (var row in rows) {
                // Rows of zero count, or empty with no count, are skipped; rows (a,3), (a,2) and
                // one without a count give counts {a: 5} and one unknown.
                if (row.Count == 0 || row.Empty && !row.Count.HasValue) continue;
                if (row.Count.GetValueOrDefault() <= 0 || string.IsNullOrEmpty(row.ItemKey)) { unknown++; continue; }
                long old; counts.TryGetValue(row.ItemKey, out old);
                try { counts[row.ItemKey] = checked(old + row.Count.Value); }
                catch (OverflowException) { unknown++; }
            }
            var latest = new PeriodSnapshot { FromUtc = now, AtUtc = reportTicks, Counts = counts };
            // The tab record is replaced even when unknown, since GetTotalValue reads it.
            league.Tabs[source] = new TabRecord { Latest = latest, Unknown = unknown };
            Accumulate(selected, source, latest, unknown, Members(group));
            Accumulate(total, source, latest, unknown, Members(league));
            Dirty = true;
        }

        /// <summary>
        /// Stale flags any existing profit as needing a refresh.
        /// </summary>
        private static void ClearHistory(PeriodLedger p, long floorUtc) { p.Baseline.Clear(); p.Pending.Clear(); p.BaselineUtc = 0; p.EarliestUtc = floorUtc; p.Stale = true; }

        private void Accumulate(PeriodLedger period, string source, PeriodSnapshot latest, int unknown, IEnumerable<string> members) {
            // An incomplete snapshot drops any pending one from this source so it cannot complete
            // a set.
            if (unknown != 0) { period.Stale = true; period.Pending.Remove(source); return; }
            int exposed;
            ValueCredits(latest, out exposed);
            // Unpriced items mark the period stale, but the snapshot is still queued for a retry
            // after prices change.
            if (exposed != 0) period.Stale = true;
            if (latest.FromUtc < BoundaryUtc(period)) return;
            period.Pending[source] = latest;
            Normalize(period, members);
        }

        private void Normalize(PeriodLedger period, IEnumerable<string> members) {
            var keys = members.ToArray();
            // Nothing happens until every member has a pending snapshot.
            if (keys.Length == 0 || keys.Any(i => !period.Pending.ContainsKey(i))) return;
            var candidates = keys.ToDictionary(key => key, key => period.Pending[key]);
            var candidateTime = candidates.Values.Max(i => i.AtUtc);
            decimal profit = 0;
            try {
                foreach (var key in keys) {
                    int exposed;
                    decimal candidateValue = ValueCredits(candidates[key], out exposed);
                    // Any unpriced item aborts with no change; pending stays for a later
                    // UpdatePrices.
                    if (exposed != 0) return;
                    if (period.BaselineUtc != 0) {
                        int oldExposed;
                        decimal oldValue = ValueCredits(period.Baseline[key], out oldExposed);
                        if (oldExposed != 0) { period.Stale = true; return; }
                        profit += candidateValue - oldValue;
                    }
                }
                // The first complete set has no baseline, skips the profit step and becomes the
                // baseline.
                if (period.BaselineUtc > 0) {
                    long span = candidateTime - period.BaselineUtc;
                    // Too short a span keeps pending and the old baseline, so a later set can
                    // reach the Interval.
                    if (span < Interval.Ticks) return;
                    // An hour is 36,000,000,000 ticks: a change of 300 over 72,000,000,000 ticks
                    // gives 150 per hour.
                    period.Profit = profit / ((decimal)span / 36000000000);
                    period.ProfitUtc = candidateTime;
                    period.Stale = false;
                }
            } catch (OverflowException) { period.Stale = true; return; }
            // The candidates become the new baseline, so the next profit is measured from here.
            period.Baseline = candidates;
            period.Pending.Clear();
            period.BaselineUtc = candidateTime;
            Dirty = true;
        }

        /// <summary>
        /// Sums price times count; keys with no price, a null or negative price, or an overflowing
        /// product are counted in exposed and left out.
        /// </summary>
        private decimal ValueCredits(PeriodSnapshot value, out int exposed) {
            decimal total = 0;
            exposed = 0;
            foreach (var entry in value.Counts) {
                MarketItem item;
                if (!quotes.TryGetValue(entry.Key, out item) || !item.Value.HasValue || item.Value.Value < 0) { exposed++; continue; }
                try { total += item.Value.Value * entry.Value; }
                catch (OverflowException) { exposed++; }
            }
            return total;
        }

        /// <summary>
        /// A member without a tab adds one unknown; the result stays null when no prices are set or
        /// no member has a tab, and countsUtc is the latest report time seen.
        /// </summary>
        internal decimal? GetTotalValue(LeagueLedger league, string period, out int unknown, out long countsUtc) {
            decimal? total = null; unknown = 0; countsUtc = 0;
            if (league == null) return null;
            foreach (var key in Members(period)) {
                TabRecord tab;
                if (!league.Tabs.TryGetValue(key, out tab)) { unknown++; continue; }
                countsUtc = Math.Max(countsUtc, tab.Latest.AtUtc);
                int missing = 0; var value = prices == null ? 0 : ValueCredits(tab.Latest, out missing);
                if (prices != null) total = (total ?? 0) + value;
                unknown += tab.Unknown + missing;
            }
            return total;
        }

        /// <summary>
        /// True only for a period that has a profit which is stale, predates its baseline (time
        /// went backwards) or has reached its boundary, where a new set can qualify.
        /// </summary>
        internal static bool NeedsProfitRefresh(PeriodLedger p, long now) {
            return p != null && p.Profit.HasValue && (p.Stale || now < p.BaselineUtc || now >= BoundaryUtc(p));
        }

        internal bool Save() {
            if (!Dirty) return true;
            // With no path there is nowhere to write, so the state simply counts as saved.
            if (path == null) { Dirty = false; return true; }
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                var serializer = new JavaScriptSerializer { MaxJsonLength = 4000000 };
                var text = serializer.Serialize(data);
                // CreateNew fails rather than overwrite, and Flush(true) pushes data to disk
                // before the swap.
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false))) {
                    writer.Write(text); writer.Flush(); stream.Flush(true);
                }
                // File.Replace keeps the previous file as .bak; the first save moves the temp file
                // into place.
                if (File.Exists(path)) File.Replace(temp, path, path + ".bak", true); else File.Move(temp, path);
                // A successful save also clears LoadFailed, since the file now holds current data.
                Dirty = false; SaveFailed = false; LoadFailed = false; return true;
            } catch {
                SaveFailed = true; return false;
            } finally {
                // Removes the temp file when the replace or move did not consume it; errors here
                // are ignored.
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            }
        }
    }

    internal sealed class PanelDetector
    {
        /// <summary>
        /// Reference image of the panel; null means no reference, and every check then reports no
        /// match.
        /// </summary>
        private PixelBuffer clearPanel;
        private Rectangle panel;
        internal void Reset() { confirmed.Clear(); clearPanel = null; }
        internal bool MatchesPanel(Rectangle panel) { return clearPanel != null && this.panel == panel; }
        internal void SetPanel(PixelBuffer clear, Rectangle panel) { clearPanel = clear; this.panel = panel; }
        /// <summary>
        /// Falls back to the given row when nothing is confirmed for its cell.
        /// </summary>
        internal ItemReading GetConfirmed(ItemReading row) { ItemReading c; return confirmed.TryGetValue(row.SourceCell, out c) ? c : row; }
        internal void Confirm(ItemReading row) { confirmed[row.SourceCell] = row; }

        /// <summary>
        /// Splits the width into four columns and samples every third pixel in the bottom three
        /// eighths, using only reference pixels of luminance 46 or more. One column is enough: at
        /// least 24 samples with 80% within 8 per channel, so 24 of 30 passes.
        /// </summary>
        internal bool HasPanelSignature(PixelBuffer image, Rectangle panel) {
            if (!MatchesPanel(panel)) return false;
            for (int part = 0; part < 4; part++) {
                int count = 0, matches = 0;
                for (int y = image.Height * 5 / 8; y < image.Height - 4; y += 3)
                    for (int x = part * image.Width / 4 + 3; x < (part + 1) * image.Width / 4 - 3; x += 3) {
                        uint stable = clearPanel.GetArgb(x, y); if (Luminance(stable) < 46) continue;
                        uint dynamic = image.GetArgb(x, y);
                        count++;
                        if (Math.Abs((int)(stable >> 16 & 255) - (int)(dynamic >> 16 & 255)) <= 8 && Math.Abs((int)(stable >> 8 & 255) - (int)(dynamic >> 8 & 255)) <= 8 && Math.Abs((int)(stable & 255) - (int)(dynamic & 255)) <= 8) matches++;
                    }
                if (count >= 24 && matches * 5 >= count * 4) return true;
            }
            return false;
        }

        internal HashSet<Rectangle> FindBorderedItems(PixelBuffer image, Rectangle panel, Size active, IList<Rectangle> rows) {
            var result = new HashSet<Rectangle>();
            if (!MatchesPanel(panel)) return result;
            var bounds = new Rectangle(Point.Empty, panel.Size);
            // Border thickness scales 6 pixels from the active size to the panel, at least 2:
            // panel height 400 over active 800 gives 3.
            int padding = Math.Max(2, (int)Math.Round(6.0 * panel.Height / active.Height));
            foreach (var row in rows) {
                var scaled = DigitReader.ScaleRegion(row, active, bounds);
                // A row counts as bordered when any of the four bands around its scaled rectangle
                // darkens; the unscaled row is returned.
                if (Changed(image, new Rectangle(scaled.Left, scaled.Top - padding, scaled.Width, padding), true)
                    || Changed(image, new Rectangle(scaled.Left, scaled.Bottom, scaled.Width, padding), true)
                    || Changed(image, new Rectangle(scaled.Left - padding, scaled.Top, padding, scaled.Height), false)
                    || Changed(image, new Rectangle(scaled.Right, scaled.Top, padding, scaled.Height), false)) result.Add(row);
            }
            return result;
        }

        /// <summary>
        /// The band is clipped to the image and split into thirds along its length; a third changes
        /// when it has at least 8 bright reference pixels (luminance 65 or more) and at least 75%
        /// of them dropped below two thirds of their reference luminance.
        /// </summary>
        private bool Changed(PixelBuffer image, Rectangle band, bool horizontal) {
            band.Intersect(new Rectangle(0, 0, image.Width, image.Height));
            if (band.IsEmpty) return false;
            int length = horizontal ? band.Width : band.Height;
            for (int part = 0; part < 3; part++) {
                int count = 0, changed = 0;
                for (int position = part * length / 3; position < (part + 1) * length / 3; position++)
                    for (int depth = 0; depth < (horizontal ? band.Height : band.Width); depth++) {
                        int x = band.X + (horizontal ? position : depth), y = band.Y + (horizontal ? depth : position);
                        int stable = Luminance(clearPanel.GetArgb(x, y));
                        if (stable < 65) continue;
                        count++;
                        if (Luminance(image.GetArgb(x, y)) * 3 < stable * 2) changed++;
                    }
                if (count >= 8 && changed * 4 >= count * 3) return true;
            }
            return false;
        }

        /// <summary>
        /// Weights green twice: (R + 2G + B) / 4, so white gives 255.
        /// </summary>
        private static int Luminance(uint pixel) { return (int)((pixel >> 16 & 255) + 2 * (pixel >> 8 & 255) + (pixel & 255)) / 4; }

        /// <summary>
        /// Keyed by the reading's source cell; Reset clears it together with the reference image.
        /// </summary>
        private readonly Dictionary<Rectangle, ItemReading> confirmed = new Dictionary<Rectangle, ItemReading>();
    }
}
