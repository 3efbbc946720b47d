/*
 * Finds an item tooltip's header band in a screenshot near a hovered cell by correlating grayscale
 * pixels against left and right header-edge PNG templates. FindTooltip picks a scale, and Find
 * crops a grayscale search area around the cell and tries three scale variants. For each header
 * template, Match scores left-edge positions on a coarse grid, refines up to 14 seeds locally and
 * pairs each with a right-edge hit on nearly the same row. The best pair, penalised by its
 * horizontal distance from the cell, becomes the returned rectangle and its unique flag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using Widgets;

namespace App.Vision {
    sealed class TooltipLocator {
        /// <summary>
        /// Both the refined left edge and the right edge must reach this correlation to form a
        /// match.
        /// </summary>
        const double CapThreshold = 0.76;
        /// <summary>
        /// Templates are sampled at the centres of a 10×12 grid, so a matcher compares at most 120
        /// pixels.
        /// </summary>
        const int SampleColumns = 10;
        const int SampleRows = 12;

        sealed class HeaderImage {
            internal int Width;
            internal int Height;
            internal string Path;
        }
        sealed class HeaderTemplate {
            internal HeaderImage Left;
            internal HeaderImage Right;
            internal bool Unique;
            /// <summary>
            /// Divides the left template's scale, so 2 draws the left image at half size.
            /// </summary>
            internal double Density = 1;
        }
        sealed class TooltipMatch {
            internal Rectangle Area;
            internal bool Unique;
            internal double Score;
        }
        sealed class GrayImage {
            internal readonly int Width;
            internal readonly int Height;
            internal readonly byte[] Gray;

            /// <summary>
            /// Copies the area into row-major luminance bytes whose (0,0) is the area's top-left
            /// corner.
            /// </summary>
            internal GrayImage(Bitmap source, Rectangle area) {
                Width = area.Width;
                Height = area.Height;
                Gray = new byte[Width * Height];
                var reader = new PixelBuffer(source, area);
                for (var y = 0; y < Height; y++)
                    for (var x = 0; x < Width; x++)
                        Gray[y * Width + x] = (byte) Luminance(reader.GetArgb(x, y));
            }
        }
        sealed class TemplateMatcher {
            /// <summary>
            /// Each sampled point is stored as y*stride+x. The stride must therefore equal the
            /// width of the GrayImage later passed to Score.
            /// </summary>
            readonly int[] offsets;
            readonly double[] gray;
            internal readonly int Width;
            internal readonly int Height;

            /// <summary>
            /// Resizes the template to the scale and samples grid-cell centres. For example, with
            /// Width 100, column 0 gives x = 1*100/20 = 5 and column 9 gives x = 95.
            /// </summary>
            internal TemplateMatcher(HeaderImage image, double scale, int stride) {
                Width = Math.Max(1, (int) Math.Round(image.Width * scale));
                Height = Math.Max(1, (int) Math.Round(image.Height * scale));
                var points = new List<int>();
                var values = new List<double>();
                using (var raw = new Bitmap(image.Path))
                using (var resized = new Bitmap(Width, Height)) {
                    using (var graphics = Graphics.FromImage(resized)) {
                        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        graphics.DrawImage(raw, new Rectangle(0, 0, Width, Height));
                    }
                    var reader = new PixelBuffer(resized);
                    for (var row = 0; row < SampleRows; row++) {
                        for (var column = 0; column < SampleColumns; column++) {
                            var x = (2 * column + 1) * Width / (2 * SampleColumns);
                            var y = (2 * row + 1) * Height / (2 * SampleRows);
                            var pixel = reader.GetArgb(x, y);
                            // Mostly transparent template pixels (alpha below 160) are left out of
                            // the comparison.
                            if (pixel >> 24 < 160) continue;
                            points.Add(y * stride + x);
                            values.Add(Luminance(pixel));
                        }
                    }
                }
                offsets = points.ToArray();
                // Centring on the mean and scaling to unit length lets Score normalize only the
                // image side. With no samples, every value stays zero.
                var mean = values.Count == 0 ? 0 : values.Average();
                gray = values.Select(v => v - mean).ToArray();
                var norm = Math.Sqrt(gray.Sum(v => v * v));
                if (norm > 0) for (var i = 0; i < gray.Length; i++) gray[i] /= norm;
            }

            /// <summary>
            /// Returns the correlation at top-left (x,y): the dot product with the zero-mean
            /// template divided by sqrt(Σp² − (Σp)²/n). Because the template sums to zero, the
            /// image mean drops out of the dot product. It returns 0 for fewer than SampleRows
            /// samples or an out-of-bounds placement.
            /// </summary>
            internal double Score(GrayImage image, int x, int y) {
                if (gray.Length < SampleRows || x < 0 || y < 0 || x + Width > image.Width || y + Height > image.Height) return 0;
                var start = y * image.Width + x;
                // Int sums cannot overflow, since 120 samples × 255² is about 7.8 million.
                var sum = 0;
                var sumSquares = 0;
                var dot = 0.0;
                for (var i = 0; i < gray.Length; i++) {
                    var pixel = image.Gray[start + offsets[i]];
                    sum += pixel;
                    sumSquares += pixel * pixel;
                    dot += pixel * gray[i];
                }
                var denominator = sumSquares - (double) sum * sum / gray.Length;
                // The denominator is n times the pixel variance, so a variance of 16 or less
                // (standard deviation of at most 4 gray levels) scores 0. This rejects flat
                // patches whose correlation would be unstable.
                return denominator <= gray.Length * 16 ? 0 : dot / Math.Sqrt(denominator);
            }
        }
        struct Candidate {
            internal int X;
            internal int Y;
            internal double Score;
        }
        readonly HeaderTemplate[] headers;

        /// <summary>
        /// Loads the currency, white and unique header pairs, plus a fourth template that reuses
        /// the unique right image with its own left image. Every image file is opened here, so a
        /// missing file throws.
        /// </summary>
        internal TooltipLocator(string root) {
            var directory = Path.Combine(root, "Ritual", "Tooltip");
            var normalCurrency = Group(directory, "currency", false);
            var normalWhite = Group(directory, "white", false);
            var normalUnique = Group(directory, "unique", true);
            headers = new[] {
                normalCurrency,
                normalWhite,
                normalUnique,
                new HeaderTemplate { Left = Image(directory, "unique-vaal-left"), Right = normalUnique.Right, Unique = true, Density = 2 }
            };
        }

        static HeaderTemplate Group(string directory, string name, bool unique) {
            return new HeaderTemplate {
                Left = Image(directory, name + "-left"),
                Right = Image(directory, name + "-right"),
                Unique = unique
            };
        }
        static HeaderImage Image(string directory, string name) {
            var path = Path.Combine(directory, "tooltip-header-" + name + ".png");
            // Only the path and size are kept; TemplateMatcher reopens the file for each scale it
            // builds.
            using (Bitmap raw = new Bitmap(path)) return new HeaderImage { Path = path, Width = raw.Width, Height = raw.Height };
        }
        /// <summary>
        /// Weights 77, 150 and 29 sum to 256, so after the shift white maps to 255. Blue is read
        /// from the low byte.
        /// </summary>
        static int Luminance(uint bgra) { return (((int) bgra >> 16 & 255) * 77 + ((int) bgra >> 8 & 255) * 150 + ((int) bgra & 255) * 29) >> 8; }

        /// <summary>
        /// screenRatio scales 1440-high coordinates to the bitmap height; a 2160-high bitmap with
        /// pixelRatio 1 gives 1.5. uiRatio comes from the layout, is tried first only when it
        /// differs from screenRatio by more than 8%, and is dropped if it finds nothing.
        /// </summary>
        internal Rectangle FindTooltip(Bitmap bitmap, Rectangle cell, double pixelRatio, double layoutRatio, out bool unique) {
            var screenRatio = bitmap.Height / 1440.0 * pixelRatio;
            var uiRatio = layoutRatio * LayoutScale.Reference.Height / 1440.0 * pixelRatio;
            if (uiRatio > 0 && Math.Abs(uiRatio / screenRatio - 1) > 0.08) {
                var detected = Find(bitmap, cell, uiRatio, out unique);
                if (!detected.IsEmpty) return detected;
            }
            return Find(bitmap, cell, screenRatio, out unique);
        }
        Rectangle Find(Bitmap bitmap, Rectangle cell, double ratio, out bool unique) {
            unique = false;
            // At ratio 1.5, the search area reaches 1080 pixels to each side, 1380 above and 255
            // below the cell before clipping.
            var left = (int) Math.Ceiling(720 * ratio);
            var above = (int) Math.Ceiling(920 * ratio);
            var area = Rectangle.FromLTRB(cell.Left - left, cell.Top - above, cell.Right + left, cell.Bottom + (int) (170 * ratio));
            area.Intersect(new Rectangle(Point.Empty, bitmap.Size));
            if (area.Width < 32 || area.Height < 32) return Rectangle.Empty;
            var image = new GrayImage(bitmap, area);
            // Shifts the cell into crop coordinates for Match; the result is shifted back by
            // area.Location.
            cell.Offset(-area.X, -area.Y);
            // Variants run in the order 1, 0.9, 1.1, and the first non-null match is returned
            // rather than the best across variants.
            foreach (var variant in new[] { 1.0, .9, 1.1 }) {
                var match = Match(image, cell, ratio * variant);
                if (match == null) continue;
                unique = match.Unique;
                var result = match.Area;
                result.Offset(area.Location);
                return result;
            }
            return Rectangle.Empty;
        }
        TooltipMatch Match(GrayImage image, Rectangle cell, double ratio) {
            TooltipMatch best = null;
            // Counts 8-pixel columns, rounding up (width 1000 gives 125); the coarse grid keeps
            // one best candidate per 8×8 block.
            var stride = (image.Width + 8 - 1) / 8;
            foreach (var header in headers) {
                var left = new TemplateMatcher(header.Left, .9 * ratio / header.Density, image.Width);
                var right = new TemplateMatcher(header.Right, .9 * ratio, image.Width);
                // Header tops are searched no lower than 38·ratio below the cell's bottom.
                var maxY = Math.Min(image.Height - left.Height, cell.Bottom + (int) (38 * ratio));
                if (maxY < 0) continue;
                var coarse = new Candidate[(maxY / 8 + 1) * stride];
                // Steps by 2 in both axes; only left scores of at least .26 become candidates.
                for (var y = 0; y <= maxY; y += 2)
                    for (var x = 0; x <= image.Width - left.Width - right.Width; x += 2) {
                        var score = left.Score(image, x, y);
                        if (score < .26) continue;
                        var cellIndex = y / 8 * stride + x / 8;
                        if (score > coarse[cellIndex].Score) coarse[cellIndex] = new Candidate { X = x, Y = y, Score = score };
                    }
                var points = new List<Point>();
                // Seeds are taken best first. A seed within 4 pixels of a kept point is skipped,
                // and each accepted seed is refined over a 5×5 neighbourhood.
                foreach (var seed in coarse.Where(v => v.Score > 0).OrderByDescending(v => v.Score)) {
                    if (points.Count == 14) break;
                    if (points.Any(v => Math.Abs(v.X - seed.X) <= 4 && Math.Abs(v.Y - seed.Y) <= 4)) continue;
                    var point = new Point(seed.X, seed.Y);
                    var leftScore = 0.0;
                    for (var y = seed.Y - 2; y <= seed.Y + 2; y++)
                        for (var x = seed.X - 2; x <= seed.X + 2; x++) {
                            var score = left.Score(image, x, y);
                            if (score <= leftScore) continue;
                            leftScore = score;
                            point = new Point(x, y);
                        }
                    points.Add(point);
                    // The refined point already counts toward the limit of 14 and toward
                    // suppression, even when it fails CapThreshold.
                    if (leftScore < CapThreshold) continue;
                    // The right edge is searched between max(left.Width, 130·ratio) and 730·ratio
                    // right of the left edge, within ±2 rows.
                    var rightStart = point.X + Math.Max(left.Width, (int) (130 * ratio));
                    var rightEnd = Math.Min(image.Width - right.Width, point.X + (int) (730 * ratio));
                    var rightX = -1;
                    var rightScore = 0.0;
                    for (var x = rightStart; x <= rightEnd; x++)
                        for (var y = point.Y - 2; y <= point.Y + 2; y++) {
                            var score = right.Score(image, x, y);
                            // After the first hit, a higher score replaces it only within 6
                            // pixels, so the match stays in the first cluster of hits.
                            if (score >= CapThreshold && score > rightScore && (rightX < 0 || x - rightX <= 6)) { rightX = x; rightScore = score; }
                        }
                    if (rightX < 0) continue;
                    var pad = (int) Math.Round(42 * ratio);
                    // Trims 42·ratio from both outer edges. The height is 79·ratio for unique
                    // headers and 47·ratio otherwise.
                    var area = Rectangle.FromLTRB(point.X + pad, point.Y, rightX + right.Width - pad, Math.Min(image.Height, point.Y + (int) Math.Round((header.Unique ? 79 : 47) * ratio)));
                    if (area.Width < 24 || area.Height < SampleRows) continue;
                    // Horizontal distance between the header span and the cell, or 0 when they
                    // overlap.
                    var gap = Math.Max(0, Math.Max(point.X - cell.Right, cell.Left - (rightX + right.Width)));
                    if (gap > 160 * ratio) continue;
                    // For example, scores .9 and .8 with a gap of 95 at ratio 1 give .85 − 95/950
                    // = .75.
                    var combinedScore = (leftScore + rightScore) / 2 - gap / Math.Max(1, ratio * 950);
                    if (best == null || combinedScore > best.Score) best = new TooltipMatch { Area = area, Unique = header.Unique, Score = combinedScore };
                }
            }
            return best;
        }
    }
}
