/*
 * Finds ritual items in a stash screenshot from coloured frames around their cells and a small
 * badge pattern near a cell's bottom-right corner. EdgeMatches tests whether a band along one cell
 * edge is mostly gold, red or blue, and the two HasFrame overloads combine four such edge tests
 * with different strictness. FindBadgeLocation thresholds warm pixels into per-row bitmasks and
 * slides the badgeRows pattern over them, scoring the overlap as a Dice coefficient.
 * FindRitualCells walks the 12×10 grid, trying footprints up to 2×4 at each uncovered cell, and
 * LooksLikeNeutralPanel tests whether an area is dim, grey and frameless.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Widgets;

namespace App.Vision
{
    internal static class RitualScanner
    {
        /// <summary>
        /// Each entry is one row of the pattern as a bitmask, where bit x set means column x
        /// belongs to it; the array length is also the pattern's width and height.
        /// </summary>
        private static readonly int[] badgeRows = new[] {
            0, 1920, 3456, 15424, 60824, 112444, 111484, 210902,
            222322, 161906, 159762, 155698, 221298, 223798,
            124436, 50456, 25136, 12384, 0
        };

        /// <summary>
        /// Total set bits in the pattern, used as the candidate floor and in the score denominator.
        /// </summary>
        private static readonly int badgePixels = badgeRows.Select(CountBits).Sum();

        private enum ColorKind
        {
            Gold,
            Red,
            Blue
        }

        /// <summary>
        /// value &amp;= value - 1 clears the lowest set bit, so the loop runs once per set bit;
        /// e.g. 12 (binary 1100) takes two steps.
        /// </summary>
        private static int CountBits(int value)
        {
            int count = 0;
            for (; value != 0; value &= value - 1)
            {
                count++;
            }
            return count;
        }

        internal static bool HasRitualBadge(Bitmap image, Rectangle cell)
        {
            // Cells smaller than 16 pixels in either direction are never reported.
            if (cell.Width < 16 || cell.Height < 16)
                return false;
            // A framed cell counts without a badge, while an unframed cell needs one.
            if (!HasAnyFrame(image, cell))
                return !FindBadgeLocation(image, cell).IsEmpty;
            return true;
        }

        internal static List<Rectangle> FindRitualCells(Bitmap image, bool requireBadge = false)
        {
            var cells = new List<Rectangle>();
            // Badge results are memoised per footprint's bottom-right grid cell, because
            // FindBadgeLocation reads only the cell's Right and Bottom edges.
            var badgeCache = new bool?[12, 10];
            for (int y = 0; y < 10; y++)
                for (int x = 0; x < 12; x++)
                    if (!cells.Any((Rectangle cell) => cell.Contains(OmenScanner.GridCellBounds(x, y).Location)))
                    {
                        var found = Rectangle.Empty;
                        // Heights form the outer loop and widths the inner one, so the shortest
                        // matching footprint wins, and the search ends once one is found.
                        for (int height = 1; height <= 4 && y + height <= 10 && found.IsEmpty; height++)
                            for (int width = 1; width <= 2 && x + width <= 12; width++)
                            {
                                var item = StashDetector.GetCellBounds(image.Size, 12, x, y, width, height);
                                if (cells.Any((Rectangle cell) => cell.IntersectsWith(item)))
                                    continue;
                                // Without requireBadge, a full gold frame with both horizontal
                                // edges is enough on its own.
                                if (!requireBadge && HasFrame(image, item, ColorKind.Gold, false))
                                {
                                    found = item;
                                    break;
                                }
                                // A looser frame in any colour, needing only one horizontal edge,
                                // qualifies only together with a badge.
                                if (HasFrame(image, item, ColorKind.Gold, true) || HasFrame(image, item, ColorKind.Red, true) || HasFrame(image, item, ColorKind.Blue, true))
                                {
                                    int column = x + width - 1;
                                    int row = y + height - 1;
                                    if (!badgeCache[column, row].HasValue)
                                        badgeCache[column, row] = !FindBadgeLocation(image, item).IsEmpty;
                                    if (badgeCache[column, row].Value)
                                    {
                                        found = item;
                                        break;
                                    }
                                }
                            }
                        if (!found.IsEmpty)
                        {
                            cells.Add(found);
                        }
                    }
            return cells;
        }

        private static bool HasFrame(Bitmap image, Rectangle cell, ColorKind kind, bool eitherHorizontal)
        {
            bool top = EdgeMatches(image, cell, kind, true, false);
            bool bottom = EdgeMatches(image, cell, kind, true, true);
            // Strict mode needs both horizontal edges and loose mode either one; both vertical
            // edges are required in each mode.
            return (eitherHorizontal ? top || bottom : top && bottom) && EdgeMatches(image, cell, kind, false, false) && EdgeMatches(image, cell, kind, false, true);
        }

        private static bool HasAnyFrame(Bitmap image, Rectangle cell) =>
            HasFrame(image, cell, ColorKind.Gold) || HasFrame(image, cell, ColorKind.Red) || HasFrame(image, cell, ColorKind.Blue);

        internal static Rectangle FindBadgeLocation(Bitmap image, Rectangle cell)
        {
            var badgeLength = badgeRows.Length;
            // The window starts 25 pixels up and left of the bottom-right corner and is 8 pixels
            // larger than the pattern, so the pattern can take 9 positions on each axis; it is
            // clipped to the image.
            var badgeRect = new Rectangle(cell.Right - 25, cell.Bottom - 25, badgeLength + 8, badgeLength + 8);
            badgeRect.Intersect(new Rectangle(Point.Empty, image.Size));
            if (badgeRect.Width < badgeLength || badgeRect.Height < badgeLength)
                return Rectangle.Empty;

            PixelBuffer source = new PixelBuffer(image, badgeRect);
            var rows = new int[badgeRect.Height];
            int candidates = 0;
            for (int y = 0; y < badgeRect.Height; y++)
                for (int x = 0; x < badgeRect.Width; x++)
                {
                    Color color = source.GetColor(x, y);
                    // Warm pixels only: strong red and green, red at least green, and green
                    // exceeding blue by 35 or more.
                    if (color.R >= 145 && color.G >= 110 &&
                        color.R >= color.G && color.G >= color.B + 35)
                    {
                        // Bit x of rows[y] marks a candidate; the window is at most 27 pixels
                        // wide, so it fits in an int.
                        rows[y] |= 1 << x;
                        candidates++;
                    }
                }

            // Returns early when the candidate count is below half the pattern's pixel count.
            if (candidates * 2 < badgePixels)
                return Rectangle.Empty;

            var result = Rectangle.Empty;
            // Only scores above .67 are reported, and the highest wins, with the first position
            // kept on ties.
            double best = 0.67;
            var mask = (1 << badgeLength) - 1;
            for (int top = 0; top <= badgeRect.Height - badgeLength; top++)
                for (int left = 0; left <= badgeRect.Width - badgeLength; left++)
                {
                    int foreground = 0;
                    int matches = 0;
                    for (int row = 0; row < badgeLength; row++)
                    {
                        int pattern = (rows[top + row] >> left) & mask;
                        foreground += CountBits(pattern);
                        matches += CountBits(pattern & badgeRows[row]);
                    }
                    // Dice score: 2·overlap/(window foreground + pattern pixels); e.g. 40 matches,
                    // 50 foreground and 60 pattern pixels give 80/110 ≈ .73, which passes.
                    double score = 2.0 * matches / (foreground + badgePixels);
                    if (score > best)
                    {
                        result = new Rectangle(badgeRect.X + left, badgeRect.Y + top, badgeLength, badgeLength);
                        best = score;
                    }
                }
            return result;
        }

        private static bool HasFrame(Bitmap image, Rectangle cell, ColorKind kind)
        {
            bool visibleStart = EdgeMatches(image, cell, kind, true, false);
            bool visibleEnd = EdgeMatches(image, cell, kind, true, true);
            if (visibleStart && visibleEnd)
                return true;
            // With only one horizontal edge found, both vertical edges must also match.
            if ((visibleStart || visibleEnd) && EdgeMatches(image, cell, kind, false, false))
                return EdgeMatches(image, cell, kind, false, true);
            return false;
        }

        private static bool EdgeMatches(Bitmap image, Rectangle cell, ColorKind kind, bool horizontal, bool farEdge)
        {
            // The orientation is abstracted so one loop serves all four edges: for vertical edges
            // the along-edge axis is y, and the reads below swap their coordinates.
            int min = horizontal ? cell.Left : cell.Top, max = horizontal ? cell.Right : cell.Bottom;
            int width = horizontal ? image.Width : image.Height, height = horizontal ? image.Height : image.Width;
            int line = horizontal ? farEdge ? cell.Bottom - 1 : cell.Top : farEdge ? cell.Right - 1 : cell.Left;
            // Corners are skipped by an inset of one ninth of the edge length, clamped to 3..8;
            // e.g. a 45-pixel edge gets 5 and a 90-pixel edge gets 8.
            int inset = Math.Min(8, Math.Max(3, (max - min) / 9));
            // Tests the edge line and up to 4 lines inward, succeeding on the first line that
            // passes.
            for (int offset = 0; offset <= 4; offset++)
            {
                int y = line + (farEdge ? -offset : offset);
                if (y < 0 || y >= height)
                    continue;
                int inBand = 0, checks = 0;
                for (int x = Math.Max(0, min + inset); x < Math.Min(width, max - inset); x += 2)
                {
                    Color color = horizontal ? image.GetPixel(x, y) : image.GetPixel(y, x);
                    checks++;
                    switch (kind)
                    {
                        case ColorKind.Gold:
                            if (color.R >= 110 && color.G >= 75 && color.R >= color.G && color.R < color.G * 2.5 && color.B < color.G * 0.68)
                                inBand++;
                            break;
                        case ColorKind.Red:
                            if (color.R >= 80 && color.R >= color.G + 45 && color.R >= color.B + 45)
                                inBand++;
                            break;
                        case ColorKind.Blue:
                            if (color.B >= 95 && color.B >= color.R + 45 && color.B >= color.G + 20)
                                inBand++;
                            break;
                    }
                }
                // A line passes with at least 8 samples (every second pixel) and at least 55% of
                // them in the colour band.
                if (checks >= 8 && inBand >= checks * 0.55)
                    return true;
            }
            return false;
        }

        internal static bool LooksLikeNeutralPanel(Bitmap image, Rectangle area)
        {
            area.Intersect(new Rectangle(Point.Empty, image.Size));
            if (area.Width < 16 || area.Height < 16)
                return false;
            int samples = 0;
            int redGreenEqual = 0;
            int greenBlueEqual = 0;
            double brightnessSum = 0;
            // The horizontal inset is 6% of the area's width, with a minimum of 4 pixels.
            int inset = Math.Max(4, (int)Math.Round(area.Width * 0.06));
            for (int y = area.Top + 4; y < area.Bottom - 10; y += 2)
                for (int x = area.Left + inset; x < area.Right - inset; x += 2)
                {
                    // Skips the 18-pixel top-left and bottom-right corner zones.
                    if (y < area.Top + 18 && x < area.Left + 18)
                        continue;
                    if (y > area.Bottom - 18 && x > area.Right - 18)
                        continue;
                    Color color = image.GetPixel(x, y);
                    int brightest = Math.Max(color.R, Math.Max(color.G, color.B));
                    // Pixels darker than 42 and dim bluish pixels are left out of the statistics.
                    if (brightest < 42)
                        continue;
                    if (color.B > color.R + 12 && color.B > color.G + 8 && brightest < 65)
                        continue;
                    samples++;
                    brightnessSum += brightest;
                    if (Math.Abs(color.R - color.G) <= 2)
                        redGreenEqual++;
                    if (Math.Abs(color.G - color.B) <= 2)
                        greenBlueEqual++;
                }
            // Neutral means at least 4 samples, an average brightest channel below 112, at least
            // 92% of samples with R≈G or G≈B within 2, and no coloured frame.
            return samples >= 4 && brightnessSum / samples < 112 && Math.Max(redGreenEqual, greenBlueEqual) >= samples * 0.92 && !HasAnyFrame(image, area);
        }
    }
}
