/*
 * Builds and trims 256-entry visibility masks over a 16×16 sampling grid, where index
 * row*16+column addresses each cell. BuildCellMask marks cells visible from averaged RGB samples
 * and fixed border shapes, then passes the mask through ApplyPointMask, which ANDs it with a
 * clearance mask from GridRecognizer. MaskOverlappingCells clears cells touching an exclusion
 * rectangle, and FindLargestGroup resamples an image onto a 288×288 canvas to pick the largest
 * point group.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Widgets;

namespace App.Vision
{
    internal static class ImageMasks
    {
        internal static bool[] MaskOverlappingCells(bool[] mask, Rectangle area, Rectangle exclusion)
        {
            // An empty exclusion returns the caller's own array rather than a copy.
            if (exclusion.IsEmpty)
                return mask;
            // Grows the exclusion by 2 pixels on every side so cells that only touch its border
            // are cleared too; exclusion is a struct parameter, so the caller's rectangle is
            // unchanged.
            exclusion.Inflate(2, 2);
            var result = (bool[])mask.Clone();
            // Each cell spans area.Width/16 by area.Height/16 in floats; e.g. an area 160 wide
            // gives 10-pixel columns, so column 3 covers Left+30 to Left+40.
            for (int row = 0; row < 16; row++)
                for (int column = 0; column < 16; column++)
                    if (RectangleF.FromLTRB(area.Left + column * area.Width / 16f, area.Top + row * area.Height / 16f, area.Left + (column + 1) * area.Width / 16f, area.Top + (row + 1) * area.Height / 16f).IntersectsWith(exclusion))
                        result[row * 16 + column] = false;
            return result;
        }

        internal static bool[] ApplyPointMask(bool[] mask, List<Point> points, int width, int height, int column, int row)
        {
            // The clearance mask must share the same 256-cell layout, because the next line
            // combines the two index by index.
            var clear = GridRecognizer.BuildClearanceMask(points, width, height, column, row, 0, 0, 12);
            return mask.Select((bool visible, int index) => visible && clear[index]).ToArray();
        }

        internal static List<Point> FindLargestGroup(Bitmap image, int width, int height)
        {
            using (var canvas = RitualMatcher.ToCanvas(image))
            {
                // Interleaved RGB and mean brightness for every canvas pixel, laid out with a row
                // stride of 288 as passed to BuildSocketPatterns.
                var rgb = new byte[288 * 288 * 3];
                var brightness = new float[288 * 288];
                for (int y = 0; y < 288; y++)
                    for (int x = 0; x < 288; x++)
                    {
                        var color = canvas.GetPixel(x, y);
                        int index = y * 288 + x;
                        rgb[index * 3] = color.R;
                        rgb[index * 3 + 1] = color.G;
                        rgb[index * 3 + 2] = color.B;
                        brightness[index] = (color.R + color.G + color.B) / 3f;
                    }
                // Keeps the group with the most points; on ties the earliest wins because
                // OrderByDescending is stable.
                return GridRecognizer.BuildSocketPatterns(rgb, brightness, 288, 0, 0, width, height).OrderByDescending((List<Point> group) => group.Count).First();
            }
        }

        internal static bool[] BuildCellMask(float[] pixels, int width, int height, List<Point> points)
        {
            var mask = new bool[256];
            for (int row = 0; row < 16; row++)
                for (int column = 0; column < 16; column++)
                {
                    int index = row * 16 + column;
                    // pixels holds three channel means per cell at index*3. A cell stays visible
                    // only off the outer ring, with rows 14 and 15 excluded, outside the top-left
                    // 4×4 block and the region beyond column 10 and row 10, and when its brightest
                    // channel exceeds 18.
                    bool visible = column > 0 && column < 15 && row > 0 && row < 14 && (column >= 4 || row >= 4) && (column <= 10 || row <= 10) && Math.Max(pixels[index * 3], Math.Max(pixels[index * 3 + 1], pixels[index * 3 + 2])) > 18;
                    if (column >= Math.Floor(5.5 / width) && column <= Math.Ceiling(11.0 / width) && row >= Math.Floor(11.0 / height) && row <= Math.Ceiling(16.0 / height))
                    {
                        visible = false;
                    }
                    mask[index] = visible;
                }

            return ApplyPointMask(mask, points, width, height, 0, 0);
        }
    }
}
