/*
 * Locates and identifies small icons in a screenshot by comparing it against resized copies of
 * each family's local icon artwork. updatePatterns renders every family's icon at a range of
 * square sizes derived from a cell size and under each lighting function. For every result it
 * stores sparse pixel samples at a coarse and a fine grid step, and the list is cached until the
 * size or the stacking flag changes. Searches first score positions on every second pixel with the
 * cheap luma-correlation coarseError, then rescore the 3×3 neighbourhood of survivors with
 * matchError, which adds a mean-removed colour difference. FindCandidates serves single-point
 * lookups (FindBestMatch, ReadCharacter), FindAllMatches scans a region for one family, and
 * IsConfidentMatch rechecks an earlier result in place.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading.Tasks;
using App.Vision;

namespace Automation
{
    internal sealed class GlyphMatcher
    {
        /// <summary>
        /// Fine-error ceiling for accepting the best candidate; FindBestMatch and ReadCharacter
        /// also require the runner-up to trail by MinimumLead. Example: errors 0.08 and 0.10 differ
        /// by only 0.02, so the result is rejected as ambiguous.
        /// </summary>
        const double MaximumError = 0.14;
        /// <summary>
        /// Also scales the distance penalty in FindCandidates: a stacking match whose centre is a
        /// full search radius away pays exactly this much.
        /// </summary>
        const double MinimumLead = 0.025;
        /// <summary>
        /// Coarse scores are 1 minus a luma correlation, so a position passes the prefilter only
        /// when that correlation exceeds 0.38; a flat window scores 2 and never passes.
        /// </summary>
        const double MaximumCoarseScore = 0.62;
        /// <summary>
        /// Each icon size gets one pattern per function here, so patterns exist for the artwork as
        /// drawn and for two lightened versions of it.
        /// </summary>
        static readonly Func<int, int>[] Lighting = { Identity, Brighten, Boost };
        readonly List<GlyphPattern> patterns = new List<GlyphPattern>();
        /// <summary>
        /// The cell size and stacking flag the current patterns were built for; updatePatterns
        /// compares against them to skip rebuilding.
        /// </summary>
        int patternHeight;
        bool stackPatterns;

        /// <summary>
        /// These helpers scale pixel sizes from a cell size with fixed floors and ceilings. For a
        /// cell size of 1300, this gives 20, upperColorTolerance 39, belowCellColorClearance 15 and
        /// locationSearchRadius 32. The first two bound the pattern sides built in non-stacking
        /// mode, the third is the non-stacking search radius.
        /// </summary>
        static int titleColorTolerance(int cellSize)
        {
            return Math.Max(12, cellSize / 65);
        }

        static int upperColorTolerance(int cellSize)
        {
            return Math.Min(90, Math.Max(titleColorTolerance(cellSize), cellSize * 3 / 100));
        }

        static int belowCellColorClearance(int cellSize)
        {
            return Math.Min(45, Math.Max(9, cellSize / 85));
        }

        /// <summary>
        /// Search radius around the center in stacking mode, and part of FineRegion's margin.
        /// </summary>
        static int locationSearchRadius(int cellSize)
        {
            return Math.Max(12, cellSize / 40);
        }

        /// <summary>
        /// Square around center matching the span a non-stacking FindCandidates search reads when
        /// region.Height is the side it is given: half the largest pattern, plus the search radius,
        /// plus 2, clipped to region. For height 1300 the radius is 39/2 + 15 + 2 = 36, a 73-pixel
        /// square.
        /// </summary>
        internal static Rectangle CoarseRegion(Point center, Rectangle region)
        {
            int radius = upperColorTolerance(region.Height) / 2 + belowCellColorClearance(region.Height) + 2;
            return Rectangle.Intersect(region, new Rectangle(center.X - radius, center.Y - radius, radius * 2 + 1, radius * 2 + 1));
        }

        /// <summary>
        /// Stacking counterpart of CoarseRegion: half the largest stacking pattern side plus
        /// locationSearchRadius and 10 pixels. For height 1300: 78/2 + 32 + 10 = 81, a 163-pixel
        /// square clipped to region.
        /// </summary>
        internal static Rectangle FineRegion(Point center, Rectangle region)
        {
            int radius = region.Height * 6 / 100 / 2 + locationSearchRadius(region.Height) + 10;
            return Rectangle.Intersect(region, new Rectangle(center.X - radius, center.Y - radius, radius * 2 + 1, radius * 2 + 1));
        }

        /// <summary>
        /// One rendered icon at one size and lighting function. Brightness and Variance cache the
        /// luma sum and the sum of squared deviations (n times the variance) of the fine samples,
        /// and the Coarse fields do the same for the coarse samples, so each scoring call only
        /// gathers image statistics.
        /// </summary>
        sealed class GlyphPattern
        {
            internal readonly string Name;
            internal readonly int Side;
            internal readonly int Brightness;
            internal readonly int CoarseBrightness;
            internal readonly double Variance;
            internal readonly double CoarseVariance;
            internal readonly PixelSample[] Coarse;
            internal readonly PixelSample[] Fine;
            internal GlyphPattern(string name, int side, PixelSample[] coarse, PixelSample[] fine)
            {
                Name = name;
                Side = side;
                Coarse = coarse;
                Fine = fine;
                Brightness = fine.Sum(p => p.Luma);
                Variance = fine.Sum(p => p.Luma * p.Luma) - Brightness * ((double)Brightness / fine.Length);
                CoarseBrightness = coarse.Sum(p => p.Luma);
                CoarseVariance = coarse.Sum(p => p.Luma * p.Luma) - CoarseBrightness
                    * ((double)CoarseBrightness / coarse.Length);
            }
        }

        /// <summary>
        /// Position is relative to the pattern's top-left corner; R, G and B already have the
        /// lighting function applied, and Luma is (R + 2G + B) / 4.
        /// </summary>
        struct PixelSample
        {
            internal int X;
            internal int Y;
            internal int R;
            internal int G;
            internal int B;
            internal int Luma;
        }

        /// <summary>
        /// Lower Error is better. A default value, with a null Name, is what FindBestMatch returns
        /// when nothing is accepted.
        /// </summary>
        internal struct MatchResult
        {
            internal string Name;
            internal double Error;
            internal Rectangle Area;
        }

        /// <summary>
        /// A position whose coarse score ranked among the best four for one pattern; refined later
        /// with the fine score.
        /// </summary>
        struct CoarseCandidate
        {
            internal int X;
            internal int Y;
            internal double Error;
        }

        static int Identity(int value)
        {
            return value;
        }

        /// <summary>
        /// Adds 52, so inputs from 203 up saturate at 255.
        /// </summary>
        static int Brighten(int value)
        {
            return Math.Min(255, value + 52);
        }

        /// <summary>
        /// Example: 100 becomes 168, and anything from 163 up saturates at 255.
        /// </summary>
        static int Boost(int value)
        {
            return Math.Min(255, value * 7 / 5 + 28);
        }

        /// <summary>
        /// Uses stacking patterns. FindCandidates keeps one result per family, so the runner-up
        /// checked here is always a different family.
        /// </summary>
        internal MatchResult FindBestMatch(Bitmap bitmap, Point center, int side)
        {
            MatchResult[] found = FindCandidates(bitmap, center, side, true);
            if (found.Length == 0 || found[0].Error > MaximumError)
                return default(MatchResult);
            if (found.Length > 1 && found[1].Error - found[0].Error < MinimumLead)
                return default(MatchResult);
            return found[0];
        }

        /// <summary>
        /// Rechecks a previous result at exactly location.Area, without searching. Patterns are
        /// rebuilt for stacking at side and only those whose size equals the area width are
        /// considered, so if side no longer yields that size the method returns false.
        /// </summary>
        internal bool IsConfidentMatch(Bitmap bitmap, int side, MatchResult location)
        {
            if (!new Rectangle(Point.Empty, bitmap.Size).Contains(location.Area))
                return false;
            updatePatterns(side, true);
            // Sample coordinates are taken relative to the area's top-left corner, hence the zero
            // offsets below.
            PixelBuffer image = new PixelBuffer(bitmap, location.Area);
            IEnumerable<GlyphPattern> candidates = patterns.Where(p => p.Side == location.Area.Width);
            if (candidates.Any(p => p.Name == location.Name && matchError(image, p, 0, 0) <= MaximumError))
                return true;

            // Fallback: score only samples in the top three fifths of the area, ignoring pixels in
            // the lower two fifths. Brightness and variance are recomputed for that subset because
            // the cached ones describe all fine samples.
            int visibleHeight = location.Area.Height * 3 / 5;
            double correctError = double.PositiveInfinity, competingError = double.PositiveInfinity;
            foreach (GlyphPattern candidate in candidates)
            {
                PixelSample[] fine = candidate.Fine.Where(p => p.Y < visibleHeight).ToArray();
                if (fine.Length < 20)
                    continue;
                int brightness = fine.Sum(p => p.Luma);
                double variance = fine.Sum(p => p.Luma * p.Luma) - brightness * ((double)brightness / fine.Length);
                double e = matchError(image, fine, brightness, variance, 0, 0);
                if (candidate.Name == location.Name)
                    correctError = Math.Min(correctError, e);
                else
                    competingError = Math.Min(competingError, e);
            }
            // Needs the named family to reach 0.12 on the upper samples and every other family
            // with enough upper samples to be at least MinimumLead worse; if no competitor scored,
            // competingError stays infinite and the lead test passes.
            return correctError <= 0.12 && competingError - correctError >= MinimumLead;
        }

        /// <summary>
        /// Finds every placement of one family's icon in region, using stacking patterns built for
        /// bounds.Height and keeping only sizes near side. When screenBounded is given, only those
        /// rectangles, widened by margin, are scanned. Results carry bitmap coordinates, and
        /// overlapping hits are merged.
        /// </summary>
        internal List<MatchResult> FindAllMatches(Bitmap bitmap, Size bounds, string family, int side, Rectangle region,
            IEnumerable<Rectangle> screenBounded = null)
        {
            var found = new List<MatchResult>();
            if (!CurrencyCatalog.IsKnown(family))
                return found;
            // region is a value copy, so clipping it here does not affect the caller.
            region.Intersect(new Rectangle(Point.Empty, bitmap.Size));
            if (region.IsEmpty)
                return found;
            updatePatterns(bounds.Height, true);
            // Example: side 40 gives a size tolerance of 4 and a margin of 5 (40/7).
            int sideTolerance = Math.Max(4, side / 10);
            PixelBuffer pixels = new PixelBuffer(bitmap, region);
            int margin = Math.Max(4, side / 7);
            // Search rectangles are expressed relative to region, matching the coordinates used
            // with pixels.
            Rectangle[] searches = screenBounded == null
                ? new[] { new Rectangle(Point.Empty, region.Size) }
                : screenBounded.Select(b =>
                    {
                        Rectangle r = Rectangle.Intersect(region, Rectangle.Inflate(b, margin, margin));
                        r.Offset(-region.X, -region.Y);
                        return r;
                    }).Where(b => !b.IsEmpty).ToArray();
            // Patterns are scanned in parallel, so hits are collected in a concurrent queue.
            var candidates = new ConcurrentQueue<MatchResult>();
            Parallel.ForEach(patterns.Where(p => p.Name == family && Math.Abs(p.Side - side) <= sideTolerance),
                pattern => searchPattern(pattern));
            void searchPattern(GlyphPattern pattern)
            {
                // Only sizes differing from side by an even amount are scanned: for side 40 and
                // tolerance 4, sides 36, 38, 40, 42 and 44.
                if (Math.Abs(pattern.Side - side) % 2 != 0)
                    return;
                foreach (Rectangle search in searches)
                {
                    // right and top are the last top-left positions at which the pattern still
                    // fits inside search.
                    int right = search.Right - pattern.Side;
                    int top = search.Bottom - pattern.Side;
                    for (int y = search.Top; y <= top; y += 2)
                        for (int x = search.Left; x <= right; x += 2)
                        {
                            // Coarse pass on every second position; survivors are refined over
                            // their 3×3 neighbourhood, clipped to the search, which also reaches
                            // the skipped odd positions. Neighbouring survivors can enqueue the
                            // same position more than once; the merge below absorbs this.
                            if (coarseError(pixels, pattern, x, y) >= MaximumCoarseScore)
                                continue;
                            for (int yy = Math.Max(search.Top, y - 1); yy <= Math.Min(top, y + 1); yy++)
                                for (int xx = Math.Max(search.Left, x - 1); xx <= Math.Min(right, x + 1); xx++)
                                {
                                    double error = matchError(pixels, pattern, xx, yy);
                                    // A stricter cut than MaximumError, with no runner-up test,
                                    // since all candidates here share one family.
                                    if (error > 0.115)
                                        continue;
                                    candidates.Enqueue(new MatchResult
                                    {
                                        Area = new Rectangle(region.X + xx, region.Y + yy, pattern.Side, pattern.Side),
                                        Error = error,
                                        Name = family
                                    });
                                }
                        }
                }
            }
            // Greedy merge: a candidate overlapping an entry already kept replaces it only if its
            // error is lower; otherwise it is added as a new entry.
            foreach (MatchResult candidate in candidates)
            {
                int duplicate = found.FindIndex(p => AreOverlapping(p.Area, candidate.Area));
                if (duplicate < 0)
                    found.Add(candidate);
                else if (candidate.Error < found[duplicate].Error)
                    found[duplicate] = candidate;
            }
            return found;
        }

        /// <summary>
        /// Overlap means the intersection exceeds half the smaller rectangle's extent in both
        /// directions. Two 40×40 squares offset horizontally by 15 share 25 columns and overlap; at
        /// an offset of 20 they share exactly 20 and do not.
        /// </summary>
        internal static bool AreOverlapping(Rectangle left, Rectangle right)
        {
            Rectangle common = Rectangle.Intersect(left, right);
            return common.Width > Math.Min(left.Width, right.Width) / 2
                && common.Height > Math.Min(left.Height, right.Height) / 2;
        }

        /// <summary>
        /// Searches the bottom-right third of area, extended by side/30 past its right and bottom
        /// edges, for the longest run of near-white vertical strokes starting at regular spacing.
        /// Returns that run length when it is 1 to 3 and 0 when it exceeds 3; with no strokes found
        /// it returns 1, the initial value.
        /// </summary>
        internal static int CountCharacterSlots(Bitmap bitmap, Rectangle area)
        {
            int side = area.Width;
            // Example for side 60: a band of 9 rows, and stroke starts 4 to 7 columns apart (3.6
            // and 7.2 rounded).
            int band = Math.Max(5, (int)Math.Round(side * 0.15));
            int minimumGap = Math.Max(2, (int)Math.Round(side * 0.06));
            int maximumGap = Math.Max(minimumGap, (int)Math.Round(side * 0.12));
            Rectangle corner = Rectangle.FromLTRB(area.X + side * 2 / 3, area.Y + side * 2 / 3,
                area.Right + side / 30, area.Bottom + side / 30);
            corner.Intersect(new Rectangle(Point.Empty, bitmap.Size));
            PixelBuffer pixels = new PixelBuffer(bitmap, corner);
            int longest = 1;
            for (int y = 0; y + band <= corner.Height; y++)
            {
                // Starting maximumGap + 1 before column 0 makes the first stroke's gap too large,
                // so each row's first stroke begins a run of 1.
                int lastStart = -maximumGap - 1;
                int run = 0;
                bool inside = false;
                for (int x = 0; x < corner.Width; x++)
                {
                    int bright = 0;
                    for (int dy = 0; dy < band; dy++)
                    {
                        Color color = pixels.GetColor(x, y + dy);
                        int low = Math.Min(color.R, Math.Min(color.G, color.B));
                        // Near-white: every channel at least 180 and the channels within 30 of
                        // each other. A column counts as a stroke when all, or all but one, of the
                        // band's pixels qualify.
                        if (low >= 180 && Math.Max(color.R, Math.Max(color.G, color.B)) - low < 30)
                            bright++;
                    }
                    bool column = bright >= band - 1;
                    // Only a stroke's left edge is counted; spacing is measured between successive
                    // left edges, and spacing outside the gap range restarts the run.
                    if (column && !inside)
                    {
                        int gap = x - lastStart;
                        run = gap >= minimumGap && gap <= maximumGap ? run + 1 : 1;
                        lastStart = x;
                        longest = Math.Max(longest, run);
                    }
                    inside = column;
                }
            }
            return longest > 3 ? 0 : longest;
        }

        /// <summary>
        /// Same acceptance rule as FindBestMatch but with non-stacking patterns and search radius;
        /// the winning family name passes through CurrencyCatalog.ApplyTier before it is returned.
        /// </summary>
        internal string ReadCharacter(Bitmap bitmap, Point center, int side)
        {
            MatchResult[] found = FindCandidates(bitmap, center, side, false);
            if (found.Length == 0 || found[0].Error > MaximumError)
                return null;
            if (found.Length > 1 && found[1].Error - found[0].Error < MinimumLead)
                return null;
            return CurrencyCatalog.ApplyTier(found[0].Name, 0);
        }

        /// <summary>
        /// Returns at most one result per family, the lowest error over all its sizes and lighting
        /// variants, ordered best first. side is a cell size that picks pattern sizes and search
        /// radius, not a pattern side; side under 400, a null bitmap or a center outside it give an
        /// empty array. At side 400, non-stacking builds only 12-pixel patterns searched within 9
        /// pixels; stacking builds 18 to 24 pixels within 12.
        /// </summary>
        internal MatchResult[] FindCandidates(Bitmap bitmap, Point center, int side, bool stacking = false)
        {
            if (side < 400 || bitmap == null || !new Rectangle(Point.Empty, bitmap.Size).Contains(center))
                return new MatchResult[0];
            updatePatterns(side, stacking);

            var image = new PixelBuffer(bitmap);
            int radius = stacking ? locationSearchRadius(side) : belowCellColorClearance(side);
            var best = new Dictionary<string, MatchResult>();
            foreach (GlyphPattern pattern in patterns)
            {
                // Window of top-left positions within radius of centring the pattern on center,
                // clipped so the pattern stays inside the bitmap. If clipping empties it the loops
                // don't run and the pattern contributes nothing.
                int left = center.X - pattern.Side / 2, top = center.Y - pattern.Side / 2;
                int searchLeft = Math.Max(0, left - radius), searchTop = Math.Max(0, top - radius);
                int searchRight = Math.Min(bitmap.Width - pattern.Side, left + radius);
                int searchBottom = Math.Min(bitmap.Height - pattern.Side, top + radius);
                // The four lowest coarse scores, kept sorted by insertion; unused slots stay
                // infinite and are skipped when refining.
                var finalists = new CoarseCandidate[4];
                for (int k = 0; k < finalists.Length; k++)
                    finalists[k].Error = double.PositiveInfinity;
                for (int y = searchTop; y <= searchBottom; y += 2)
                    for (int x = searchLeft; x <= searchRight; x += 2)
                    {
                        double e = coarseError(image, pattern, x, y);
                        if (e >= MaximumCoarseScore)
                            continue;
                        for (int k = 0; k < finalists.Length; k++)
                        {
                            if (e >= finalists[k].Error)
                                continue;
                            for (int m = finalists.Length - 1; m > k; m--)
                                finalists[m] = finalists[m - 1];
                            finalists[k] = new CoarseCandidate { X = x, Y = y, Error = e };
                            break;
                        }
                    }
                // current starts from the family's best so far, so the dictionary ends up holding
                // the best across all of that family's patterns.
                if (!best.TryGetValue(pattern.Name, out MatchResult current))
                    current.Error = double.PositiveInfinity;
                foreach (CoarseCandidate anchor in finalists)
                {
                    if (double.IsPositiveInfinity(anchor.Error))
                        continue;
                    for (int y = Math.Max(searchTop, anchor.Y - 1); y <= Math.Min(searchBottom, anchor.Y + 1); y++)
                        for (int x = Math.Max(searchLeft, anchor.X - 1); x <= Math.Min(searchRight, anchor.X + 1); x++)
                        {
                            double e = matchError(image, pattern, x, y);
                            // In stacking mode a penalty favours placements centred on center:
                            // MinimumLead times the squared offset over radius squared. With
                            // radius 32, an offset of (16, 0) adds 0.025 × 256 / 1024 = 0.00625.
                            if (stacking)
                            {
                                int offsetX = x + pattern.Side / 2 - center.X;
                                int offsetY = y + pattern.Side / 2 - center.Y;
                                e += MinimumLead * (offsetX * offsetX + offsetY * offsetY) / (radius * radius);
                            }
                            if (e < current.Error)
                                current = new MatchResult
                                {
                                    Name = pattern.Name,
                                    Error = e,
                                    Area = new Rectangle(x, y, pattern.Side, pattern.Side)
                                };
                        }
                }
                if (current.Name != null)
                    best[pattern.Name] = current;
            }
            return best.Values.OrderBy(p => p.Error).ToArray();
        }

        /// <summary>
        /// Rebuilds only when side or stacking differ from the last build. Stacking sizes run from
        /// max(18, side/32) to max(that, 6% of side); otherwise from titleColorTolerance to
        /// upperColorTolerance. Each size gets one pattern per lighting function that yields at
        /// least 20 fine and 8 coarse samples. The cache fields are set only after the loop
        /// completes.
        /// </summary>
        void updatePatterns(int side, bool stacking)
        {
            if (side == patternHeight && stacking == stackPatterns)
                return;
            patterns.Clear();
            int minimum = stacking ? Math.Max(18, side / 32) : titleColorTolerance(side);
            int maximum = stacking ? Math.Max(minimum, side * 6 / 100) : upperColorTolerance(side);
            foreach (string family in CurrencyCatalog.Families)
                using (Bitmap artwork = CurrencyCatalogue.LoadLocalIcon(family))
                {
                    if (artwork == null)
                        continue;
                    for (int dimension = minimum; dimension <= maximum; dimension++)
                        using (Bitmap candidate = new Bitmap(dimension, dimension,
                            System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                        {
                            using (Graphics graphics = Graphics.FromImage(candidate))
                            {
                                // SourceCopy writes the artwork's alpha instead of blending it
                                // onto the blank bitmap, so contour can drop transparent pixels.
                                graphics.CompositingMode = CompositingMode.SourceCopy;
                                graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
                                graphics.DrawImage(artwork, new Rectangle(0, 0, dimension, dimension));
                            }
                            PixelBuffer source = new PixelBuffer(candidate);
                            foreach (Func<int, int> ch in Lighting)
                            {
                                // Fine samples are about a fourteenth of the size apart, coarse
                                // about a seventh, with floors of 1 and 2 pixels.
                                PixelSample[] fine = contour(source, Math.Max(1, dimension / 14), ch, stacking);
                                PixelSample[] coarse = contour(source, Math.Max(2, dimension / 7), ch, stacking);
                                if (fine.Length >= 20 && coarse.Length >= 8)
                                    patterns.Add(new GlyphPattern(family, dimension, coarse, fine));
                            }
                        }
                }
            patternHeight = side;
            stackPatterns = stacking;
        }

        /// <summary>
        /// Samples the rendered icon on a grid starting half a step in, skipping pixels with alpha
        /// below 225. In stacking mode it also skips the top-left block (left three fifths, top two
        /// fifths), so those patterns describe only the rest of the icon. Example: step 2 on a
        /// 12-pixel icon samples x and y at 1, 3, …, 11.
        /// </summary>
        static PixelSample[] contour(PixelBuffer bitmap, int step, Func<int, int> channel, bool stacking)
        {
            var points = new List<PixelSample>();
            for (int y = step / 2; y < bitmap.Height; y += step)
                for (int x = step / 2; x < bitmap.Width; x += step)
                {
                    if (stacking && x < bitmap.Width * 3 / 5 && y < bitmap.Height * 2 / 5)
                        continue;
                    uint color = bitmap.GetArgb(x, y);
                    if (color >> 24 < 225)
                        continue;
                    int r = channel((int)(color >> 16 & 255)),
                        g = channel((int)(color >> 8 & 255)),
                        blue = channel((int)(color & 255));
                    points.Add(new PixelSample { X = x, Y = y, R = r, G = g, B = blue, Luma = (r + 2 * g + blue) / 4 });
                }
            return points.ToArray();
        }

        static double coarseError(PixelBuffer bitmap, GlyphPattern pattern, int dx, int dy)
        {
            return coarseError(bitmap, pattern.Coarse, pattern.CoarseBrightness, pattern.CoarseVariance, dx, dy);
        }

        /// <summary>
        /// xv, iv and pv are n times the covariance and the two luma variances, so xv / sqrt(iv·pv)
        /// is the Pearson correlation; the result is 1 minus it, never below 0. A window or pattern
        /// with no luma variation returns 2. Image luma is raw; only the pattern side carries the
        /// lighting function.
        /// </summary>
        static double coarseError(PixelBuffer bitmap, PixelSample[] contour, int pb, double pv,
            int dx, int dy)
        {
            int ib = 0, yy = 0, xy = 0;
            foreach (PixelSample sample in contour)
            {
                uint color = bitmap.GetArgb(dx + sample.X, dy + sample.Y);
                int i = (int)((color >> 16 & 255) + 2 * (color >> 8 & 255) + (color & 255)) / 4;
                ib += i;
                yy += i * i;
                xy += i * sample.Luma;
            }
            double count = contour.Length;
            double iv = yy - ib * (ib / count), xv = xy - ib * (pb / count);
            double denominator = Math.Sqrt(Math.Max(0, iv * pv));
            return denominator <= 0 ? 2 : 1 - Math.Min(1, xv / denominator);
        }

        static double matchError(PixelBuffer bitmap, GlyphPattern pattern, int dx, int dy)
        {
            return matchError(bitmap, pattern.Fine, pattern.Brightness, pattern.Variance, dx, dy);
        }

        /// <summary>
        /// Fine score: the mean absolute per-channel difference after removing each side's channel
        /// means, scaled by 765 (three channels of 255), plus 0.18 × (1 − luma correlation). Zero
        /// variance sets correlation to 0, adding 0.18. Example: a mean deviation of 10 per channel
        /// gives 30/765 ≈ 0.039, and correlation 0.8 adds 0.036, for 0.075, under MaximumError.
        /// </summary>
        static double matchError(PixelBuffer bitmap, PixelSample[] contour, int pb, double pv,
            int dx, int dy)
        {
            int count = contour.Length;
            double patternRed = 0, patternGreen = 0, patternBlue = 0;
            int imageRed = 0, imageGreen = 0, imageBlue = 0;
            int ib = 0, yy = 0, xy = 0;
            foreach (PixelSample sample in contour)
            {
                uint color = bitmap.GetArgb(dx + sample.X, dy + sample.Y);
                int red = (int)(color >> 16 & 255), green = (int)(color >> 8 & 255),
                    blue = (int)(color & 255);
                patternRed += sample.R;
                patternGreen += sample.G;
                patternBlue += sample.B;
                imageRed += red;
                imageGreen += green;
                imageBlue += blue;
                int i = (red + 2 * green + blue) / 4;
                ib += i;
                yy += i * i;
                xy += i * sample.Luma;
            }
            double meanPatternRed = patternRed / count, meanPatternGreen = patternGreen / count,
                meanPatternBlue = patternBlue / count;
            double meanImageRed = (double)imageRed / count, meanImageGreen = (double)imageGreen / count,
                meanImageBlue = (double)imageBlue / count;
            double difference = 0;
            // Second pass, since the deviations need the means from the first.
            foreach (PixelSample sample in contour)
            {
                uint color = bitmap.GetArgb(dx + sample.X, dy + sample.Y);
                difference += Math.Abs(sample.R - meanPatternRed - ((int)(color >> 16 & 255) - meanImageRed))
                    + Math.Abs(sample.G - meanPatternGreen - ((int)(color >> 8 & 255) - meanImageGreen))
                    + Math.Abs(sample.B - meanPatternBlue - ((int)(color & 255) - meanImageBlue));
            }
            double iv = yy - ib * ((double)ib / count);
            double xv = xy - ib * ((double)pb / count);
            double denominator = Math.Sqrt(Math.Max(0, iv * pv));
            double correlation = denominator > 0 ? Math.Min(1, xv / denominator) : 0;
            return difference / (count * 765) + (1 - correlation) * 0.18;
        }
    }
}
