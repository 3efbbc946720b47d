/*
 * Finds tooltip headers in a captured screen by comparing sampled pixel colours against templates
 * loaded from JSON. Each template's sample offsets are scaled, and the left-edge samples are
 * tested at every position. For each left hit, a scan to the right looks for the first matching
 * right edge. Hits are scored by mean colour distance, and overlapping hits are thinned to the
 * best one.
 */
namespace Widgets
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Web.Script.Serialization;
    using App.Vision;

    sealed class HeaderLocator
    {
        readonly HeaderTemplate[] templates;
        internal HeaderLocator(string directory)
        {
            // Reads TabletHeaders.json from the given folder once; every Locate call reuses these
            // templates.
            templates = new JavaScriptSerializer().Deserialize<HeaderTemplate[]>(File.ReadAllText(Path.Combine(directory, "TabletHeaders.json")));
        }
        /// <summary>
        /// Tooltip headers at this scale, best first: the left end matched forward, the nearest
        /// right end to its right matched mirrored. Overlapping hits keep only the best.
        /// </summary>
        internal List<ScanCandidate> Locate(PixelBuffer pixels, double scale)
        {
            var hits = new List<KeyValuePair<double, ScanCandidate>>();
            foreach (HeaderTemplate template in templates)
            {
                SamplePoint[] left = ScaleSamples(template.LeftSamples, scale), right = ScaleSamples(template.right, scale);
                int height = ScaleValue(template.height, scale), minimum = ScaleValue(200, scale);
                // reach is one past the largest scaled offset on either axis, so the x and y
                // limits below keep every sample inside the buffer.
                int reach = left.Concat(right).Max(sample => Math.Max(sample.X, sample.Y)) + 1;
                for (int y = 0; y + Math.Max(reach, height) < pixels.Height; y++)
                    for (int x = 0; x + minimum + reach < pixels.Width; x++)
                    {
                        if (!MatchesSamples(pixels, left, x, y, 1)) continue;
                        // The search starts at x plus the scaled 200-pixel minimum width. The
                        // first end whose mirrored samples match is taken, since direction −1
                        // measures their X offsets leftward from end.
                        for (int end = x + minimum; end < pixels.Width; end++)
                            if (MatchesSamples(pixels, right, end, y, -1))
                            {
                                // Lower scores are better: each side's mean distance is taken over
                                // all of its samples, not just the three tested. The rectangle
                                // includes the end column.
                                hits.Add(new KeyValuePair<double, ScanCandidate>(AverageDistance(pixels, left, x, y, 1) + AverageDistance(pixels, right, end, y, -1),
                                    new ScanCandidate(Rectangle.FromLTRB(x, y, end + 1, y + height), scale, template.Rare)));
                                break;
                            }
                    }
            }
            var kept = new List<ScanCandidate>();
            // Sorting by ascending score and then checking for overlap greedily keeps the best hit
            // in each cluster.
            foreach (var hit in hits.OrderBy(hit => hit.Key))
                if (!kept.Any(other => other.Area.IntersectsWith(hit.Value.Area))) kept.Add(hit.Value);
            return kept;
        }
        internal static int ScaleValue(int value, double scale)
        {
            // Rounds and clamps to at least 1, so an offset of 0 becomes 1. For example, 45 at
            // scale 1.5 gives 68, and 200 at 0.25 gives 50.
            return Math.Max(1, (int)Math.Round(value * scale));
        }
        sealed class PointScaler
        {
            internal double scale;

            internal SamplePoint ScalePoint(SamplePoint sample)
            {
                return new SamplePoint { X = ScaleValue(sample.X, scale), Y = ScaleValue(sample.Y, scale), Rgb = sample.Rgb };
            }
        }
        static SamplePoint[] ScaleSamples(SamplePoint[] samples, double scale)
        {
            return samples.Select(new PointScaler { scale = scale }.ScalePoint).ToArray();
        }
        static bool MatchesSamples(PixelBuffer pixels, SamplePoint[] samples, int x, int y, int direction, bool relax = false)
        {
            // Only the first three samples are tested, so each template side needs at least three.
            // Forward matches need all three within distance 45, while mirrored or relaxed ones
            // need two. The summed distance must stay within 115 forward or 145 mirrored.
            int required = direction > 0 && !relax ? 3 : 2;
            int worst = direction > 0 ? 115 : 145;
            int error = 0, misses = 0;
            for (int i = 0; i < 3; i++)
            {
                SamplePoint sample = samples[i];
                int score = ColorDistance(pixels.GetArgb(x + direction * sample.X, y + sample.Y), sample.Rgb);
                if (score <= 45)
                    misses++;
                error += score;
                // Stops as soon as the budget is exceeded or the count plus the remaining samples
                // cannot reach required. A forward first sample at distance 60 fails at once,
                // since 0 + 2 < 3.
                if (error > worst || misses + 2 - i < required) return false;
            }
            return true;
        }
        static double AverageDistance(PixelBuffer pixels, SamplePoint[] samples, int x, int y, int direction)
        {
            int score = 0;
            foreach (var sample in samples)
                score += ColorDistance(pixels.GetArgb(x + direction * sample.X, y + sample.Y), sample.Rgb);
            return score / (double)samples.Length;
        }

        internal static int ColorDistance(uint pixel, int expected)
        {
            // Mean absolute difference of the red, green and blue bytes, ignoring alpha, from 0 to
            // 255; pixel 0xFF102030 against 0x102040 gives 16/3 = 5.
            return (Math.Abs((int)(pixel >> 16 & 255) - (expected >> 16 & 255)) + Math.Abs((int)(pixel >> 8 & 255) - (expected >> 8 & 255)) + Math.Abs((int)(pixel & 255) - (expected & 255))) / 3;
        }

        public sealed class SamplePoint
        {
            public int X { get; set; }
            public int Y { get; set; }
            public int Rgb { get; set; }
        }
        public sealed class HeaderTemplate
        {
            public int height { get; set; }
            public bool Rare { get; set; }
            public SamplePoint[] LeftSamples { get; set; }
            public SamplePoint[] right { get; set; }
        }
    }
}
