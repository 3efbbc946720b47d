/*
 * Turns a captured stash screenshot into a list of item readings. Scan compares the captured
 * area's pixels with those of the previous call. When they match under the same size, area and
 * defer flag, it returns copies of the cached rows with fresh market matches. Otherwise ScanFrame
 * scales the area into a 638-pixel square and layers several recognisers over it: remembered and
 * deferred ritual cells, unique grid matching, dim and native model matching, and per-cell icon
 * matching for tinted cells that are still unclaimed. Surviving rows then get a count, an optional
 * currency tier and a market key, and leftover tinted cells are grouped into unresolved rows.
 */
using System.Collections.Generic;
using System.Threading;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Widgets;

namespace App.Vision {
    internal sealed class OmenScanner {
        /// <summary>
        /// Optional sink for per-stage timing messages; while it is null, no message strings are
        /// built.
        /// </summary>
        internal static Action<string> Diagnostic;
        /// <summary>
        /// Keys and result of the last completed scan; Scan reuses cachedRows only when all four
        /// keys match the new call.
        /// </summary>
        PixelBuffer cachedPixels; Size cachedSize; Rectangle cachedArea; bool cachedDeferring;
        List<ItemReading> cachedRows;
        private readonly RitualCache memory;
        private readonly RitualMatcher dim;
        private readonly ModelMatcher native;
        private readonly GridRecognizer unique;
        private readonly IconMatcher icons;
        private readonly Widgets.DigitReader quantities;
        private readonly Lazy<ImageSolver> currencyTiers;
        /// <summary>
        /// Copies each row through CopyRow so that the cache and the caller never share ItemReading
        /// objects.
        /// </summary>
        private static List<ItemReading> CloneRows(List<ItemReading> source) { return source.Select(CopyRow).ToList(); }
        internal static void ApplyMarketMatches(List<ItemReading> rows, List<MarketItem> market) {
            foreach (var row in rows) {
                // Deferred rows, and rows with neither a tooltip key nor a category (such as the
                // unresolved rows), are left untouched and keep whatever ItemKey they already had.
                if (row.RitualDeferred || row.RitualTooltipKey == null && string.IsNullOrEmpty(row.RitualCategory)) continue;
                // A tooltip key needs an exact key match whose value is present; without a key,
                // the name, category, image and currency tier go through the tiered lookup.
                var entry = row.RitualTooltipKey == null
                    ? PriceLookup.FindTieredItem(market, row.RitualName, row.RitualCategory, row.RitualImage, row.RitualCurrencyTier)
                    : market.Find(candidate => candidate.Key == row.RitualTooltipKey && candidate.Value.HasValue);
                row.ItemKey = entry == null ? null : entry.Key;
                // recognised but without a market quote
                row.RecognizedWithoutQuote = entry == null;
            }
        }
        internal static bool IsCurrencyCategory(string category) { return category == "Currency"; }
        public List<ItemReading> Scan(System.Drawing.Bitmap source, LayoutMatch profile, List<MarketItem> market,
            CancellationToken cancellation = default(CancellationToken), bool defer = false) {
            cancellation.ThrowIfCancellationRequested();
            var pixels = new PixelBuffer(source, profile.Area);
            // re-pressing Scan on an unchanged screen returns copies of the prior rows
            if (cachedSize == source.Size && cachedArea == profile.Area && cachedDeferring == defer && pixels.SamePixels(cachedPixels)) {
                // Copies are handed out so the caller can edit them without changing cachedRows,
                // and market matches are redone because the market list can differ between calls.
                var reused = CloneRows(cachedRows);
                ApplyMarketMatches(reused, market);
                return reused;
            }
            var completed = ScanFrame(source, profile, market, cancellation, defer);
            // A cancellation that arrives after ScanFrame finishes still discards the result
            // before the cache is touched.
            cancellation.ThrowIfCancellationRequested();
            // The cache keeps its own copy of the rows, while completed goes to the caller
            // unchanged.
            cachedPixels = pixels; cachedSize = source.Size; cachedArea = profile.Area; cachedDeferring = defer; cachedRows = CloneRows(completed);
            return completed;
        }
        public OmenScanner(string root, string memoryPath = null) {
            memory = new RitualCache(memoryPath);
            // The gem model file is loaded only the first time a currency orb row needs its tier.
            currencyTiers = new Lazy<ImageSolver>(() => new ImageSolver(Path.Combine(root, "GemModels.json")));
            dim = new RitualMatcher(root);
            native = new ModelMatcher(root);
            quantities = new Widgets.DigitReader(Path.Combine(root, "Ritual/Digits.json"));
            unique = new GridRecognizer(Path.Combine(root, "UniqueModels.json"), Path.Combine(root, "Ritual/UniqueSupplements.json"), true);
            icons = new IconMatcher(Path.Combine(root, "Ritual/Catalog.json"), true, true);
        }
        /// <summary>
        /// Maps a column and row of the 12-wide grid inside the 638-pixel square to that cell's
        /// rectangle; FindPendingCells and the unresolved-group rows both depend on this mapping.
        /// </summary>
        public static Rectangle GridCellBounds(int column, int row) {
            return StashDetector.GetCellBounds(new Size(638, 638), 12, column, row, 1, 1);
        }
        internal static bool HasColorTint(Bitmap bitmap, Rectangle cell) {
            int tinted = 0;
            // Samples on an 8-pixel lattice starting at offset 5; for a cell 53 pixels wide, x
            // runs 5, 13, 21, 29, 37, 45, giving six samples per row.
            for (int y = 5; y < cell.Height - 3; y += 8) {
                for (int x = 5; x < cell.Width - 3; x += 8) {
                    var color = bitmap.GetPixel(cell.X + x, cell.Y + y);
                    // A sample counts as tinted when blue exceeds red by more than 12 with blue
                    // above 18, or when red exceeds blue by more than 12 with red above 22.
                    if (color.B > color.R + 12 && color.B > 18 || color.R > color.B + 12 && color.R > 22) tinted++;
                }
            }
            return tinted >= 2;
        }
        internal static bool HasWarmCorners(Bitmap bitmap, Rectangle cell) {
            int warm = 0;
            // Visits the four 10 by 10 corner patches of the cell and skips any pixel that falls
            // outside the bitmap.
            foreach (int left in new[] { cell.Left, cell.Right - 10 }) {
                foreach (int top in new[] { cell.Top, cell.Bottom - 10 }) {
                    for (int y = 0; y < 10; y++) {
                        for (int x = 0; x < 10; x++) {
                            if (left + x < 0 || top + y < 0 || left + x >= bitmap.Width || top + y >= bitmap.Height) continue;
                            var color = bitmap.GetPixel(left + x, top + y);
                            // A warm pixel has red above 100 and well above green, green above 32,
                            // and blue under 80 percent of green; four such pixels across all
                            // corners are enough.
                            if (color.R > 100 && color.R > color.G * 1.3 && color.G > 32 && color.B < color.G * 0.8) warm++;
                        }
                    }
                }
            }
            return warm >= 4;
        }
        private void ReadCount(Bitmap source, LayoutMatch profile, Bitmap art, ItemReading row) {
            // Only currency-category rows read a stack number, by blocking on the async digit
            // reader for their single cell; every other row counts as 1.
            row.Count = IsCurrencyCategory(row.RitualCategory)
                ? quantities.ReadCellCounts(source, profile, art, new[] { row.SourceCell }, false, null).GetAwaiter().GetResult()[0].Count
                : 1L;
        }
        /// <summary>
        /// Deferred rows carry only their cell and a status, so ApplyMarketMatches and the count
        /// loop both skip them.
        /// </summary>
        private static ItemReading DeferredRow(Rectangle cell) {
            return new ItemReading { SourceCell = cell, RitualDeferred = true, Status = "Ritual: already deferred" };
        }
        /// <summary>
        /// Walks grid rows 0 to 9 of the 12 columns and keeps each cell that no existing row
        /// overlaps, that shows a colour tint, and that does not look like a neutral panel.
        /// </summary>
        private static List<Rectangle> FindPendingCells(Bitmap square, List<ItemReading> rows) {
            var cells = new List<Rectangle>();
            for (int row = 0; row < 10; row++) {
                for (int column = 0; column < 12; column++) {
                    var cell = GridCellBounds(column, row);
                    if (!rows.Any(reading => reading.SourceCell.IntersectsWith(cell)) && HasColorTint(square, cell) && !RitualScanner.LooksLikeNeutralPanel(square, cell))
                        cells.Add(cell);
                }
            }
            return cells;
        }
        private List<ItemReading> ScanFrame(System.Drawing.Bitmap source, LayoutMatch profile, List<MarketItem> market, CancellationToken cancellation, bool defer) {
            // The square holds the captured area scaled into its top 638 by 532 pixels, with black
            // below; art has that same 638 by 532 size and is passed to the digit reader and to
            // the tier scaling.
            using (var square = new Bitmap(638, 638))
            using (var art = new Bitmap(638, 532)) {
                using (var g = Graphics.FromImage(square)) {
                    g.Clear(Color.Black); g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                    g.DrawImage(source, new Rectangle(0, 0, 638, 532), profile.Area, GraphicsUnit.Pixel);
                }
                PixelBuffer squarePixels;
                using (var canvas = RitualMatcher.ToCanvas(square)) squarePixels = new PixelBuffer(canvas);
                var run = Stopwatch.StartNew();
                var rememberedFrame = DateTime.UtcNow;
                // Ritual cells found under the defer flag become deferred rows, which memory
                // combines with rows it recognises from earlier scans; preserved records how many
                // rows this step produced.
                var remembered = RitualScanner.FindRitualCells(square, defer);
                var rows = memory.DetectRituals(square, squarePixels, rememberedFrame, remembered.Select(DeferredRow).ToList());
                int preserved = rows.Count;
                // With no rows yet, pending stays null and the full recognition runs; with rows
                // present, the stages run only when some tinted cell is still unclaimed.
                var pending = rows.Count == 0 ? null : FindPendingCells(square, rows);
                if (pending == null || pending.Count > 0) {
                    var stage = Stopwatch.StartNew();
                    // Cells already claimed are excluded from unique recognition; the array is
                    // null when there are none.
                    var excluded = rows.Count != 0 ? rows.Select(row => row.SourceCell).ToArray() : null;
                    var uniques = unique.RecogniseWithExclusions(square, new LayoutMatch { Name = "stash-12", Area = new Rectangle(0, 0, 638, 638) }, square.Size, market, cancellation, excluded);
                    // A unique hit is kept only when it has a real cell, lies inside the 532-pixel
                    // painted band, and shows warm corners.
                    rows.AddRange(uniques.Where(row => row.SourceCell.Width > 0 && row.SourceCell.Bottom <= 532 && HasWarmCorners(square, row.SourceCell)));
                    if (Diagnostic != null) Diagnostic("unique " + stage.ElapsedMilliseconds);
                    stage.Restart();
                    cancellation.ThrowIfCancellationRequested();
                    dim.DetectUniqueRituals(square, rows, market);
                    if (Diagnostic != null) Diagnostic("dim " + stage.ElapsedMilliseconds);
                    stage.Restart();
                    // Rows over neutral-panel cells are dropped before native matching, but
                    // deferred rows are kept.
                    rows.RemoveAll(row => !row.RitualDeferred && RitualScanner.LooksLikeNeutralPanel(square, row.SourceCell));
                    foreach (var match in native.FindModelMatches(square, rows)) {
                        cancellation.ThrowIfCancellationRequested();
                        var identity = match.Identity;
                        rows.Add(new ItemReading {
                            SourceCell = match.Area, RitualName = identity.Name, RitualCategory = identity.category, RitualImage = identity.Url,
                            Status = identity.Kind == "unique" ? "Unique: " + identity.Name + " / Ritual native " + match.Score.ToString("F2") : "Ritual stack: " + identity.Name
                        });
                    }
                    // Pending is recomputed so that icon matching sees only the cells every
                    // earlier stage left unclaimed.
                    pending = FindPendingCells(square, rows);
                    var hits = new IconMatcher.MatchResult[pending.Count];
                    // two icon workers each take every second pending cell on their own copy of the square
                    if (pending.Count > 2) {
                        // Each worker reads its own Bitmap copy, because a GDI+ Bitmap cannot be
                        // read from two threads at once.
                        using (var firstCopy = new Bitmap(square))
                        using (var secondCopy = new Bitmap(square)) {
                            var copies = new[] { firstCopy, secondCopy };
                            // Worker 0 takes cells 0, 2, 4 and so on, and worker 1 takes cells 1,
                            // 3, 5; each result is stored at its own index in hits, so the order
                            // follows pending whatever the timing.
                            Parallel.For(0, 2, new ParallelOptions { MaxDegreeOfParallelism = 2, CancellationToken = cancellation }, start => {
                                for (int i = start; i < pending.Count; i += 2) {
                                    cancellation.ThrowIfCancellationRequested();
                                    hits[i] = this.icons.Match(copies[start], pending[i], market, null, false, null);
                                }
                            });
                        }
                    }
                    else for (int i = 0; i < pending.Count; i++) hits[i] = icons.Match(square, pending[i], market, null, false, null);
                    for (int i = 0; i < pending.Count; i++) {
                        var hit = hits[i];
                        // A null match leaves the cell unclaimed for the orphan pass below.
                        if (hit == null) continue;
                        rows.Add(new ItemReading { SourceCell = pending[i], RitualName = hit.Name, RitualCategory = hit.Category, RitualImage = hit.Image, Status = "Ritual stack: " + hit.Name });
                    }
                    if (Diagnostic != null) Diagnostic("icons " + stage.ElapsedMilliseconds);
                }
                for (int i = 0; i < rows.Count; i++) {
                    cancellation.ThrowIfCancellationRequested();
                    var row = rows[i];
                    if (row.RitualDeferred) continue;
                    // a ritual badge on the cell turns the row into a deferred one
                    var badge = RitualScanner.FindBadgeLocation(square, row.SourceCell);
                    // Replacing the row discards its recognised identity, so a badged cell is
                    // treated as deferred rather than priced by name.
                    if (!badge.IsEmpty) { rows[i] = DeferredRow(row.SourceCell); continue; }
                    this.ReadCount(source, profile, art, row);
                    // A tier is read only for names that the orb normalisation accepts, from the
                    // full-resolution source, after the cell is rescaled using the captured area
                    // and the art size.
                    if (PriceLookup.NormalizeCurrencyOrb(row.RitualName, row.RitualCategory) != null) {
                        var region = GemRecognizer.ScaleRectangle(row.SourceCell, profile.Area, art.Size);
                        row.RitualCurrencyTier = currencyTiers.Value.RecognizeLevel(source, region);
                    }
                }
                ApplyMarketMatches(rows, market);
                cancellation.ThrowIfCancellationRequested();
                // Rows past the preserved count are recorded in memory under the same frame time
                // that was used for the lookup.
                memory.RecordRituals(squarePixels, square.Size, rows.Skip(preserved), rememberedFrame);
                // Logs reused versus newly catalogued rows and the total elapsed time, throttled
                // under its key.
                ToolLog.LogThrottled("ritual.memory", "scan", 3000, "reused", preserved, "catalogue", rows.Count - preserved, "ms", run.ElapsedMilliseconds);
                // pending cells that nothing claimed: badged ones become deferred rows, the rest are grouped below
                var needed = new HashSet<Point>();
                // Pending is either the last recomputed list or the check from before the stages;
                // cells that no row overlaps are the orphans.
                foreach (var orphan in pending) {
                    if (rows.Any(row => row.SourceCell.IntersectsWith(orphan))) continue;
                    var marker = RitualScanner.FindBadgeLocation(square, orphan);
                    // An unbadged orphan is turned back into grid coordinates; for X = 55, (55 -
                    // 2) * 12 / 634 is about 1.00, which rounds to column 1.
                    if (!marker.IsEmpty) rows.Add(DeferredRow(orphan));
                    else needed.Add(new Point((int)Math.Round((orphan.X - 2) * 12 / 634d), (int)Math.Round((orphan.Y - 2) * 12 / 634d)));
                }
                var directions = new[] { new Point(1, 0), new Point(-1, 0), new Point(0, 1), new Point(0, -1) };
                // each 4-connected group of unclaimed cells yields one unresolved row at its top-left cell
                while (needed.Count > 0) {
                    // Starting from the first cell in top-to-bottom, left-to-right order places
                    // the row on the group's first cell, and the breadth-first walk removes every
                    // cell linked to it in the four directions.
                    var start = needed.OrderBy(p => p.Y).ThenBy(p => p.X).First();
                    var queue = new Queue<Point>();
                    queue.Enqueue(start); needed.Remove(start);
                    while (queue.Count > 0) {
                        var point = queue.Dequeue();
                        foreach (var delta in directions) {
                            var next = new Point(point.X + delta.X, point.Y + delta.Y);
                            if (needed.Remove(next)) queue.Enqueue(next);
                        }
                    }
                    rows.Add(new ItemReading { SourceCell = GridCellBounds(start.X, start.Y), Status = "Ritual: identity unresolved" });
                }
                // Indexes are 1-based and follow the final row order, including deferred and
                // unresolved rows.
                for (int i = 0; i < rows.Count; i++) rows[i].Index = i + 1;
                return rows;
            }
        }
        /// <summary>
        /// Field-by-field copy used on both sides of the cache, so edits to one copy never reach
        /// the other.
        /// </summary>
        private static ItemReading CopyRow(ItemReading source) {
            return new ItemReading {
                Index = source.Index, SourceCell = source.SourceCell, Count = source.Count, DisplayCount = source.DisplayCount,
                RecognizedWithoutQuote = source.RecognizedWithoutQuote,
                RitualName = source.RitualName, RitualCategory = source.RitualCategory,
                RitualImage = source.RitualImage, RitualTooltipKey = source.RitualTooltipKey,
                RitualCurrencyTier = source.RitualCurrencyTier, RitualDeferred = source.RitualDeferred,
                ItemKey = source.ItemKey, Empty = source.Empty, Status = source.Status
            };
        }
    }
}
