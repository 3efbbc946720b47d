/*
 * Reads item counts from cells of a captured screen image and finds where a stash layout sits in
 * that image; it also defines the saved ledger types. ReadCellCounts maps each reference cell into
 * the matched area and reuses a cached result when the cropped pixels are unchanged. If there is
 * no cached result, it compares the cell against a reference image to decide emptiness, and
 * otherwise tries a chain of digit readers in a fixed order. StashLayoutMatcher reduces regions to
 * normalized grayscale vectors and scores each candidate layout against a header template and an
 * optional footer template. The ledger classes nest tabs, periods and totals per league under a
 * versioned root.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using App.Vision;

namespace Widgets
{
    /// <summary>
    /// Holds two reader configurations: native is loaded at construction from DigitSamples.json,
    /// and brightInventory is built lazily with tuned options on first use. Alongside them it keeps
    /// a bounded cache of results for each cell.
    /// </summary>
    sealed class DigitReader
    {
        /// <summary>
        /// Returns null whenever Available is true, and otherwise a fixed user-facing message about
        /// the samples file.
        /// </summary>
        public string Error { get { return Available ? null : "Не найден корректный DigitSamples.json. Распакуйте архив целиком."; } }
        /// <summary>
        /// Cell results keyed by layout and cell description; countOrder records first-insertion
        /// order so eviction removes the oldest keys first.
        /// </summary>
        readonly Dictionary<string, CachedCount> countCache = new Dictionary<string, CachedCount>();
        readonly Queue<string> countOrder = new Queue<string>();
        /// <summary>
        /// Running sum of width times height over the cached pixel buffers, used for the size limit
        /// in CacheCount.
        /// </summary>
        int cachedPixels;
        /// <summary>
        /// Both counters are only incremented by ReadCellCounts, one per cell that reaches the
        /// cache lookup.
        /// </summary>
        internal int UncachedReads, CacheHits;
        sealed class CachedCount { public PixelBuffer Pixels; public long? Count; public bool Empty; public string Status; }
        /// <summary>
        /// Replacing an existing key adjusts the pixel total but does not re-enqueue the key, so it
        /// keeps its original eviction position. Eviction runs while there are more than 256
        /// entries or more than 4,000,000 pixels. For example, with 300x300 crops of 90,000 pixels
        /// each, 44 entries fit, and adding a 45th pushes the total to 4,050,000 and evicts the
        /// oldest.
        /// </summary>
        void CacheCount(string key, PixelBuffer image, ItemReading value)
        {
            CachedCount old; if (countCache.TryGetValue(key, out old)) cachedPixels -= old.Pixels.Width * old.Pixels.Height; else countOrder.Enqueue(key);
            countCache[key] = new CachedCount { Pixels = image, Count = value.Count, Empty = value.Empty, Status = value.Status };
            cachedPixels += image.Width * image.Height;
            while (countCache.Count > 256 || cachedPixels > 4000000)
            {
                key = countOrder.Dequeue(); CachedCount remove;
                // A key leaves the dictionary only here, together with its dequeue, so the queue
                // and dictionary stay in step; the lookup guards that.
                if (countCache.TryGetValue(key, out remove)) { cachedPixels -= remove.Pixels.Width * remove.Pixels.Height; countCache.Remove(key); }
            }
        }
        readonly App.Vision.DigitReader native = new App.Vision.DigitReader(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DigitSamples.json"));
        readonly Lazy<App.Vision.DigitReader> brightInventory = new Lazy<App.Vision.DigitReader>(Build);
        public bool Available { get { return native.Available; } }
        /// <summary>
        /// Any supplied argument is forwarded to LoadExtraSamples on the native reader only, not on
        /// brightInventory.
        /// </summary>
        public DigitReader(string text = null) { if (text != null) native.LoadExtraSamples(text); }
        long? ReadWeakCurrency(Bitmap rendered, Rectangle source, Size target, Rectangle expectedArea)
        {
            var counted = native.ReadNumberWithOptions(rendered, source, target, expectedArea, 135, 26, .84);
            if (!counted.HasValue) return null;
            var capped = native.ReadNumberWithOptions(rendered, source, target, expectedArea, 140, 26, .84);
            return capped == counted ? counted : null;
        }
        /// <summary>
        /// Builds a separate reader from the same file and throws if it is unavailable; it does not
        /// touch any instance.
        /// </summary>
        public static void ValidateAssets()
        {
            if (!new App.Vision.DigitReader(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DigitSamples.json")).Available)
                throw new Exception("Digit sample assets missing or invalid");
        }
        /// <summary>
        /// Maps a rectangle given in reference coordinates onto the actual area, with width and
        /// height kept at least 1. Example: full (100,50,40,20), reference 1920x1080, actual
        /// (0,0,960,540) gives (50,25,20,10).
        /// </summary>
        internal static Rectangle ScaleRegion(Rectangle full, Size reference, Rectangle actual)
        {
            return new Rectangle(actual.X + (int)Math.Round(full.X * actual.Width  / (double)reference.Width),
                                 actual.Y + (int)Math.Round(full.Y * actual.Height / (double)reference.Height),
                                 Math.Max(1, (int)Math.Round(full.Width * actual.Width  / (double)reference.Width)),
                                 Math.Max(1, (int)Math.Round(full.Height * actual.Height / (double)reference.Height)));
        }
        /// <summary>
        /// The extra 2k and 4k sample files are loaded only when the primary samples are available;
        /// the options set in the initializer apply to every later read through brightInventory.
        /// </summary>
        static App.Vision.DigitReader Build()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            var primary = new App.Vision.DigitReader(Path.Combine(dir, "DigitSamples.json")) { Chroma = 8, RegionHeight = 27, RoundBaselineTolerance = true, FilterWeakWhiteArtwork = true };
            if (primary.Available) foreach (string file in new[] { "DigitSamples2k.json", "DigitSamples4k.json" })
                primary.LoadExtraSamples(Path.Combine(dir, file));
            return primary;
        }
        /// <summary>
        /// Reads at five brightness thresholds. If any two readings differ, it sets ambiguous and
        /// returns null. If two or more readings agree, it returns that value. Examples:
        /// null,12,12,null,null gives 12; 12 then 13 is ambiguous. When exactly one threshold reads
        /// and rejectMisaligned is set, it re-reads at 255 with the stricter .96 option instead of
        /// trusting the single reading.
        /// </summary>
        long? ReadDominantSample(Bitmap rendered, Rectangle source, Size target, Rectangle expectedArea, out bool ambiguous, bool rejectMisaligned = false)
        {
            ambiguous = false;
            long? best = null; int agreement = 0;
            foreach (int threshold in new[] { 230, 245, 253, 254, 255 })
            {
                var value = brightInventory.Value.ReadNumberWithOptions(rendered, source, target, expectedArea, threshold, null, .84);
                if (!value.HasValue) continue;
                if (best.HasValue && best != value) { ambiguous = true; return null; }
                best = value; agreement++;
            }
            if (agreement >= 2) return best;
            if (rejectMisaligned && agreement == 1) return brightInventory.Value.ReadNumberWithOptions(rendered, source, target, expectedArea, 255, null, .96);
            return null;
        }
        /// <summary>
        /// The first reader that yields a value wins. With sampledGhosts, an ambiguous sample
        /// returns null at once and stops the fallbacks; a plain failure falls through to native
        /// and then to each other reader in order.
        /// </summary>
        internal long? ReadCurrency(Bitmap rendered, Rectangle source, Size target, Rectangle expectedArea, bool sampledGhosts = false)
        {
            if (sampledGhosts) { long? sample = ReadDominantSample(rendered, source, target, expectedArea, out bool ambiguous); if (ambiguous || sample.HasValue) return sample; }
            var result = native.ReadNumber(rendered, source, target, expectedArea);
            if (result.HasValue) return result;
            result = LargeDigitReader.ReadDigits(rendered, source, target, expectedArea);
            if (result.HasValue) return result;
            result = MediumDigitReader.ReadDigits(rendered, source, target, expectedArea);
            if (result.HasValue) return result;
            result = ScaledDigitReader.ReadScaled(rendered, source, target, expectedArea);
            if (result.HasValue) return result;
            result = PriceDigitReader.ReadDigits(native, rendered, source, target, expectedArea);
            if (result.HasValue) return result;
            return ReaderCatalog.ReadDigits(rendered, source, target, expectedArea);
        }
        /// <summary>
        /// Both bitmaps are expected to be 24x24 and are compared over columns 2 to 21 and rows 2
        /// to 17, which is 320 pixels or 960 channel values. The first pass uses only dark sample
        /// pixels to estimate how much brighter the capture is. The second pass checks that this
        /// brightness ratio explains every pixel.
        /// </summary>
        static bool EmptyPlaceholder(Bitmap bmp, Bitmap sample)
        {
            double expected = 0, actual = 0; int mask = 0;
            for (int y = 2; y < 18; y++) for (int x = 2; x < 22; x++)
            {
                var sampleColor = sample.GetPixel(x, y);
                // Skips sample pixels whose brightest channel times 2.9 exceeds 255, so scaling by
                // the largest accepted ratio still fits in a byte.
                if (Math.Max(sampleColor.R, Math.Max(sampleColor.G, sampleColor.B)) * 2.9 > 255) continue;
                var rendered = bmp.GetPixel(x, y);
                expected += rendered.R + rendered.G + rendered.B;
                actual += sampleColor.R + sampleColor.G + sampleColor.B;
            }
            // No usable dark pixels (all skipped or all black) means no ratio can be measured, so
            // the cell is not treated as a placeholder.
            if (actual == 0) return false;
            double contrast = expected / actual; if (contrast < 1.6 || contrast > 2.9) return false;
            double total = 0;
            for (int y = 2; y < 18; y++) for (int x = 2; x < 22; x++)
            {
                var actualPixel = bmp.GetPixel(x, y); var lower = sample.GetPixel(x, y);
                var error = new[] { actualPixel.R - Math.Min(255, contrast * lower.R), actualPixel.G - Math.Min(255, contrast * lower.G), actualPixel.B - Math.Min(255, contrast * lower.B) };
                // More than two pixels that are bright and exceed the scaled sample by over 70 in
                // some channel mean new content is present.
                if ((actualPixel.R > 120 && error[0] > 70) || (actualPixel.G > 120 && error[1] > 70) || (actualPixel.B > 120 && error[2] > 70))
                    if (++mask > 2) return false;
                total += Math.Abs(error[0]) + Math.Abs(error[1]) + Math.Abs(error[2]);
            }
            // 960 is the number of channel values compared, so this tests for a mean absolute
            // error below 12.
            return total / 960 < 12;
        }
        /// <summary>
        /// Scales both regions down to 24x24 and compares the 20x20 interior, which is 400 pixels
        /// or 1200 channel values. A mean difference below 8 with fewer than four near-white pixels
        /// counts as empty. Otherwise, tracked layouts get a second, brightness-scaled test.
        /// </summary>
        static bool EmptyCapture(Bitmap bmp, Rectangle source, Bitmap placeholder, Rectangle placeholderRegion, bool trackedLayout)
        {
            using (var actual = new Bitmap(24, 24)) using (var expected = new Bitmap(24, 24))
            {
                using (var g = Graphics.FromImage(actual)) g.DrawImage(bmp, new Rectangle(0, 0, 24, 24), source, GraphicsUnit.Pixel);
                using (var g = Graphics.FromImage(expected)) g.DrawImage(placeholder, new Rectangle(0, 0, 24, 24), placeholderRegion, GraphicsUnit.Pixel);
                double contrast = 0; int bright = 0;
                for (int y = 2; y < 22; y++) for (int x = 2; x < 22; x++)
                {
                    var seen = actual.GetPixel(x, y); var wanted = expected.GetPixel(x, y);
                    contrast += Math.Abs(seen.R - wanted.R) + Math.Abs(seen.G - wanted.G) + Math.Abs(seen.B - wanted.B);
                    if (Math.Min(seen.R, Math.Min(seen.G, seen.B)) > 170) bright++;
                }
                bool rendered = contrast / 1200 < 8 && bright < 4;
                return rendered || (trackedLayout && EmptyPlaceholder(actual, expected));
            }
        }
        /// <summary>
        /// Cells are in the coordinates of before. It returns one reading per cell, in order, with
        /// a 1-based Index; skipped cells keep a null count and the default status. All work is
        /// synchronous, and the result is wrapped in a completed task.
        /// </summary>
        public Task<List<ItemReading>> ReadCellCounts(Bitmap full, LayoutMatch area, Bitmap before, IList<Rectangle> cells, bool strictEmpty = false, ISet<Rectangle> trustedEmpty = null)
        {
            // Only the area named ritual-rewards is untracked, which turns off the placeholder
            // test and the sampling retries.
            var counts = new List<ItemReading>(); bool trackedArea = area.Name != "ritual-rewards";
            for (int i = 0; i < cells.Count; i++)
            {
                var actual = ScaleRegion(cells[i], before.Size, area.Area);
                // Clips the mapped cell to the frame so later crops and size checks use only real
                // pixels.
                actual.Intersect(new Rectangle(Point.Empty, full.Size));
                var count = new ItemReading { Index = i + 1, SourceCell = cells[i], Status = "Игровой шрифт: число не подтверждено" };
                counts.Add(count);
                // Cells that are too small after clipping, or listed as trusted empty, are neither
                // read nor cached.
                if (actual.Width < 8 || actual.Height < 8 || (trustedEmpty != null && trustedEmpty.Contains(cells[i]))) continue;
                // The padding is 32 reference pixels scaled by the area-to-reference height ratio,
                // with a minimum of 12. Example: area height 540 and before height 1080 give
                // ceil(16) = 16.
                int pad = Math.Max(12, (int)Math.Ceiling(32.0 * area.Area.Height / before.Height));
                Rectangle crop = actual; crop.Inflate(pad, pad); crop.Intersect(new Rectangle(Point.Empty, full.Size));
                var pixels = new PixelBuffer(full, crop);
                // The key covers everything that affects the result, including strictEmpty; the
                // pixel comparison below also requires the padded crop to be unchanged before a
                // cached result is reused.
                string key = area.Name + ":" + full.Size + ":" + area.Area + ":" + before.Size + ":" + cells[i] + ":" + strictEmpty;
                CachedCount cached;
                if (countCache.TryGetValue(key, out cached) && cached.Pixels.SamePixels(pixels))
                {
                    count.Count = cached.Count; count.Empty = cached.Empty; count.Status = cached.Status;
                    CacheHits++;
                    continue;
                }
                UncachedReads++;
                // The before image, at this cell's reference rectangle, serves as the empty-slot
                // template.
                if (EmptyCapture(full, actual, before, cells[i], trackedArea))
                {
                    count.Count = 0; count.Empty = true; count.Status = "Пусто";
                    CacheCount(key, pixels, count);
                    continue;
                }
                count.Count = ReadCurrency(full, cells[i], before.Size, area.Area);
                if (!count.Count.HasValue)
                {
                    if (trackedArea)
                    {
                        // strictEmpty acts as rejectMisaligned, allowing a single-threshold
                        // reading to be confirmed at the stricter setting.
                        count.Count = ReadDominantSample(full, cells[i], before.Size, area.Area, out bool ambiguous, strictEmpty);
                        if (!ambiguous && !count.Count.HasValue && strictEmpty)
                        {
                            Size cellSize = cells[i].Size;
                            // Retries with the cell as its own reference space and the clipped
                            // on-screen rectangle as the expected area.
                            count.Count = ReadDominantSample(full, new Rectangle(Point.Empty, cellSize), cellSize, actual, out ambiguous, strictEmpty);
                        }
                    }
                    else count.Count = ReadCurrency(full, cells[i], before.Size, area.Area);
                }
                // Cells that are still unread keep the unconfirmed status, and that outcome is
                // cached too.
                if (count.Count.HasValue) count.Status = "Игровой шрифт: проверяется";
                CacheCount(key, pixels, count);
            }
            return Task.FromResult(counts);
        }
    }

    /// <summary>
    /// Finds the stash layout by correlating a header region, and optionally a footer region,
    /// against templates loaded from images.
    /// </summary>
    sealed class StashLayoutMatcher
    {
        readonly float[] reference; readonly float[] footer;
        /// <summary>
        /// The footer template is read from stash-footer.png in the same folder and stays null if
        /// that file is absent, which makes its score 0.
        /// </summary>
        public StashLayoutMatcher(string file) { using (var bmp = new Bitmap(file)) reference = Features(bmp, new Rectangle(Point.Empty, bmp.Size)); var f = Path.Combine(Path.GetDirectoryName(file), "stash-footer.png"); if (File.Exists(f)) using (var bmp = new Bitmap(f)) footer = Features(bmp, new Rectangle(Point.Empty, bmp.Size)); }
        /// <summary>
        /// Resamples the region to 100x24, converts it to gray, subtracts the mean and divides by
        /// the L2 norm, so a dot product of two vectors is a correlation between -1 and 1. A flat
        /// region has norm 0 and stays all zeros.
        /// </summary>
        static float[] Features(Bitmap bmp, Rectangle r)
        {
            using (var small = new Bitmap(100, 24)) using (var g = Graphics.FromImage(small))
            {
                g.DrawImage(bmp, new Rectangle(0, 0, 100, 24), r, GraphicsUnit.Pixel);
                var pixels = new PixelBuffer(small); var data = new float[2400]; double mean = 0;
                for (int y = 0; y < 24; y++) for (int x = 0; x < 100; x++) { var p = pixels.GetColor(x, y); data[y * 100 + x] = (p.R + p.G + p.B) / 3f; mean += data[y * 100 + x]; }
                mean /= data.Length; double n = 0; for (int i = 0; i < data.Length; i++) { data[i] -= (float)mean; n += data[i] * data[i]; }
                n = Math.Sqrt(n); if (n > 0) for (int i = 0; i < data.Length; i++) data[i] /= (float)n; return data;
            }
        }
        static double Score(Bitmap bmp, Rectangle r, float[] target, LayoutScale scale)
        {
            if (target == null) return 0;
            // Candidates whose scaled region extends past the bitmap score 0 instead of being
            // clipped.
            var area = scale.ScaleRect(r); if (!new Rectangle(Point.Empty, bmp.Size).Contains(area)) return 0;
            var f = Features(bmp, area); double s = 0; for (int i = 0; i < f.Length; i++) s += f[i] * target[i]; return s;
        }
        public bool TryDetect(Bitmap bmp, out LayoutScale offset) { return TryDetectLayout(bmp, bmp.Size, out offset); }
        internal bool TryDetectLayout(Bitmap bmp, Size reference, out LayoutScale offset)
        {
            // Frames smaller than 960x540 are rejected. Header scores are judged against 0.65 and
            // footer scores against 0.72, so q of at least 1 means either one passes. Example:
            // header 0.6 and footer 0.8 give q = max(0.92, 1.11), which accepts the candidate; the
            // highest q wins.
            offset = null; if (reference.Width < 960 || reference.Height < 540) return false; double best = 0;
            foreach (var candidate in LayoutScale.ComputeLayouts(reference))
            {
                double x = Score(bmp, new Rectangle(180, 20, 300, 70), this.reference, candidate);
                double y = Score(bmp, new Rectangle(210, 872, 438, 45), footer, candidate);
                double q = Math.Max(x / .65, y / .72); if (q >= 1 && q > best) { best = q; offset = candidate; }
            }
            return offset != null;
        }
        public bool IsStashOpen(Bitmap bmp) { return TryDetect(bmp, out LayoutScale offset); }
        /// <summary>
        /// Builds a 310x51 strip; the caller owns the returned bitmap. The top 11 rows come from a
        /// label band at reference row 96, or 131 when the marker sits below reference row 141.5;
        /// when first is set, a 15-row band starting 8 rows higher is used. Otherwise, the lower 40
        /// rows take the top 78/636 of the marker's height.
        /// </summary>
        internal static Bitmap RenderOverlay(Bitmap bmp, LayoutScale offset, Rectangle observedMarker, bool first = false)
        {
            var marker = new Bitmap(310, 51);
            using (var g = Graphics.FromImage(marker))
            {
                int label = 96;
                if (!observedMarker.IsEmpty && (observedMarker.Top - offset.OffsetY) / offset.YScale > 141.5) label += 35;
                Rectangle from = first ? new Rectangle(14, label - 8, 620, 15) : new Rectangle(14, label, 620, 22);
                g.DrawImage(bmp, new Rectangle(0, 0, 310, 11), offset.ScaleRect(from), GraphicsUnit.Pixel);
                if (!first && !observedMarker.IsEmpty) g.DrawImage(bmp, new Rectangle(0, 11, 310, 40), new Rectangle(observedMarker.Left, observedMarker.Top, observedMarker.Width, Math.Max(1, observedMarker.Height * 78 / 636)), GraphicsUnit.Pixel);
            }
            return marker;
        }
        /// <summary>
        /// Compares per-pixel average channel differences over the top 11 rows when topLabel is
        /// set, or over every row otherwise. It matches when the mean is below 4 and fewer than 45
        /// pixels differ by more than 25. The optimized buffer must cover the reference dimensions.
        /// </summary>
        internal static bool ImagesMatch(PixelBuffer optimized, PixelBuffer reference, bool topLabel)
        {
            double total = 0; int masked = 0, height = topLabel ? 11 : reference.Height;
            for (int y = 0; y < height; y++) for (int x = 0; x < reference.Width; x++) { var expectedPixel = reference.GetColor(x, y); var actualPixel = optimized.GetColor(x, y); int d = (Math.Abs(expectedPixel.R - actualPixel.R) + Math.Abs(expectedPixel.G - actualPixel.G) + Math.Abs(expectedPixel.B - actualPixel.B)) / 3; total += d; if (d > 25) masked++; }
            return total / (reference.Width * height) < 4 && masked < 45;
        }
    }

    sealed class PeriodSnapshot
    {
        public long FromUtc { get; set; }
        public long AtUtc { get; set; }
        public Dictionary<string, long> Counts { get; set; }
    }
    sealed class TabRecord
    {
        public PeriodSnapshot Latest { get; set; }
        public int Unknown { get; set; }
    }
    /// <summary>
    /// Baseline and Pending map names to snapshots, and Profit stays null until it is set.
    /// </summary>
    sealed class PeriodLedger
    {
        public Dictionary<string, PeriodSnapshot> Baseline { get; set; } = new Dictionary<string, PeriodSnapshot>();
        public Dictionary<string, PeriodSnapshot> Pending { get; set; } = new Dictionary<string, PeriodSnapshot>();
        public long BaselineUtc { get; set; }
        public long EarliestUtc { get; set; }
        public decimal? Profit { get; set; }
        public long ProfitUtc { get; set; }
        public bool Stale { get; set; }
    }
    sealed class LeagueLedger
    {
        /// <summary>
        /// Every collection is initialized, so a new ledger can be filled without null checks.
        /// </summary>
        public Dictionary<string, TabRecord> Tabs { get; set; } = new Dictionary<string, TabRecord>();
        public Dictionary<string, PeriodLedger> Periods { get; set; } = new Dictionary<string, PeriodLedger>();
        public PeriodLedger Total { get; set; } = new PeriodLedger();
        public long LastScanUtc { get; set; }
        public Dictionary<string, decimal> Rates { get; set; } = new Dictionary<string, decimal>();
        public string PrimaryName { get; set; }
        public string SecondaryName { get; set; }
    }
    sealed class SaveFile
    {
        /// <summary>
        /// New instances start at version 2.
        /// </summary>
        public int Version { get; set; } = 2;
        public Dictionary<string, LeagueLedger> Leagues { get; set; } = new Dictionary<string, LeagueLedger>();
    }
}
