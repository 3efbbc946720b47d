/*
 * Finds a panel header in a screenshot by resampling the capture to a 1080-pixel-high UI space and
 * correlating small grayscale templates cut from image files loaded at construction.
 * ResolutionScale gives the factor that maps UI coordinates to screenshot pixels, and Pixels
 * applies it, turning a UI-space rectangle into luma bytes or a binary color mask. ContainsHeader
 * is a quick presence test on the top corners, while FindHeaderBounds returns a 369x249 UI-space
 * rectangle from a hint or a full scan. The row, sample and cell helpers then read content at
 * fixed offsets from that rectangle, and IsSimilarBitmap compares two row samples. ItemEntry and
 * OverlayState hold results.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using App.Vision;

namespace Automation
{
    internal sealed class AtlasDetector
    {
        /// <summary>
        /// Header width in UI pixels; FindHeaderBounds also requires a hint window at least this
        /// wide before searching it.
        /// </summary>
        private const int HeaderWidth = 369;
        /// <summary>
        /// Distance from the left-panel template origin to the right-panel template origin, so both
        /// halves of the header are scored for one candidate position.
        /// </summary>
        private const int RightOffset = 318;
        private readonly TemplateMatcher info;
        private readonly TemplateMatcher points;
        private readonly TemplateMatcher pointsOnly;
        private readonly TemplateMatcher pointsEdge;
        private readonly TemplateMatcher left;
        private readonly TemplateMatcher right;

        internal AtlasDetector(string directory = null)
        {
            string dir = directory ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Expedition");
            using (Bitmap icons = new Bitmap(Path.Combine(dir, "atlas-icons.png")))
            {
                info = new TemplateMatcher(icons, new Rectangle(1, 2, 34, 34));
                points = new TemplateMatcher(icons, new Rectangle(46, 2, 34, 34));
                // Offsets (46, 0) make sample coordinates relative to the points icon's 34-pixel
                // box rather than the sheet, so a match origin is that box's own corner.
                pointsOnly = new TemplateMatcher(icons, new Rectangle(52, 5, 24, 28), 3, 46, 0);
                // Offsets equal the rectangle's corner, so samples start at (0, 0); step 2 samples
                // this narrow strip more densely than the default 3.
                pointsEdge = new TemplateMatcher(icons, new Rectangle(62, 9, 15, 24), 2, 62, 9);
            }
            using (Bitmap lp = new Bitmap(Path.Combine(dir, "atlas-panel-left.png")))
            {
                left = new TemplateMatcher(lp, new Rectangle(8, 8, 28, 35));
            }
            using (Bitmap rp = new Bitmap(Path.Combine(dir, "atlas-panel-right.png")))
            {
                right = new TemplateMatcher(rp, new Rectangle(16, 8, 28, 35));
            }
        }

        internal static double ResolutionScale(Size size)
        {
            foreach (int h in new[] { 1080, 1440, 2160 })
            {
                // Heights within h/45 of a standard size snap to it: a 1426-pixel capture is 14
                // from 1440, inside the tolerance of 32, and gives exactly 1.333…; other heights
                // scale proportionally.
                if (Math.Abs(size.Height - h) <= h / 45) return h / 1080.0;
            }
            return size.Height / 1080.0;
        }

        internal bool ContainsHeader(Bitmap bitmap)
        {
            double scale = ResolutionScale(bitmap.Size);
            // UI-space dimensions; at scale 2 a 3840x2160 capture becomes 1920x1080.
            int w = (int)Math.Round(bitmap.Width / scale);
            int h = (int)Math.Round(bitmap.Height / scale);
            // Only a corner box of at most 250x95 UI pixels is searched, first at top-left, then
            // at top-right.
            int cameraW = Math.Min(w, 250);
            int cameraH = Math.Min(h, 95);
            Rectangle left = new Rectangle(0, 0, cameraW, cameraH);
            if (Evidence(bitmap, left, scale)) return true;
            return Evidence(bitmap, new Rectangle(w - cameraW, 0, cameraW, cameraH), scale);
        }

        /// <summary>
        /// Any one of three tests suffices: the info icon (score at least .76) with the points icon
        /// within ±2 columns and ±1 row of the same origin (.80), the points icon alone at .91, or
        /// its edge strip within the first 60 columns at .93.
        /// </summary>
        private bool Evidence(Bitmap bitmap, Rectangle region, double scale)
        {
            byte[] gray = Pixels(bitmap, region, scale);
            // Limits keep every sample inside the region: points samples reach 79 columns and 35
            // rows past the origin, plus the nudge of up to 2 and 1.
            for (int y = 0; y < region.Height - 37; y++)
            {
                for (int x = 0; x < region.Width - 81; x++)
                {
                    if (info.MatchScore(gray, region.Width, x, y) < .76) continue;
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        for (int dx = -2; dx <= 2; dx++)
                        {
                            // Negative nudges are skipped at the top and left edges because
                            // MatchScore indexes the buffer without bounds checks.
                            if (y + dy >= 0 && x + dx >= 0 && points.MatchScore(gray, region.Width, x + dx, y + dy) >= .80) return true;
                        }
                    }
                }
            }
            for (int y = 0; y < region.Height - 35; y++)
            {
                for (int x = 0; x < region.Width - 34; x++)
                {
                    if (pointsOnly.MatchScore(gray, region.Width, x, y) >= .91) return true;
                }
            }
            for (int y = 0; y < region.Height - 24; y++)
            {
                for (int x = 0; x < 60 && x + 15 <= region.Width; x++)
                {
                    if (pointsEdge.MatchScore(gray, region.Width, x, y) >= .93) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Works in UI coordinates; returns Rectangle.Empty unless the hint window or, when
        /// fullScan is set, the whole image yields a fit whose 249-pixel body fits inside the UI
        /// height.
        /// </summary>
        internal Rectangle FindHeaderBounds(Bitmap bitmap, Rectangle buttonHint, bool fullScan)
        {
            double scale = ResolutionScale(bitmap.Size);
            var uiSize = new Size((int)Math.Round(bitmap.Width / scale), (int)Math.Round(bitmap.Height / scale));
            if (!buttonHint.IsEmpty)
            {
                // The window is the hint grown 4 pixels up and left to 377x54, which leaves the
                // 369x46 header strip 8 pixels of play each way. It is clipped to the UI area.
                Rectangle local = Rectangle.Intersect(new Rectangle(buttonHint.X - 4, buttonHint.Y - 4, 377, 54), new Rectangle(0, 0, uiSize.Width, uiSize.Height));
                if (local.Width >= HeaderWidth && local.Height >= 46)
                {
                    Point hit;
                    // Step 1 suits the small window; the full scan below steps by 2, visiting a
                    // quarter of the positions, and leans on Fit's ±1 refinement to recover exact
                    // placement.
                    if (Fit(Pixels(bitmap, local, scale), local.Size, 1, out hit) && local.Y + hit.Y + 249 <= uiSize.Height)
                        return new Rectangle(local.X + hit.X, local.Y + hit.Y, HeaderWidth, 249);
                }
            }
            if (!fullScan) return Rectangle.Empty;
            Rectangle full = new Rectangle(0, 0, uiSize.Width, uiSize.Height);
            Point p;
            return Fit(Pixels(bitmap, full, scale), full.Size, 2, out p) && p.Y + 249 <= uiSize.Height
                ? new Rectangle(p.X, p.Y, HeaderWidth, 249) : Rectangle.Empty;
        }

        /// <summary>
        /// A coarse pass accepts a position when both halves score at least .70 and sum to 1.54. It
        /// then rescans the 3x3 neighborhood with stricter limits (.77 left, .81 right, sum 1.66)
        /// and keeps the best sum overall. Any accepted sum is at least 1.66, so best &gt; 0 means
        /// a hit.
        /// </summary>
        private bool Fit(byte[] image, Size size, int step, out Point hit)
        {
            hit = Point.Empty;
            double best = 0;
            for (int y = 0; y <= size.Height - 46; y += step)
            {
                for (int x = 0; x <= size.Width - HeaderWidth; x += step)
                {
                    double l = left.MatchScore(image, size.Width, x, y);
                    if (l < .70) continue;
                    double r = right.MatchScore(image, size.Width, x + RightOffset, y);
                    if (r < .70 || l + r < 1.54) continue;
                    // The neighborhood is clamped to valid origins so the right template at +318
                    // and the 46-row height stay in bounds.
                    for (int yy = Math.Max(0, y - 1); yy <= Math.Min(size.Height - 46, y + 1); yy++)
                    for (int xx = Math.Max(0, x - 1); xx <= Math.Min(size.Width - HeaderWidth, x + 1); xx++)
                    {
                        l = left.MatchScore(image, size.Width, xx, yy);
                        r = right.MatchScore(image, size.Width, xx + RightOffset, yy);
                        if (l >= .77 && r >= .81 && l + r >= 1.66 && l + r > best)
                        {
                            best = l + r;
                            hit = new Point(xx, yy);
                        }
                    }
                }
            }
            return best > 0;
        }

        internal static Rectangle GetRowBounds(Rectangle panel, int index)
        {
            // Rows are 31 pixels tall on a 41-pixel pitch starting 128 below the panel top, so
            // index 2 starts at Y + 210.
            return new Rectangle(panel.X + 49, panel.Y + 128 + 41 * index, 270, 31);
        }
        /// <summary>
        /// Each edge is rounded separately, so a width can differ by one from Width*scale; (10, 10,
        /// 20, 20) at 1.5 gives (15, 15, 30, 30).
        /// </summary>
        internal static Rectangle ScaleRectangle(Rectangle rect, double scale)
        {
            return Rectangle.FromLTRB((int)Math.Round(rect.Left * scale), (int)Math.Round(rect.Top * scale),
                (int)Math.Round(rect.Right * scale), (int)Math.Round(rect.Bottom * scale));
        }

        internal static byte[][] ExtractRowSamples(Bitmap bitmap, Rectangle row)
        {
            double scale = ResolutionScale(bitmap.Size);
            // The given rectangle is used as a panel origin with GetRowBounds' offsets; 113 lines
            // cover three rows at 41-pixel pitch (82 + 31).
            Rectangle tracking = new Rectangle(row.X + 49, row.Y + 128, 270, 113);
            byte[] gray = Pixels(bitmap, tracking, scale);
            byte[][] profiles = new byte[3][];
            for (int i = 0; i < profiles.Length; i++)
            {
                profiles[i] = new byte[270 * 31];
                // Row i starts 41*i lines into the buffer, so each copy takes that row's 31 lines
                // and skips the 10-line gap.
                Array.Copy(gray, 270 * 41 * i, profiles[i], 0, profiles[i].Length);
            }
            return profiles;
        }

        internal static HashSet<Point> CollectFilledCells(Bitmap bitmap, Rectangle panel)
        {
            double scale = ResolutionScale(bitmap.Size);
            // Floor keeps the clip area, scaled back by the factor, from exceeding the capture's
            // pixel size.
            var uiSize = new Rectangle(0, 0, (int)Math.Floor(bitmap.Width / scale), (int)Math.Floor(bitmap.Height / scale));
            var runes = new HashSet<Point>();
            // There are two 180x460 strips, one ending 10 pixels left of the panel and one
            // starting 10 pixels right of it, both beginning 80 pixels above its top.
            foreach (int x in new[] { panel.Left - 10 - 180, panel.Right + 10 })
            {
                Rectangle region = Rectangle.Intersect(new Rectangle(x, panel.Top - 80, 180, 460), uiSize);
                if (region.Width < 8 || region.Height < 8) continue;
                byte[] mask = Pixels(bitmap, region, scale, true);
                for (int y = 0; y < region.Height; y++)
                {
                    for (int cx = 0; cx < region.Width; cx++)
                    {
                        if (mask[y * region.Width + cx] != 0)
                            runes.Add(new Point((region.X + cx - panel.X + 180 + 10) / 8, (region.Y + y - panel.Y + 80) / 8));
                    }
                }
            }
            return runes;
        }

        /// <summary>
        /// A null input gives false. Otherwise two profiles match when at most 45 binarized pixels
        /// differ, either aligned or after a one-pixel shift in any direction.
        /// </summary>
        internal static bool IsSimilarBitmap(byte[] left, byte[] right)
        {
            if (left == null || right == null) return false;
            if (Blocks(left, right, 0, 0) <= 45) return true;
            for (int dy = -1; dy <= 1; dy++)
            for (int dx = -1; dx <= 1; dx++)
            if ((dx != 0 || dy != 0) && Blocks(left, right, dx, dy) <= 45) return true;
            return false;
        }
        private static int Blocks(byte[] left, byte[] right, int dx, int dy)
        {
            int changed = 0;
            // Only the interior rows 2–26 and columns 20–249 are compared, so a ±1 shift stays
            // inside the 270x31 profile.
            for (int y = 2; y < 27; y++)
            for (int x = 20; x < 250; x++)
            {
                int i = y * 270 + x;
                // Pixels below 80 count as dark. Counting stops once it passes 45 and returns 46,
                // since the caller only tests that limit.
                if (left[i] < 80 != right[i + dy * 270 + dx] < 80 && ++changed > 45) return changed;
            }
            return changed;
        }

        /// <summary>
        /// Resamples the screenshot area uiRegion*scale into a bitmap of uiRegion's own size. It
        /// returns one byte per pixel in row-major order: luma, or 1/0 for the color mask.
        /// </summary>
        private static byte[] Pixels(Bitmap bitmap, Rectangle uiRegion, double scale, bool runeMask = false)
        {
            using (Bitmap normalized = new Bitmap(uiRegion.Width, uiRegion.Height, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(normalized))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.Half;
                    g.DrawImage(bitmap, new Rectangle(Point.Empty, normalized.Size),
                        new RectangleF((float)(uiRegion.X * scale), (float)(uiRegion.Y * scale), (float)(uiRegion.Width * scale), (float)(uiRegion.Height * scale)),
                        GraphicsUnit.Pixel);
                }
                BitmapData data = normalized.LockBits(new Rectangle(Point.Empty, normalized.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try
                {
                    byte[] row = new byte[uiRegion.Width * 4]; byte[] gray = new byte[uiRegion.Width * uiRegion.Height];
                    for (int y = 0; y < uiRegion.Height; y++)
                    {
                        // Rows are copied one at a time because Stride can include padding beyond
                        // Width*4 bytes.
                        Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                        for (int x = 0; x < uiRegion.Width; x++)
                        {
                            // Format32bppArgb pixels lie in memory as B, G, R, A.
                            int p = x * 4; int b = row[p], gc = row[p + 1], r = row[p + 2];
                            // The luma weights 77+150+29 sum to 256, so the shift yields 0..255.
                            // The mask keeps pixels with red at least 160, green at least 117, red
                            // above green by 10 to 75, and green above blue by at least 31.
                            gray[y * uiRegion.Width + x] = runeMask
                                ? (byte)((r >= 160 && gc >= 117 && r - gc >= 10 && r - gc <= 75 && gc - b >= 31) ? 1 : 0)
                                : (byte)((77 * r + 150 * gc + 29 * b) >> 8);
                        }
                    }
                    return gray;
                }
                finally { normalized.UnlockBits(data); }
            }
        }
        /// <summary>
        /// Sparse normalized cross-correlation: the template keeps every step-th pixel,
        /// mean-centered, and MatchScore returns the Pearson correlation against the same positions
        /// in an image, from -1 to 1.
        /// </summary>
        private sealed class TemplateMatcher
        {
            private readonly int[] xs, ys;
            private readonly double[] values;
            private readonly double energy;
            private readonly int darkX, darkY, lightX, lightY;
            /// <summary>
            /// Positions are stored minus (dx, dy), so origin (ox, oy) reads image pixel (ox + x -
            /// dx, oy + y - dy).
            /// </summary>
            internal TemplateMatcher(Bitmap bitmap, Rectangle rect, int step = 3, int dx = 0, int dy = 0)
            {
                List<int> X = new List<int>(), Y = new List<int>(); List<double> scalarValues = new List<double>();
                double sum = 0; double darkest = 256; double brightest = -1;
                for (int y = rect.Top; y < rect.Bottom; y += step)
                for (int x = rect.Left; x < rect.Right; x += step)
                {
                    Color c = bitmap.GetPixel(x, y);
                    int value = (77 * c.R + 150 * c.G + 29 * c.B) >> 8;
                    X.Add(x - dx); Y.Add(y - dy); scalarValues.Add(value); sum += value;
                    // Strict comparisons keep the first darkest and brightest samples, which
                    // MatchScore uses as a cheap contrast gate.
                    if (value < darkest) { darkest = value; darkX = x - dx; darkY = y - dy; }
                    if (value > brightest) { brightest = value; lightX = x - dx; lightY = y - dy; }
                }
                xs = X.ToArray(); ys = Y.ToArray(); values = scalarValues.ToArray();
                double mean = sum / values.Length;
                // After centering, energy is the template's sum of squared deviations.
                for (int i = 0; i < values.Length; i++) { values[i] -= mean; energy += values[i] * values[i]; }
            }
            internal double MatchScore(byte[] image, int width, int ox, int oy)
            {
                // Returns 0 without correlating when the image under the template's brightest
                // sample is less than 17 levels above the image under its darkest sample.
                if (image[(oy + lightY) * width + ox + lightX] - image[(oy + darkY) * width + ox + darkX] < 17) return 0;
                double sum = 0, energy = 0, dot = 0;
                for (int i = 0; i < values.Length; i++)
                {
                    double value = image[(oy + ys[i]) * width + ox + xs[i]];
                    sum += value; energy += value * value; dot += value * values[i];
                }
                // denom is the image samples' sum of squared deviations. Because the template
                // values sum to zero, dot equals the covariance sum, so the ratio is a
                // correlation; a flat image patch scores 0.
                double denom = energy - sum * sum / values.Length;
                return denom > 0 ? dot / Math.Sqrt(denom * this.energy) : 0;
            }
        }
    }

    /// <summary>
    /// Plain mutable record with public fields and no behavior.
    /// </summary>
    internal sealed class ItemEntry
    {
        public string Name, QuoteName;
        public bool Unpriced, Verified;
        public int Quantity;
        public Rectangle Bounds;
    }
    /// <summary>
    /// Rows and Runes are readonly references created once, so callers fill and clear them in place
    /// rather than replacing them.
    /// </summary>
    internal sealed class OverlayState
    {
        public Rectangle Panel;
        public double UiScale;
        public string Diagnostic, Language;
        public readonly List<ItemEntry> Rows = new List<ItemEntry>();
        public readonly List<RumourRegion> Runes = new List<RumourRegion>();
    }
}
