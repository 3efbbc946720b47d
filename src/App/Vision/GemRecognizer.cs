/*
 * Identifies uncut gem items in a screenshot by kind and level, using reference samples loaded
 * from GemModels.json. The constructor decodes each 48×48 sample into an icon vector (a colour
 * grid from the upper area) and a glyph vector (bright pixels in a lower band). It also adds
 * down-and-up-scaled copies and synthetic spirit level-5 glyphs, then groups everything per kind.
 * Recognize resizes a cell to 48×48 and picks the kind by icon correlation over shifted crops. It
 * takes the level from the ImageSolver level reader through ResolveMatch, or otherwise from glyph
 * similarity, and caches results by rectangle, flags and a pixel hash. ScanGrid runs Recognize
 * over every stash cell and turns the matches into ItemReading records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Web.Script.Serialization;
using ValueModels;
using Widgets;

namespace App.Vision
{
    internal sealed class GemRecognizer
    {
        /// <summary>
        /// One reference sample; kind, level and rgb come from the JSON, while Icon and Glyph are
        /// computed in the constructor and overwrite whatever was deserialized.
        /// </summary>
        public sealed class GemSample
        {
            public string kind { get; set; }
            public int level { get; set; }
            public string rgb { get; set; }
            public float[] Icon;
            public float[] Glyph;
        }
        /// <summary>
        /// All samples of one kind: Icons holds each distinct icon vector once, and Levels groups
        /// the samples by level for glyph scoring.
        /// </summary>
        private sealed class GemKind
        {
            public string Name;
            public List<float[]> Icons;
            public List<IGrouping<int, GemSample>> Levels;
        }

        /// <summary>
        /// Score and Margin depend on the path that built the match: a 0.4/0.6 blend of icon and
        /// glyph scores, a bare icon score for the fallback, or the level reader's own values from
        /// ResolveMatch.
        /// </summary>
        public sealed class GemMatch
        {
            public string Kind;
            public string Key;
            public int Level;
            public double Score;
            public double Margin;
        }

        /// <summary>
        /// Result may be null, so a cached "nothing here" is also returned without recomputing.
        /// </summary>
        private sealed class CacheEntry
        {
            public ulong Hash;
            public GemMatch Result;
        }

        private readonly List<GemKind> kinds;
        private readonly ImageSolver roman;
        /// <summary>
        /// Kept after grouping because Recognize looks up a skill level-5 glyph here when the
        /// spirit kind has no level 5.
        /// </summary>
        private readonly List<GemSample> samples;
        /// <summary>
        /// Number of samples read from the file, taken before the rescaled and synthetic samples
        /// are appended.
        /// </summary>
        private readonly int nativeSampleCount;
        private readonly Dictionary<string, CacheEntry> cache = new Dictionary<string, CacheEntry>();
        internal Action<string> Diagnostic;

        public GemRecognizer(string dir)
        {
            roman = new ImageSolver(Path.Combine(dir, "GemModels.json"));
            // MaxJsonLength is raised to two million characters because each sample carries a
            // base64 pixel block.
            samples = new JavaScriptSerializer { MaxJsonLength = 2000000 }.Deserialize<List<GemSample>>(File.ReadAllText(Path.Combine(dir, "GemModels.json")));
            nativeSampleCount = samples.Count;
            var rescaled = new List<GemSample>();
            foreach (var sample in samples)
            {
                // The decoded block must hold at least 48*48*3 = 6912 bytes in row-major R,G,B
                // order, or the indexing below runs past its end.
                var rgb = Convert.FromBase64String(sample.rgb);
                var bmp = new Bitmap(48, 48);
                try
                {
                    for (int y = 0; y < 48; y++) for (int x = 0; x < 48; x++)
                    {
                        int i = (y * 48 + x) * 3;
                        bmp.SetPixel(x, y, Color.FromArgb(rgb[i], rgb[i + 1], rgb[i + 2]));
                    }
                    sample.Icon = Icon(bmp);
                    sample.Glyph = Glyph(bmp);
                    // Interface crops smaller than the 48px model are resized back to
                    // the same domain as the dataset, so small backpacks can be scored
                    // directly without interpolating quantized model vectors.
                    foreach (int size in new[] { 24, 26, 32, 36 })
                    {
                        // Shrinking to size and stretching back to 48 gives the same blur a small
                        // on-screen cell gets when Recognize scales it up, e.g. 24→48 doubles each
                        // pixel.
                        using (var small = new Bitmap(size, size))
                        using (var canvas = new Bitmap(48, 48))
                        {
                            using (var g = Graphics.FromImage(small))
                            {
                                g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                                g.DrawImage(bmp, new Rectangle(0, 0, size, size));
                            }
                            using (var g = Graphics.FromImage(canvas))
                            {
                                g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                                g.DrawImage(small, new Rectangle(0, 0, 48, 48));
                            }
                            rescaled.Add(new GemSample { kind = sample.kind, level = sample.level, Icon = Icon(canvas), Glyph = Glyph(canvas) });
                        }
                    }
                }
                finally { bmp.Dispose(); }
                // The base64 text is no longer needed once the vectors exist, so it is dropped to
                // release memory.
                sample.rgb = null;
            }
            // Appended only after the loop, because adding to samples while enumerating it would
            // throw.
            samples.AddRange(rescaled);
            var spirits = samples.Where(s => s.kind == "spirit" && s.level == 4).ToList();
            var supports = samples.Where(s => s.kind == "skill" && s.level == 5).ToList();
            // Builds one spirit level-5 glyph per spirit level-4 sample by pairing it with the
            // skill level-5 sample at the same position, so the skill list needs at least as many
            // entries as the spirit list.
            for (int si = 0; si < spirits.Count; si++)
            {
                var glyph = (float[])spirits[si].Glyph.Clone();
                // Only columns 24–43 of the 11×44 glyph change: columns 24–30 take the smallest
                // value any spirit sample has there, and columns 31–43 take the skill level-5
                // glyph.
                for (int gy = 0; gy < 11; gy++) for (int gx = 24; gx < 44; gx++)
                {
                    int i = gy * 44 + gx;
                    glyph[i] = gx < 31 ? samples.Where(s => s.kind == "spirit").Min(s => s.Glyph[i]) : supports[si].Glyph[i];
                }
                samples.Add(new GemSample { kind = "spirit", level = 5, Icon = spirits[si].Icon, Glyph = glyph });
            }
            kinds = new List<GemKind>();
            foreach (var group in samples.GroupBy(s => s.kind))
            {
                var icons = new List<float[]>();
                foreach (var s in group)
                    if (!icons.Any(v => v.SequenceEqual(s.Icon))) icons.Add(s.Icon);
                // Kinds are kept in first-seen order, and each kind's icon list is deduplicated by
                // exact element equality.
                kinds.Add(new GemKind { Name = group.Key, Icons = icons, Levels = group.GroupBy(s => s.level).ToList() });
            }
        }

        public int Count { get { return nativeSampleCount; } }

        private static float[] Icon(Bitmap bmp)
        {
            return Icon(new PixelBuffer(bmp));
        }

        /// <summary>
        /// Samples a 16×10 grid every second pixel, x 2..32 and y 3..21, giving 480 values as R,G,B
        /// triples.
        /// </summary>
        private static float[] Icon(PixelBuffer bmp)
        {
            var features = new float[10 * 16 * 3];
            for (int y = 0; y < 10; y++) for (int x = 0; x < 16; x++)
            {
                var color = bmp.GetColor(2 + x * 2, 3 + y * 2);
                int j = (y * 16 + x) * 3;
                features[j] = color.R; features[j + 1] = color.G; features[j + 2] = color.B;
            }
            return features;
        }

        internal static float[] Glyph(Bitmap bmp)
        {
            return Glyph(new PixelBuffer(bmp));
        }

        /// <summary>
        /// Reads the 44×11 band at x 2..45 and y 28..38, keeping only how far the darkest channel
        /// exceeds 100, e.g. (200,180,150) gives 50 and any channel ≤100 gives 0.
        /// </summary>
        private static float[] Glyph(PixelBuffer bmp)
        {
            var features = new float[11 * 44];
            for (int y = 0; y < 11; y++) for (int x = 0; x < 44; x++)
            {
                var color = bmp.GetColor(2 + x, 28 + y);
                features[y * 44 + x] = Math.Max(0, Math.Min(color.R, Math.Min(color.G, color.B)) - 100);
            }
            return features;
        }

        private static double IconScore(float[] a, float[] b) { return CorrelationMath.PearsonCorrelation(a, b); }
        internal static double GlyphScore(float[] a, float[] b) { return CorrelationMath.CosineSimilarity(a, b, 2000, 0); }

        internal GemMatch Recognize(Bitmap art, Rectangle rect, bool scan, bool readLevel = true)
        {
            // Crops under 15 pixels wide or high are rejected before any scaling or caching.
            if (rect.Width < 15 || rect.Height < 15) return null;
            GemMatch best = null;
            GemMatch fallback = null;
            double bestSealScore = 0;
            bool baseAccepted = false;
            string baseKind = null;
            ImageSolver.LevelMatch exactBase = null;
            var tieScores = new Dictionary<string, double>();
            var candidateScores = new Dictionary<string, double>();
            // The cache key covers only position and flags; the pixel hash below detects whether
            // the content at that rectangle has changed.
            string cacheKey = rect.ToString() + ":" + scan + ":" + readLevel;
            // 64-bit FNV-1a over the ARGB values of the 48×48 rescale, using the standard offset
            // basis and prime.
            ulong hash = 1469598103934665603UL;
            using (var scaled = new Bitmap(48, 48))
            {
                using (var g = Graphics.FromImage(scaled))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                    g.DrawImage(art, new Rectangle(0, 0, 48, 48), rect, GraphicsUnit.Pixel);
                }
                var pixels = new PixelBuffer(scaled);
                for (int y = 0; y < 48; y++) for (int x = 0; x < 48; x++) hash = (hash ^ pixels.GetArgb(x, y)) * 1099511628211UL;
                CacheEntry cached;
                // A hit needs both the same key and the same hash, so new content at the same spot
                // is recognised again.
                if (cache.TryGetValue(cacheKey, out cached) && cached.Hash == hash) return cached.Result;
                var baseIcon = Icon(pixels);
                // The strict acceptances below are independent of crop radius and glyph
                // translation. Determine them once, then reserve shifted glyph scoring
                // for ambiguous items, which improves throughput without changing outcomes.
                var baseTops = kinds.Select(k => new KindScore<string, double>(k.Name, k.Icons.Max(v => IconScore(baseIcon, v)))).OrderByDescending(s => s.Score).ToList();
                baseKind = baseTops[0].Kind;
                baseAccepted = baseTops[0].Score >= .90 && baseTops[0].Score - baseTops[1].Score >= .06;
                // Below 0.62 no kind is plausible, so a null result is cached and the shifted-crop
                // scan is skipped.
                if (baseTops[0].Score < .62) { cache[cacheKey] = new CacheEntry { Hash = hash }; return null; }
            }
            if (readLevel) exactBase = roman.MatchLevel(art, rect);
            // The shallow path needs a level reading, a clear icon win (≥0.90 with a 0.06 lead)
            // and a level allowed for the kind: support at most 5, spirit at least 4.
            bool shallowScan = exactBase != null && baseAccepted && (baseKind != "support" || exactBase.Level <= 5) && (baseKind != "spirit" || exactBase.Level >= 4);
            // With shallowScan, pass 0 collects icon scores only and tries ResolveMatch, and pass
            // 1 with glyph scoring runs only if that fails.
            for (int pass = 0; pass < (shallowScan ? 2 : 1); pass++)
            {
                // With scan, each crop is inset by radius 1–3 on every side and nudged by up to 2
                // in x and y; without it only the unshifted rectangle is used.
                foreach (int radius in scan ? new[] { 1, 2, 3 } : new[] { 0 })
                foreach (int dy in new[] { 0, -1, 1, -2, 2 })
                foreach (int dx in new[] { 0, -1, 1, -2, 2 })
                {
                    // Offsets are in 48-pixel model units; e.g. width 96 gives scale 2, so radius
                    // 1 with dx −1 starts at rect.X and is 92 wide. Height also uses this
                    // width-based scale.
                    double scale = rect.Width / 48.0;
                    var shifted = new Rectangle(rect.X + (int)Math.Round((radius + dx) * scale), rect.Y + (int)Math.Round((radius + dy) * scale), rect.Width - (int)Math.Round(2 * radius * scale), rect.Height - (int)Math.Round(2 * radius * scale));
                    // Crops reaching outside the screenshot are skipped rather than clipped.
                    if (!new Rectangle(Point.Empty, art.Size).Contains(shifted)) continue;
                    using (var crop = new Bitmap(48, 48))
                    {
                        using (var scaler = Graphics.FromImage(crop))
                        {
                            scaler.InterpolationMode = InterpolationMode.HighQualityBilinear;
                            scaler.DrawImage(art, new Rectangle(0, 0, 48, 48), shifted, GraphicsUnit.Pixel);
                        }
                        var pixels = new PixelBuffer(crop);
                        var icon = Icon(pixels);
                        var tops = kinds.Select(k => new KindScore<string, double>(k.Name, k.Icons.Max(v => IconScore(icon, v)))).OrderByDescending(s => s.Score).ToList();
                        // tieScores keeps each kind's best icon score over all crops, which is
                        // what ResolveMatch ranks.
                        foreach (var kindScore in tops) { double old; if (!tieScores.TryGetValue(kindScore.Kind, out old) || kindScore.Score > old) tieScores[kindScore.Kind] = kindScore.Score; }
                        // A crop goes on only with a top icon score of at least 0.86 and a lead of
                        // at least 0.055 over the next kind.
                        if (tops[0].Score < .86 || tops[0].Score - tops[1].Score < .055) continue;
                        // Any later qualifying crop overwrites the fallback; it carries only kind
                        // and icon score, so Level stays 0 and Key stays null.
                        if (tops[0].Score >= .940) fallback = new GemMatch { Kind = tops[0].Kind, Score = tops[0].Score };
                        if (shallowScan && pass == 0) continue;
                        var glyph = Glyph(pixels);
                        // Levels of the chosen kind are ranked by their best glyph similarity
                        // among that level's samples, and the margin below needs at least two
                        // levels.
                        var levels = kinds.First(k => k.Name == tops[0].Kind).Levels.Select(l => new LevelScore<int, double>(l.Key, l.Max(v => GlyphScore(glyph, v.Glyph)))).OrderByDescending(l => l.Score).ToList();
                        if (tops[0].Kind == "spirit" && !levels.Any(v => v.Level == 5))
                        {
                            var skillLevel5 = samples.First(v => v.kind == "skill" && v.level == 5);
                            levels.Add(new LevelScore<int, double>(5, GlyphScore(glyph, skillLevel5.Glyph)));
                            levels = levels.OrderByDescending(l => l.Score).ToList();
                        }
                        double margin = levels[0].Score - levels[1].Score;
                        // Glyph similarity outweighs the icon score, e.g. icon 0.92 and glyph 0.85
                        // give 0.368 + 0.51 = 0.878.
                        double sealScore = tops[0].Score * .40 + levels[0].Score * .60;
                        if (Diagnostic != null && dx == 0 && dy == 0) Diagnostic(tops[0].Kind + " " + levels[0].Level + " icon=" + tops[0].Score.ToString("F3") + " glyph=" + levels[0].Score.ToString("F3") + " margin=" + margin.ToString("F3"));
                        // Evaluate all levels before choosing a seal. Otherwise a higher
                        // numeral from a wider crop can remain unrelated to the (possibly
                        // higher scoring) kind/level pair that was finally accepted.
                        foreach (var v in levels.Take(3))
                        {
                            string key = tops[0].Kind + ":" + v.Level;
                            double pair = tops[0].Score * .40 + v.Score * .60;
                            double old;
                            if (!candidateScores.TryGetValue(key, out old) || pair > old) candidateScores[key] = pair;
                        }
                        // A crop becomes best only with glyph ≥0.79, a level margin ≥0.035 and a
                        // strictly higher blend, so on equal scores the earlier crop is kept.
                        if (levels[0].Score < .79 || margin < .035 || sealScore <= bestSealScore) continue;
                        bestSealScore = sealScore;
                        best = new GemMatch { Kind = tops[0].Kind, Level = levels[0].Level, Score = sealScore, Margin = margin };
                    }
                }
                if (shallowScan && pass == 0)
                {
                    var early = ResolveMatch(tieScores, exactBase);
                    if (early != null)
                    {
                        // The cache is emptied once it exceeds 1500 entries rather than evicting
                        // single items.
                        if (cache.Count > 1500) cache.Clear();
                        cache[cacheKey] = new CacheEntry { Hash = hash, Result = early };
                        return early;
                    }
                }
            }

            // This covers the non-shallow path and a shallow path whose early attempt failed;
            // without a level reading it returns null.
            var exact = ResolveMatch(tieScores, exactBase);
            if (exact != null)
            {
                if (cache.Count > 1500) cache.Clear();
                cache[cacheKey] = new CacheEntry { Hash = hash, Result = exact };
                return exact;
            }
            if (Diagnostic != null)
                Diagnostic("CANDIDATES " + string.Join(";", candidateScores.OrderByDescending(x => x.Value).Take(5).Select(x => x.Key + "=" + x.Value.ToString("F4"))));
            if (best != null)
            {
                // Rival is the highest blend recorded for any other kind:level pair, or 0 if there
                // is none; e.g. best 0.880 against 0.872 differs by 0.008 and is discarded.
                double tie = candidateScores.Where(v => v.Key != best.Kind + ":" + best.Level).Select(v => v.Value).DefaultIfEmpty(0).Max();
                if (bestSealScore - tie < .012) best = null;
                else best.Key = "UncutGems:uncut-" + best.Kind + "-gem-" + best.Level;
            }
            var result = best ?? fallback;
            if (cache.Count > 1500) cache.Clear();
            cache[cacheKey] = new CacheEntry { Hash = hash, Result = result };
            return result;
        }

        /// <summary>
        /// Ranks kinds by their best icon score, takes the level and its score and margin from the
        /// level reader, and applies the same thresholds and kind/level limits as shallowScan.
        /// </summary>
        internal static GemMatch ResolveMatch(Dictionary<string, double> scores, ImageSolver.LevelMatch exact)
        {
            if (exact == null || scores.Count < 2) return null;
            var top = scores.OrderByDescending(v => v.Value).ToList();
            return top[0].Value >= .90 && top[0].Value - top[1].Value >= .06 && (top[0].Key != "support" || exact.Level <= 5) && (top[0].Key != "spirit" || exact.Level >= 4) ? new GemMatch { Kind = top[0].Key, Level = exact.Level, Score = exact.Score, Margin = exact.Margin, Key = "UncutGems:uncut-" + top[0].Key + "-gem-" + exact.Level } : null;
        }

        /// <summary>
        /// Cells are laid out in the coordinate space of the fallback size and then mapped into the
        /// detected area, row by row.
        /// </summary>
        internal List<ItemReading> ScanGrid(Bitmap art, LayoutMatch plan, Size fallback)
        {
            int gridSize = StashDetector.GetStashSize(plan.Name);
            var results = new List<ItemReading>();
            for (int row = 0; row < gridSize; row++) for (int column = 0; column < gridSize; column++)
            {
                var cell = StashDetector.GetCellBounds(fallback, gridSize, column, row, 1, 1);
                var rect = ScaleRectangle(cell, plan.Area, fallback);
                // Shifted scanning is always on, while the level reader is used only for a 12×12
                // grid.
                var match = Recognize(art, rect, true, gridSize == 12);
                // Index is the 1-based order in which matches are found, not the cell position.
                if (match != null) results.Add(CreateItem(match, cell, results.Count + 1));
            }
            return results;
        }
        /// <summary>
        /// Maps each edge separately from size coordinates into area; e.g. left 50 of width 500
        /// into an area at X 100 and 1000 wide gives 100 + 100 = 200.
        /// </summary>
        internal static Rectangle ScaleRectangle(Rectangle cell, Rectangle area, Size size)
        {
            return Rectangle.FromLTRB(area.X + (int)Math.Round((double)cell.Left * area.Width / size.Width), area.Y + (int)Math.Round((double)cell.Top * area.Height / size.Height), area.X + (int)Math.Round((double)cell.Right * area.Width / size.Width), area.Y + (int)Math.Round((double)cell.Bottom * area.Height / size.Height));
        }
        /// <summary>
        /// Every reading counts as a single item, and its status text shows the kind and level.
        /// </summary>
        internal static ItemReading CreateItem(GemMatch result, Rectangle cell, int index)
        {
            return new ItemReading { Index = index, SourceCell = cell, Count = 1, ItemKey = result.Key, Status = "Uncut: " + result.Kind + " " + result.Level };
        }
    }
}
