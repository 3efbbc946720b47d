/*
 * Finds a gem stash page in a screenshot and reads its contents into level bands of item readings.
 * Detection resamples the page's title strip to a 149x11 grayscale sample and correlates it with a
 * control image and with JSON view templates; only a best score of at least 0.89 yields a named
 * match. ScanBands resamples the matched area to a 636x636 page and finds band headers by
 * correlating blurred min-channel patches with level templates. It then cuts each band into a
 * 48-pixel grid read by the supplied recognizer and appends cells found from grid lines alone. One
 * lazily built instance holds the templates and a cache of the last scan, which returns copies
 * when the pixels, reader and lookup all repeat.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using Widgets;

namespace App.Vision
{
    internal sealed class GemScanner
    {
        public const string Name = "stash-gems";

        internal static GemScanner Instance
        {
            // Built on first access from the application base directory; if a template file is
            // missing, File.ReadAllText throws from this getter.
            get { return instance ?? (instance = new GemScanner(AppDomain.CurrentDomain.BaseDirectory)); }
        }

        private GemScanner(string root)
        {
            var serializer = new JavaScriptSerializer { MaxJsonLength = 1000000 };
            headers = serializer.Deserialize<List<HeaderTemplate>>(File.ReadAllText(Path.Combine(root, "GemHeaders.json")));
            foreach (var header in headers)
            {
                // Each template holds 90x20 RGB triples. Every pixel becomes its smallest channel
                // minus 75, clamped at zero, so only bright, unsaturated pixels keep weight:
                // (200,180,120) gives 45. ScanBands applies the same transform to page pixels.
                var bytes = Convert.FromBase64String(header.rgb);
                header.Pixels = new float[90 * 20];
                for (var i = 0; i < header.Pixels.Length; i++)
                    header.Pixels[i] = Math.Max(0, Math.Min(bytes[i * 3], Math.Min(bytes[i * 3 + 1], bytes[i * 3 + 2])) - 75);
                // Templates are blurred exactly like the page patches in ScanBands; correlation
                // only lines up when both sides pass through the same filter.
                header.Pixels = Blur(header.Pixels, 90, 20);
            }
            using (var controlImage = new Bitmap(Path.Combine(root, "gem-controls.png")))
                controls = Gray(controlImage, new Rectangle(Point.Empty, controlImage.Size));
        }

        /// <summary>
        /// A hit needs byte-identical page pixels, the very same reader object, and either both
        /// lookups null or a lookup equal item for item, in order, to the last snapshot. The caller
        /// gets a deep copy, so editing the returned bands cannot change the cache.
        /// </summary>
        private bool ReusePages(byte[] pixels, GemRecognizer reader, List<MarketItem> lineageLookup, out List<GemBand> bands)
        {
            bands = null;
            if (readBands == null || !ReferenceEquals(readReader, reader) || !pixels.SequenceEqual(readPixels)) return false;
            if ((lineageLookup == null) != (readQuotes == null)) return false;
            if (lineageLookup != null)
            {
                if (lineageLookup.Count != readQuotes.Count) return false;
                for (var i = 0; i < lineageLookup.Count; i++) if (!readQuotes[i].MatchesItem(lineageLookup[i])) return false;
            }
            bands = Clone(readBands);
            return true;
        }

        private void RememberPages(byte[] pixels, GemRecognizer reader, List<MarketItem> lineageLookup, List<GemBand> bands)
        {
            readPixels = pixels;
            readReader = reader;
            // Snapshots copy the item fields now. Later edits to the same MarketItem objects then
            // count as a change, instead of passing a reference comparison.
            readQuotes = lineageLookup == null ? null : lineageLookup.Select(item => new ItemSnapshot(item)).ToList();
            readBands = Clone(bands);
        }

        private static List<GemBand> Clone(List<GemBand> source) { return source.Select(Clone).ToList(); }

        /// <summary>
        /// Resamples any area to 149x11 with bilinear filtering and averages R, G and B per pixel,
        /// giving 1639 values in row order. Every detection sample and reference has this size.
        /// </summary>
        private static float[] Gray(Bitmap source, Rectangle area)
        {
            using (var sample = new Bitmap(149, 11))
            {
                using (var graphics = Graphics.FromImage(sample))
                {
                    graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
                    graphics.DrawImage(source, new Rectangle(0, 0, 149, 11), area, GraphicsUnit.Pixel);
                }
                var buffer = new PixelBuffer(sample);
                var gray = new float[149 * 11];
                for (var y = 0; y < 11; y++) for (var x = 0; x < 149; x++)
                { var color = buffer.GetColor(x, y); gray[y * 149 + x] = (color.R + color.G + color.B) / 3f; }
                return gray;
            }
        }

        private void EnsureViews()
        {
            if (views != null) return;
            // Views are averaged RGB, not the min-channel transform used for headers, because they
            // are compared with Gray samples.
            views = new JavaScriptSerializer().Deserialize<List<ViewTemplate>>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GemViews.json")));
            foreach (var view in views) { var bytes = Convert.FromBase64String(view.rgb); view.Pixels = new float[149 * 11]; for (var i = 0; i < view.Pixels.Length; i++) view.Pixels[i] = (bytes[i * 3] + bytes[i * 3 + 1] + bytes[i * 3 + 2]) / 3f; }
        }

        private double Score(float[] sample)
        {
            EnsureViews();
            // Best correlation against the control image or any view template. views.Max throws if
            // the JSON holds no views.
            return Math.Max(Corr(sample, controls), views.Max(view => Corr(sample, view.Pixels)));
        }

        internal LayoutMatch DetectAt(Bitmap source, Rectangle stash)
        {
            // A stash rectangle reaching outside the image gives an empty match rather than a
            // partial sample.
            if (!new Rectangle(Point.Empty, source.Size).Contains(stash)) return new LayoutMatch();
            // The title strip is given in 636x636 page coordinates and scaled into the stash
            // rectangle.
            var title = GemRecognizer.ScaleRectangle(new Rectangle(18, 14, 596, 44), stash, new Size(636, 636));
            var score = Score(Gray(source, title));
            // Accepts at 0.89 or above. The reported Score is fixed at .98 and RunnerUp at 0,
            // whatever the correlation was.
            return score >= 0.89 ? new LayoutMatch { Name = Name, Area = stash, Score = .98, RunnerUp = 0 } : new LayoutMatch();
        }

        internal LayoutMatch DetectBest(Bitmap source, LayoutScale region)
        {
            var found = new LayoutMatch();
            var best = .89;
            var bounds = new Rectangle(System.Drawing.Point.Empty, source.Size);
            var sweepArea = Rectangle.Empty;
            // The four corner offsets bound every title strip the sweep can sample. Their union,
            // widened by 16 scaled pixels, is cloned once, so the 17x17 = 289 positions all read
            // from one small bitmap.
            foreach (var dy in new[] { -8, 8 }) foreach (var dx in new[] { -8, 8 })
            {
                var scaled = region.ScaleRect(new Rectangle(14 + dx, 124 + dy, 636, 636));
                var title = GemRecognizer.ScaleRectangle(new Rectangle(18, 14, 596, 44), scaled, new Size(636, 636));
                sweepArea = sweepArea.IsEmpty ? title : Rectangle.Union(sweepArea, title);
            }
            sweepArea.Inflate((int)Math.Ceiling(16 * region.XScale), (int)Math.Ceiling(16 * region.YScale));
            sweepArea = Rectangle.Intersect(bounds, sweepArea);
            // Empty when the widened area lies wholly outside the image.
            if (sweepArea.IsEmpty) return found;
            using (var clipped = source.Clone(sweepArea, PixelFormat.Format32bppArgb))
            {
                for (var dy = -8; dy <= 8; dy++)
                    for (var dx = -8; dx <= 8; dx++)
                {
                    var outer = region.ScaleRect(new Rectangle(14 + dx, 124 + dy, 636, 636));
                    // Positions whose whole page would leave the image are skipped.
                    if (!bounds.Contains(outer)) continue;
                    var title = GemRecognizer.ScaleRectangle(new Rectangle(18, 14, 596, 44), outer, new Size(636, 636));
                    // Converts the title rectangle into coordinates of the clipped bitmap.
                    title.Offset(-sweepArea.X, -sweepArea.Y);
                    var score = Score(Gray(clipped, title));
                    // Needs to be strictly above the running best, which starts at .89, so unlike
                    // DetectAt an exact .89 is rejected. Ties keep the earlier offset.
                    if (score > best) { best = score; found = new LayoutMatch { Name = Name, Area = outer, Score = .98, RunnerUp = 0 }; }
                }
                return found;
            }
        }

        internal List<GemBand> ScanBands(Bitmap source, LayoutMatch stash, GemRecognizer reader, List<MarketItem> lineageLookup = null)
        {
            // Everything after this works in the 636x636 page, so all later constants are page
            // pixels.
            using (var page = new Bitmap(636, 636))
            {
                using (var graphics = Graphics.FromImage(page))
                {
                    graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
                    graphics.DrawImage(source, new Rectangle(0, 0, 636, 636), stash.Area, GraphicsUnit.Pixel);
                }
                var bands = new List<GemBand>();
                // Copies the locked bits, four bytes per pixel in BGRA order with row stride. This
                // array is both the cache key and the source for the divider and grid-line tests.
                BitmapData data = page.LockBits(new Rectangle(0, 0, 636, 636), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb); byte[] pixels = new byte[data.Stride * 636]; Marshal.Copy(data.Scan0, pixels, 0, pixels.Length); var stride = data.Stride; page.UnlockBits(data);
                List<GemBand> reused;
                if (ReusePages(pixels, reader, lineageLookup, out reused))
                {
                    return reused;
                }
                var lightLuma = new PixelBuffer(pixels, 636, 636, stride);
                // Uses the same min-channel minus 75 transform as the header templates.
                var luma = new float[636 * 636];
                for (var y = 0; y < 636; y++) for (var x = 0; x < 636; x++)
                { var offset = y * stride + x * 4; luma[y * 636 + x] = Math.Max(0, Math.Min(pixels[offset], Math.Min(pixels[offset + 1], pixels[offset + 2])) - 75); }

                // A header starts at row y when a divider lies within the 3 rows above and another
                // 19 to 24 rows below. y stops at 611, so the 20-row patch ends inside the page.
                for (var y = 58; y < 612; y++) if (NearDivider(pixels, stride, y))
                {
                    GemBand best = null;
                    // Slides the 90x20 patch across x 8..30 and keeps the best-scoring offset
                    // against all header templates.
                    for (var x = 8; x <= 30; x++)
                    {
                        var candidate = new float[90 * 20];
                        for (var sy = 0; sy < 20; sy++) for (var sx = 0; sx < 90; sx++) candidate[sy * 90 + sx] = luma[(y + sy) * 636 + x + sx];
                        candidate = Blur(candidate, 90, 20);
                        double bestScore = 0, tierScore = 0; var tier = 0;
                        // tier ends as the level of the single most correlated template.
                        foreach (var header in headers) { var correlation = Corr(candidate, header.Pixels); if (correlation > bestScore) { if (header.level != tier) tierScore = bestScore; bestScore = correlation; tier = header.level; } else if (header.level != tier) tierScore = Math.Max(tierScore, correlation); }
                        // Accepts .88 or more. X is stored 5 pixels left of the patch start, and
                        // the band's cell grid begins there.
                        if (bestScore >= .88 && (best == null || bestScore > best.Score)) best = new GemBand { Level = tier, Y = y, X = x - 5, Score = bestScore };
                    }
                    // A detection within 24 rows of the previous band is the same header seen from
                    // a neighbouring y. It replaces that band only if it scores higher; otherwise
                    // a new band is added.
                    if (best != null) { if (bands.Count > 0 && y - bands[bands.Count - 1].Y < 24) { if (best.Score > bands[bands.Count - 1].Score) bands[bands.Count - 1] = best; } else bands.Add(best); }
                }

                if (views == null)
                {
                    views = new JavaScriptSerializer().Deserialize<List<ViewTemplate>>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GemViews.json")));
                    foreach (var view in views) { var bytes = Convert.FromBase64String(view.rgb); view.Pixels = new float[149 * 11]; for (var i = 0; i < view.Pixels.Length; i++) view.Pixels[i] = (bytes[i * 3] + bytes[i * 3 + 1] + bytes[i * 3 + 2]) / 3f; }
                }
                // The page's title strip, sampled at the detection size.
                var control = Gray(page, new Rectangle(18, 14, 596, 44));
                Func<ViewTemplate, bool> uncut = v => v.uncut, cut = v => !v.uncut;
                var uncutScore = views.Where(uncut).Max(v => Corr(control, v.Pixels));
                var cutScore = views.Where(cut).Max(v => Corr(control, v.Pixels));
                // The view is uncut when the best uncut template beats the best cut one by more
                // than .015. For example, .93 against .91 gives true, and .92 against .91 gives
                // false.
                var topUncut = uncutScore > cutScore + .015;
                var diamondTop = 636; var diamondLow = 0; var stripBest = 0;
                // Among columns 603..614, picks the one with the most yellowish pixels (R>85,
                // G>60, B<100) in rows 75..619. It keeps that column's first and last such row for
                // the top and bottom tests below.
                for (var sx = 603; sx <= 614; sx++)
                {
                    var count = 0; var top = 636; var low = 0;
                    for (var y = 75; y < 620; y++)
                    {
                        var pixel = lightLuma.GetColor(sx, y);
                        if (pixel.R > 85 && pixel.G > 60 && pixel.B < 100) { count++; top = Math.Min(top, y); low = Math.Max(low, y); }
                    }
                    if (count > stripBest) { stripBest = count; diamondTop = top; diamondLow = low; }
                }
                for (var i = 0; i < bands.Count; i++)
                {
                    // A band's cells run from 24 rows under its header to 8 rows above the next
                    // header, or to row 628 for the last band.
                    var band = bands[i]; var next = i + 1 < bands.Count ? bands[i + 1].Y - 8 : 628; var top = band.Y + 24;
                    band.NextLevel = i + 1 < bands.Count ? bands[i + 1].Level : 0;
                    band.AtTop = i == 0 && stripBest > 40 && diamondTop < 90;
                    band.AtBottom = i == bands.Count - 1 && stripBest > 40 && diamondLow > 570;
                    // A band followed by another is complete. The last band is complete only at
                    // the bottom marker, or when the empty-slot check below finds the end.
                    band.Complete = i + 1 < bands.Count || band.AtBottom;
                    // Rows of 48 are taken while a row ends by next+2. For example, top=100 and
                    // next=300 give rows at 100, 148, 196 and 244.
                    for (var y = top; y + 48 <= next + 2; y += 48) for (var column = 0; column < 12; column++)
                    {
                        var cell = new Rectangle(band.X + 48 * column, y, 48, 48);
                        // Cells reaching past x 600 are dropped: with X=25, column 11 spans
                        // 553..601.
                        if (cell.Right > 600) continue;
                        band.Cells.Add(cell);
                        var row = ReadCell(page, cell, reader, lineageLookup);
                        if (row != null) band.Rows.Add(row);
                        else
                        {
                            // An unread cell becomes a placeholder only in uncut view. It needs
                            // more than 12 of its 400 samples (every second pixel, inset 4) to
                            // have a channel above 55.
                            if (!topUncut) continue;
                            var ink = 0;
                            for (var py = cell.Top + 4; py < cell.Bottom - 4; py += 2) for (var px = cell.Left + 4; px < cell.Right - 4; px += 2)
                            {
                                var pixel = lightLuma.GetColor(px, py);
                                if (Math.Max(pixel.R, Math.Max(pixel.G, pixel.B)) > 55) ink++;
                            }
                            if (ink > 12) band.Rows.Add(new ItemReading { Index = band.Rows.Count + 1, SourceCell = cell, Count = 1, Status = "Uncut: identity or level unresolved" });
                        }
                    }
                    band.UncutView = topUncut;
                    // Top of the last grid row; with the example above, (202/48 - 1)*48 = 144
                    // gives 244.
                    var lastTop = top + Math.Max(0, (next - top + 2) / 48 - 1) * 48;
                    // If the twelfth slot of the last row is nearly dark, the items end inside
                    // this band, so it is marked complete. Nearly dark means fewer than 12 of its
                    // inner 40x40 pixels have a channel above 55.
                    if (!band.Complete && lastTop + 48 <= 630)
                    {
                        var ink = 0;
                        for (var y = lastTop + 4; y < lastTop + 44; y++) for (var x = band.X + 528 + 4; x < band.X + 576 - 4; x++)
                        {
                            var pixel = lightLuma.GetColor(x, y);
                            if (Math.Max(pixel.R, Math.Max(pixel.G, pixel.B)) > 55) ink++;
                        }
                        if (ink < 12) band.Complete = true;
                    }
                }
                // Runs after the header bands so their cells are already claimed.
                ResolveScrollBoundaryBands(page, pixels, stride, reader, bands, topUncut, lineageLookup);
                // With no header found, an uncut view and fewer than 20 bright pixels (all
                // channels above 100) in the page body, one empty level-1 band spanning top to
                // bottom is reported.
                if (bands.Count == 0 && topUncut) { var ink = 0; for (var y = 80; y < 610; y++) for (var x = 25; x < 590; x++) { var pixel = lightLuma.GetColor(x, y); if (Math.Min(pixel.R, Math.Min(pixel.G, pixel.B)) > 100) ink++; } if (ink < 20) bands.Add(new GemBand { Level = 1, AtTop = true, AtBottom = true, Complete = true, UncutView = true }); }
                // Numbers readings 1, 2, ... across all bands in band order, overwriting the
                // per-band indexes given to placeholders.
                int index = 0; foreach (var band in bands) foreach (var slot in band.Rows) slot.Index = ++index;
                // The cache keeps its own copy, so the returned list belongs to the caller.
                RememberPages(pixels, reader, lineageLookup, bands);
                return bands;
            }
        }

        private static double Corr(float[] left, float[] right) { return CorrelationMath.PearsonCorrelation(left, right); }
        /// <summary>
        /// Cosine similarity over columns first..last-1 of all 20 rows of a 90-wide patch, without
        /// removing the mean. Returns 0 when either side's energy is 1000 or less.
        /// </summary>
        private static double Corr(float[] left, float[] right, int first, int last)
        {
            double dot = 0, a = 0, b = 0;
            for (var y = 0; y < 20; y++) for (var x = first; x < last; x++) { var i = y * 90 + x; a += left[i] * left[i]; b += right[i] * right[i]; dot += left[i] * right[i]; }
            return a > 1000 && b > 1000 ? dot / Math.Sqrt(a * b) : 0;
        }

        /// <summary>
        /// 3x3 kernel weighting the centre 4, edges 2 and corners 1, summing to 16. The one-pixel
        /// border stays 0, so a 90x20 patch keeps 88x18 blurred values.
        /// </summary>
        private static float[] Blur(float[] src, int w, int h)
        {
            var dst = new float[src.Length];
            for (var y = 1; y < h - 1; y++) for (var x = 1; x < w - 1; x++)
            {
                var i = y * w + x;
                dst[i] = (src[i] * 4 + src[i - 1] * 2 + src[i + 1] * 2 + src[i - w] * 2 + src[i + w] * 2 + src[i - w - 1] + src[i - w + 1] + src[i + w - 1] + src[i + w + 1]) / 16;
            }
            return dst;
        }

        /// <summary>
        /// Takes 58 samples, every 8 pixels across x 120..576. The row counts as a divider when 43
        /// or more samples have every channel above 25. Out-of-page rows return false, so
        /// NearDivider can probe past the edges.
        /// </summary>
        private static bool DivideLine(byte[] pixels, int stride, int y)
        {
            if (y < 0 || y >= 636) return false;
            var support = 0;
            for (var x = 120; x < 580; x += 8) { var offset = y * stride + x * 4; if (Math.Min(pixels[offset], Math.Min(pixels[offset + 1], pixels[offset + 2])) > 25) support++; }
            return support >= 43;
        }

        private static bool NearDivider(byte[] pixels, int stride, int y)
        {
            var above = false; var below = false;
            for (var dy = -3; dy <= 0; dy++) above |= DivideLine(pixels, stride, y + dy);
            if (!above) return false;
            for (var dy = 19; dy <= 24; dy++) below |= DivideLine(pixels, stride, y + dy);
            return below;
        }

        /// <summary>
        /// The recognizer is tried first, and a keyless result is kept as the fallback. Lineage
        /// matching runs only when the lookup holds a LineageSupportGems item. Its matcher is
        /// created once and shared statically.
        /// </summary>
        private static ItemReading ReadCell(Bitmap page, Rectangle cell, GemRecognizer reader, List<MarketItem> lineageLookup)
        {
            var recognized = reader.Recognize(page, cell, false, true);
            if (recognized != null && recognized.Key != null) return GemRecognizer.CreateItem(recognized, cell, 0);

            if (lineageLookup != null && lineageLookup.Any(item => item.Category == "LineageSupportGems"))
            {
                var lineage = lineageIcons == null
                    ? (lineageIcons = new IconMatcher(IconMatcher.FindModelFile(AppDomain.CurrentDomain.BaseDirectory), false, false))
                    : lineageIcons;
                var guess = lineage.Match(page, cell, lineageLookup, "LineageSupportGems", false, null);
                if (guess != null && guess.Key != null) return new ItemReading { SourceCell = cell, Count = 1, ItemKey = guess.Key, Status = "Lineage: " + guess.Name };
            }
            return recognized == null ? null : GemRecognizer.CreateItem(recognized, cell, 0);
        }

        /// <summary>
        /// A grid-line pixel is dark, near-neutral gray: every channel at least 15, none above 95,
        /// and a spread under 40. Coordinates outside the page return false.
        /// </summary>
        private static bool LineSegment(byte[] pixels, int stride, int x, int y)
        {
            if (x < 0 || x >= 636 || y < 0 || y >= 636) return false;
            var offset = y * stride + x * 4;
            var low = Math.Min(pixels[offset], Math.Min(pixels[offset + 1], pixels[offset + 2])); var high = Math.Max(pixels[offset], Math.Max(pixels[offset + 1], pixels[offset + 2]));
            return low >= 15 && high <= 95 && high - low < 40;
        }

        /// <summary>
        /// Takes 95 samples, every 6 pixels across x 20..584. 78 or more grid-line pixels mark a
        /// horizontal grid line.
        /// </summary>
        private static bool DivisionSignal(byte[] pixels, int stride, int y)
        {
            var support = 0;
            for (var x = 20; x < 590; x += 6) if (LineSegment(pixels, stride, x, y)) support++;
            return support >= 78;
        }

        /// <summary>
        /// Y is the header row, X the grid's left edge, and Level the header template's level (0
        /// for grid-only bands). Cells lists every grid cell tried; Rows holds only the cells that
        /// produced a reading.
        /// </summary>
        internal sealed class GemBand
        {
            public int Level, Y, X; public double Score; public bool Complete, AtTop, AtBottom, UncutView; public int NextLevel; public List<ItemReading> Rows = new List<ItemReading>();
            public List<Rectangle> Cells = new List<Rectangle>();
        }
        /// <summary>
        /// Lowercase properties match the JSON fields. Pixels is filled in after deserialization.
        /// </summary>
        public sealed class HeaderTemplate { public int level { get; set; } public string rgb { get; set; } public float[] Pixels; }
        public sealed class ViewTemplate { public bool uncut { get; set; } public string rgb { get; set; } public float[] Pixels; }
        private sealed class ItemSnapshot
        {
            public string Id, Name, Category, Image, Base, Variant; public decimal? Value; public int? Listings;
            public ItemSnapshot(MarketItem item) { Id = item.Id; Name = item.Name; Category = item.Category; Image = item.Image; Base = item.BaseType; Variant = item.Variant; Value = item.Value; Listings = item.Listings; }
            public bool MatchesItem(MarketItem item) { return Id == item.Id && Name == item.Name && Category == item.Category && Image == item.Image && Base == item.BaseType && Variant == item.Variant && Value == item.Value && Listings == item.Listings; }
        }
        /// <summary>
        /// Cache of the last ScanBands call: page pixels, reader, lookup snapshot and a private
        /// copy of the bands.
        /// </summary>
        private byte[] readPixels;
        private GemRecognizer readReader;
        private List<GemBand> readBands;
        private List<ItemSnapshot> readQuotes;

        private List<ViewTemplate> views;
        private readonly List<HeaderTemplate> headers;
        private readonly float[] controls;
        private static GemScanner instance;
        private static IconMatcher lineageIcons;
        /// <summary>
        /// Recovers rows of 48-pixel cells that lie under no detected header. It needs a grid line
        /// at y and another 47 to 49 rows below it.
        /// </summary>
        private static void ResolveScrollBoundaryBands(Bitmap page, byte[] pixels, int stride, GemRecognizer reader, List<GemBand> bands, bool topUncut, List<MarketItem> lineageLookup)
        {
            var claimed = bands.SelectMany(existing => existing.Cells).ToList();
            var injected = new GemBand { Level = 0, Complete = false, UncutView = topUncut };
            for (var y = 70; y + 50 <= 630; y++)
            {
                if (!DivisionSignal(pixels, stride, y)) continue;
                if (!DivisionSignal(pixels, stride, y + 47) && !DivisionSignal(pixels, stride, y + 48) && !DivisionSignal(pixels, stride, y + 49)) continue;
                var x = 0; var share = 0.0;
                // Picks the grid x in 8..24 whose vertical lines at x + 48k, for k 1..11, are most
                // consistent over 10 rows (110 samples). At least 72% must match.
                for (var candidateX = 8; candidateX <= 24; candidateX++)
                {
                    var aligned = 0; var sampled = 0;
                    for (var band = 1; band < 12; band++) for (var row = y + 5; row < y + 44; row += 4)
                    {
                        sampled++; if (LineSegment(pixels, stride, candidateX + band * 48, row)) aligned++;
                    }
                    var candidate = (double)aligned / sampled;
                    if (candidate > share) { share = candidate; x = candidateX; }
                }
                if (share < .72) continue;
                for (var column = 0; column < 12; column++)
                {
                    var cell = new Rectangle(x + 1 + 48 * column, y + 2, 48, 48);
                    // Cells sit one pixel right of and two below the lines. A cell overlapping any
                    // claimed cell by more than 1658.88 pixels, 72% of a 48x48 cell, counts as
                    // already read.
                    if (cell.Bottom > 630 || cell.Right > 600 || claimed.Any(other => { var overlap = Rectangle.Intersect(other, cell); return overlap.Width * overlap.Height > 1658.88; })) continue;
                    // Cells are claimed even when ReadCell returns null, so later rows cannot take
                    // them again.
                    claimed.Add(cell); injected.Cells.Add(cell);
                    var row = ReadCell(page, cell, reader, lineageLookup);
                    if (row != null) injected.Rows.Add(row);
                }
                // With the loop's own increment, scanning resumes 41 rows later, past the row just
                // read.
                y += 40;
            }
            // All recovered cells go into one Level 0, incomplete band, appended after the header
            // bands.
            if (injected.Cells.Count > 0) bands.Add(injected);
        }

        /// <summary>
        /// Deep copy with new lists and new reading objects. Rectangle is a value type, so copying
        /// the Cells list is enough.
        /// </summary>
        private static GemBand Clone(GemBand source) { return new GemBand { Level = source.Level, Y = source.Y, X = source.X, Score = source.Score, Complete = source.Complete, AtTop = source.AtTop, AtBottom = source.AtBottom, UncutView = source.UncutView, NextLevel = source.NextLevel, Cells = new List<Rectangle>(source.Cells), Rows = source.Rows.Select(Clone).ToList() }; }
        private static ItemReading Clone(ItemReading source) { return new ItemReading { Index = source.Index, SourceCell = source.SourceCell, Count = source.Count, DisplayCount = source.DisplayCount, ItemKey = source.ItemKey, Empty = source.Empty, Status = source.Status }; }
    }
}
