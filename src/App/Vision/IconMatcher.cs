/*
 * Loads icon templates from JSON, decodes them into 24x24 RGB arrays with visibility masks, and
 * matches slot captures against them. Match first ranks candidates by a quick correlation on one
 * probe region, then re-checks the best eight at shifted and inset probes. A model is accepted
 * only when it clears an absolute threshold and beats every other candidate by a gap. Results,
 * misses included, are cached per slot, category filter, capture size and mode, and reused only
 * while every pixel the probes can read is unchanged. The constructor mutates the model objects it
 * receives, replacing their encoded strings with decoded arrays.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using ValueModels;

namespace App.Vision {
    /// <summary>Identifies catalogue icons by comparing captures with 24x24 RGB templates.</summary>
    internal sealed class IconMatcher {
        /// <summary>
        /// Reads a JSON list of models from the given path and, if a samples file exists in the
        /// same directory, appends its models after them; the serializer limit is raised to
        /// 16,000,000 characters.
        /// </summary>
        internal static List<IconModel> LoadModels(string path) {
            List<IconModel> loaded = new JavaScriptSerializer { MaxJsonLength = 16000000 }.Deserialize<List<IconModel>>(File.ReadAllText(path));
            string samplesPath = Path.Combine(Path.GetDirectoryName(path), "CatalogIconSamples.json");
            if (File.Exists(samplesPath))
                loaded.AddRange(new JavaScriptSerializer { MaxJsonLength = 16000000 }.Deserialize<List<IconModel>>(File.ReadAllText(samplesPath)));
            return loaded;
        }

        /// <summary>
        /// When set, receives one "TOP name=score;..." line per ranked match and one "MAX
        /// name=score" line after each full refinement pass.
        /// </summary>
        internal Action<string> Diagnostic;
        public int ModelCount { get { return models.Count; } }

        /// <summary>
        /// The extended flag is passed both as the shared-model switch for loading and as the
        /// normalisation switch for the constructor.
        /// </summary>
        public IconMatcher(string path, bool useStats = false, bool extended = false) : this(LoadModels(path, extended), useStats, extended) { }
        /// <summary>
        /// With includeShared, goes up one directory from the model file's folder and appends
        /// Currency models from three files there, skipping names already present among the
        /// Currency models of the first load.
        /// </summary>
        private static List<IconModel> LoadModels(string path, bool includeShared) {
            List<IconModel> loaded = LoadModels(path);
            if (!includeShared) return loaded;
            string root = Path.GetDirectoryName(Path.GetDirectoryName(path));
            // Ordinal comparison, so names differing only in case count as distinct.
            HashSet<string> known = new HashSet<string>(loaded.Where(m => m.category == "Currency").Select(m => m.name), StringComparer.Ordinal);
            foreach (string file in new[] { "CatalogIconModels.json", "CatalogIconSamples.json", "CurrencyShardModels.json" }) {
                string filePath = Path.Combine(root, file);
                if (File.Exists(filePath))
                    loaded.AddRange(new JavaScriptSerializer { MaxJsonLength = 16000000 }.Deserialize<List<IconModel>>(File.ReadAllText(filePath)).Where(m => m.category == "Currency" && !known.Contains(m.name)));
            }
            return loaded;
        }
        /// <summary>
        /// Prefers LineageIconModels.json when it exists in the directory, otherwise returns the
        /// CatalogIconModels.json path whether or not that file exists.
        /// </summary>
        internal static string FindModelFile(string directory) {
            string lineagePath = Path.Combine(directory, "LineageIconModels.json");
            return File.Exists(lineagePath) ? lineagePath : Path.Combine(directory, "CatalogIconModels.json");
        }
        private readonly bool fast;
        private readonly List<IconModel> models;
        /// <summary>
        /// Keyed by slot, category filter, capture size and thorough flag; emptied wholesale once
        /// it holds more than 256 entries.
        /// </summary>
        private readonly ConcurrentDictionary<string, CacheEntry> cache = new ConcurrentDictionary<string, CacheEntry>();

        /// <summary>
        /// Decodes and validates every model up front so that Match can index the arrays without
        /// checks; any malformed model aborts the whole construction.
        /// </summary>
        internal IconMatcher(IEnumerable<IconModel> source, bool useStats = false, bool extended = false) {
            fast = useStats;
            models = source.ToList();
            foreach (IconModel model in models) {
                if (extended)
                    model.name = PriceLookup.NormalizeCurrencyOrb(model.name, model.category) ?? model.name;
                model.SquareData = Convert.FromBase64String(model.square);
                model.WideData = Convert.FromBase64String(model.wide);
                // Each template must be 1,728 bytes (24x24 pixels times 3 channels) and each mask
                // 576 characters.
                if (model.SquareData.Length != 24 * 24 * 3 || model.WideData.Length != 24 * 24 * 3 || model.squareMask.Length != 24 * 24 || model.wideMask.Length != 24 * 24)
                    throw new Exception("Invalid catalogue icon descriptor");
                // Only the character '1' marks a visible pixel; any other character hides it.
                model.SquareVisible = model.squareMask.Select(c => c == '1').ToArray();
                model.WideVisible = model.wideMask.Select(c => c == '1').ToArray();
                // For models the normaliser recognises, the square mask's bottom-right block, rows
                // 16 to 23 and columns 15 to 23 (72 pixels), is hidden from every later
                // comparison.
                if (extended && PriceLookup.NormalizeCurrencyOrb(model.name, model.category) != null)
                    for (int y = 16; y < 24; y++)
                        for (int x = 15; x < 24; x++)
                            model.SquareVisible[y * 24 + x] = false;
                // Statistics depend on the final mask, so they are computed after the block above
                // is hidden.
                if (useStats) {
                    model.SquareStats = new IconStats(model.SquareData, model.SquareVisible);
                    model.WideStats = new IconStats(model.WideData, model.WideVisible);
                }
                // After this, the same model objects cannot be passed to another matcher, since
                // decoding a null string throws.
                model.square = model.wide = model.squareMask = model.wideMask = null;
            }
        }
        /// <summary>
        /// Scales the region to 24x24 with bilinear filtering and returns the pixels as interleaved
        /// R, G, B floats in row-major order; pixel (x=2, y=1) lands at indices 78 to 80. The
        /// layout matches the template arrays.
        /// </summary>
        internal static float[] RasterizeFeatures(Bitmap source, Rectangle region) {
            using (Bitmap scaled = new Bitmap(24, 24)) {
                using (Graphics graphics = Graphics.FromImage(scaled)) {
                    graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
                    graphics.DrawImage(source, new Rectangle(0, 0, 24, 24), region, GraphicsUnit.Pixel);
                }
                PixelBuffer pixels = new PixelBuffer(scaled);
                float[] feature = new float[24 * 24 * 3];
                for (int y = 0; y < 24; y++)
                    for (int x = 0; x < 24; x++) {
                        Color color = pixels.GetColor(x, y);
                        int index = (y * 24 + x) * 3;
                        feature[index] = color.R;
                        feature[index + 1] = color.G;
                        feature[index + 2] = color.B;
                    }
                return feature;
            }
        }
        /// <summary>Correlation between a captured feature and a template over the visible pixels.</summary>
        private static double Similarity(float[] feature, byte[] template, bool[] visible) {
            return CorrelationMath.MaskedCorrelation(feature, template, visible, 24 * 24 * 3 / 6);
        }

        /// <summary>Mean difference in colour proportions over the visible pixels.</summary>
        private static double ChromaDistance(float[] feature, byte[] template, bool[] visible) {
            // Each channel is offset by 16 before taking its share of the pixel total, so
            // near-black pixels do not produce unstable ratios: black (0,0,0) gives 16/48, a third
            // per channel.
            double total = 0;
            int counted = 0;
            for (int i = 0; i < visible.Length; i++)
                if (visible[i]) {
                    int index = i * 3;
                    double featureSum = feature[index] + feature[index + 1] + feature[index + 2] + 3 * 16, templateSum = template[index] + template[index + 1] + template[index + 2] + 3 * 16;
                    for (int channel = 0; channel < 3; channel++)
                        total += Math.Abs((feature[index + channel] + 16) / featureSum - (template[index + channel] + 16) / templateSum);
                    counted++;
                }
            // An empty mask gives distance 0, not a division by zero.
            return counted == 0 ? 0 : total / counted;
        }
        /// <summary>The slot inset by a margin and shifted, both scaled to the slot height.</summary>
        internal static Rectangle ShiftedRegion(Rectangle slot, int margin, int dx, int dy) {
            // Margin and shifts are given in pixels at a slot height of 53 and scaled; a 106-pixel
            // slot gives scale 2, so margin 3 insets by 6 and dx -1 moves left by 2.
            double scale = slot.Height / 53d;
            int inset = (int)Math.Round(margin * scale);
            // Width and height never drop below 1, even when the inset exceeds half the slot.
            return new Rectangle(slot.X + inset + (int)Math.Round(dx * scale), slot.Y + inset + (int)Math.Round(dy * scale), Math.Max(1, slot.Width - 2 * inset), Math.Max(1, slot.Height - 2 * inset));
        }

        /// <summary>
        /// Rebuilds the result with the Key looked up in the current item list, so a cached match
        /// still reflects the items passed on this call; the cached object itself is not changed.
        /// </summary>
        private static MatchResult WithKey(MatchResult result, List<MarketItem> items) {
            if (result == null) return null;
            MarketItem item = PriceLookup.FindItemByName(items, result.Name, result.Category, result.Image);
            return new MatchResult { Name = result.Name, Category = result.Category, Image = result.Image, Score = result.Score, Key = item == null ? null : item.Key };
        }

        /// <summary>Returns the best model, or null if the capture does not look like a catalogue icon.</summary>
        public MatchResult Match(Bitmap capture, Rectangle slot, List<MarketItem> items, string onlyCategory = null, bool thorough = false, string expectedName = null) {
            // Degenerate slots and a missing item list return null without touching the cache.
            if (slot.Width <= 0 || slot.Height <= 0 || items == null) return null;
            // The centre probe (margin 3, no shift) drives the initial ranking and is reused
            // unchanged in the refinement loop below.
            Rectangle probe = ShiftedRegion(slot, 3, 0, 0);
            if (!new Rectangle(Point.Empty, capture.Size).Contains(probe)) return null;
            float[] feature = RasterizeFeatures(capture, probe);
            // A slot wider than 1.5 times its height uses the wide templates; an 80x50 slot is
            // wide, a 70x50 one is square.
            bool wide = slot.Width > slot.Height * 1.5;
            // The union covers every probe the refinement loop may read, so the pixel signature
            // below changes whenever any sampled pixel changes; it is never empty because the
            // in-bounds centre probe is among them.
            Rectangle bounds = new Rectangle(Point.Empty, capture.Size), union = Rectangle.Empty;
            foreach (int margin in thorough ? new[] { 0, 1, 3, 5 } : new[] { 1, 3, 5 })
                foreach (int dy in new[] { -2, -1, 0, 1, 2 })
                    foreach (int dx in new[] { -2, -1, 0, 1, 2 }) {
                        Rectangle shifted = ShiftedRegion(slot, margin, dx, dy);
                        if (bounds.Contains(shifted)) union = union.IsEmpty ? shifted : Rectangle.Union(union, shifted);
                    }
            PixelBuffer pixels = new PixelBuffer(capture, union);
            uint[] signature = new uint[pixels.Width * pixels.Height];
            for (int y = 0; y < pixels.Height; y++)
                for (int x = 0; x < pixels.Width; x++)
                    signature[y * pixels.Width + x] = pixels.GetArgb(x, y);
            // The expected name and the item list are not part of the key.
            string key = slot + ":" + onlyCategory + ":" + capture.Size + ":" + thorough;
            CacheEntry entry;
            // A hit requires identical pixels; a cached null from a miss is returned as null.
            if (cache.TryGetValue(key, out entry) && signature.SequenceEqual(entry.Pixels))
                return WithKey(entry.Result, items);
            // UncutGems models are never candidates, even when requested through onlyCategory.
            List<IconModel> candidates = models.Where(m => m.category != "UncutGems" && (onlyCategory == null || m.category == onlyCategory)).ToList();
            // In thorough mode the whole slot, without inset, is also rasterised and each model
            // keeps the higher of its two scores.
            float[] fullFeature = thorough && bounds.Contains(slot) ? RasterizeFeatures(capture, slot) : null;
            // The fast path uses precomputed template statistics and so depends on the constructor
            // having been told useStats.
            Func<IconModel, float[], double> initial = (m, f) => fast ? (wide ? m.WideStats : m.SquareStats).Correlation(f, wide ? m.WideData : m.SquareData) : Similarity(f, wide ? m.WideData : m.SquareData, wide ? m.WideVisible : m.SquareVisible);
            IEnumerable<ModelScore<IconModel, double>> scored = candidates.Select(m => new ModelScore<IconModel, double>(m, fullFeature == null ? initial(m, feature) : Math.Max(initial(m, feature), initial(m, fullFeature))));
            List<ModelScore<IconModel, double>> top = scored.OrderByDescending(s => s.Score).Take(8).ToList();
            // A weak or empty ranking is cached as a miss, with pixels but no result.
            if (top.Count == 0 || top[0].Score < 0.55) {
                cache[key] = new CacheEntry { Pixels = signature };
                return null;
            }
            // With an expected name, that model must be among the eight ranked candidates at 0.55
            // or more; otherwise null is returned and nothing is cached.
            if (expectedName != null && !top.Any(s => s.Model.name == expectedName && s.Score >= 0.55))
                return null;
            if (Diagnostic != null)
                Diagnostic("TOP " + string.Join(";", top.Select(s => s.Model.name + "=" + s.Score.ToString("F3"))));
            // Shortcut for non-thorough fast matching: walks the ranking in descending order,
            // stops at the first score below 0.995, and accepts a model whose score leads every
            // rival by at least 0.2 under that model's own mask. For example, 0.997 against a best
            // rival of 0.79 gives a lead of 0.207 and is accepted.
            if (fast && fullFeature == null)
                foreach (ModelScore<IconModel, double> best in top) {
                    if (best.Score < 0.995) break;
                    IconModel bestModel = best.Model;
                    bool[] bestVisible = wide ? bestModel.WideVisible : bestModel.SquareVisible;
                    double rivalScore = 0;
                    foreach (IconModel other in candidates)
                        if (other.name != bestModel.name || other.category != bestModel.category) {
                            rivalScore = Math.Max(rivalScore, Similarity(feature, wide ? other.WideData : other.SquareData, bestVisible));
                            // Once the lead falls below 0.2 the model cannot be accepted, so
                            // further rivals are skipped.
                            if (best.Score - rivalScore < .2) break;
                        }
                    if (best.Score - rivalScore >= .2) {
                        MatchResult result = WithKey(new MatchResult { Name = bestModel.name, Category = bestModel.category, Image = bestModel.image, Score = best.Score }, items);
                        if (cache.Count > 256) cache.Clear();
                        cache[key] = new CacheEntry { Pixels = signature, Result = result };
                        return result;
                    }
                }
            // Full refinement: every probe is scored against every ranked candidate, and the
            // highest score that passes the threshold and the gap test wins.
            MatchResult bestResult = null;
            double bestScore = 0, maxScore = 0;
            string maxName = "";
            // Thorough mode accepts a much smaller lead over rivals (0.025) because its scores are
            // already reduced by colour distance.
            double minGap = thorough ? .025 : .1;
            foreach (int margin in thorough ? new[] { 0, 1, 3, 5 } : new[] { 1, 3, 5 })
                foreach (int dy in new[] { -2, -1, 0, 1, 2 })
                    foreach (int dx in new[] { -2, -1, 0, 1, 2 }) {
                        probe = ShiftedRegion(slot, margin, dx, dy);
                        if (!new Rectangle(Point.Empty, capture.Size).Contains(probe)) continue;
                        // The centre probe was rasterised already, so its array is reused.
                        float[] sample = margin == 3 && dx == 0 && dy == 0 ? feature : RasterizeFeatures(capture, probe);
                        foreach (ModelScore<IconModel, double> candidate in top) {
                            if (candidate.Score < 0.55) continue;
                            IconModel model = candidate.Model;
                            bool[] visible = wide ? model.WideVisible : model.SquareVisible;
                            byte[] template = wide ? model.WideData : model.SquareData;
                            double similarity = Similarity(sample, template, visible);
                            // The raw maximum is tracked for every candidate, even those that
                            // later fail, for the diagnostic line and the thorough fallback.
                            if (similarity > maxScore) { maxScore = similarity; maxName = model.name; }
                            // Masks with fewer than 48 visible pixels need 0.98, larger ones 0.94;
                            // a raw similarity no better than the current best cannot win either.
                            if (similarity < (visible.Count(v => v) < 48 ? .98 : .94) || similarity <= bestScore)
                                continue;
                            // Thorough scores subtract the mean colour-proportion difference, so
                            // templates with matching shapes but different hues fall behind.
                            double score = thorough ? similarity - ChromaDistance(sample, template, visible) : similarity;
                            if (score <= bestScore) continue;
                            double rival = 0;
                            foreach (IconModel other in candidates)
                                if (other.name != model.name || other.category != model.category) {
                                    byte[] otherTemplate = wide ? other.WideData : other.SquareData;
                                    double otherScore = Similarity(sample, otherTemplate, visible);
                                    // Colour distance only lowers a score, so it is computed only
                                    // when the raw rival score would otherwise raise the running
                                    // maximum.
                                    if (thorough && otherScore > rival) otherScore -= ChromaDistance(sample, otherTemplate, visible);
                                    rival = Math.Max(rival, otherScore);
                                    if (score - rival < minGap) break;
                                }
                            if (score - rival < minGap) continue;
                            MarketItem item = PriceLookup.FindItemByName(items, model.name, model.category, model.image);
                            bestResult = new MatchResult { Name = model.name, Category = model.category, Image = model.image, Key = item == null ? null : item.Key, Score = score };
                            bestScore = score;
                            // In fast mode a near-perfect, clearly separated match ends the search
                            // and is cached at once.
                            if (fast && score >= .995 && score - rival >= .2) {
                                if (cache.Count > 256) cache.Clear();
                                cache[key] = new CacheEntry { Pixels = signature, Result = bestResult };
                                return bestResult;
                            }
                        }
                    }
            // When thorough matching finds a strong raw correlation but no unique winner, a result
            // with only Score set (Name null) is returned instead of null.
            if (thorough && bestResult == null && maxScore >= .98)
                bestResult = new MatchResult { Score = maxScore };
            if (Diagnostic != null)
                Diagnostic("MAX " + maxName + "=" + maxScore.ToString("F3"));
            if (cache.Count > 256) cache.Clear();
            // Any outcome of the full pass, including null, is cached against the current pixel
            // signature.
            cache[key] = new CacheEntry { Pixels = signature, Result = bestResult };
            return bestResult;
        }
        public sealed class IconModel {
            public string image { get; set; }
            public string name { get; set; }
            public string category { get; set; }
            public string square { get; set; }
            public string wide { get; set; }
            public string squareMask { get; set; }
            public string wideMask { get; set; }
            internal IconStats SquareStats, WideStats;
            public byte[] SquareData, WideData;
            public bool[] SquareVisible, WideVisible;
            /// <summary>
            /// Copies identity from this model and the encoded templates and masks from the source;
            /// the source must not yet have been passed to a matcher, whose constructor nulls those
            /// strings.
            /// </summary>
            internal IconModel CopyWithMasks(IconModel source) { return new IconModel { name = name, category = category, image = image, square = source.square, wide = source.wide, squareMask = source.squareMask, wideMask = source.wideMask }; }
        }
        /// <summary>
        /// Caches, for one template and mask, the offsets of visible pixels and the sum and sum of
        /// squares of their channel values, so each later correlation needs only one pass over the
        /// capture.
        /// </summary>
        internal sealed class IconStats {
            private readonly int[] offsets;
            private readonly double sum, square;
            private readonly int count;
            public IconStats(byte[] data, bool[] mask) {
                offsets = Enumerable.Range(0, mask.Length).Where(i => mask[i]).Select(i => i * 3).ToArray();
                // Counts channel values, not pixels: 100 visible pixels give 300.
                count = offsets.Length * 3;
                foreach (int offset in offsets)
                    for (int channel = 0; channel < 3; channel++) {
                        double value = data[offset + channel];
                        sum += value; square += value * value;
                    }
            }

            public double Correlation(float[] feature, byte[] template) {
                // Masks with fewer than 288 visible values, that is fewer than 96 pixels, always
                // score 0.
                if (count < 24 * 24 * 3 / 6) return 0;
                double featureSum = 0, featureSquare = 0, product = 0;
                foreach (int offset in offsets)
                    for (int channel = 0; channel < 3; channel++) {
                        double value = feature[offset + channel];
                        featureSum += value;
                        featureSquare += value * value;
                        product += value * template[offset + channel];
                    }
                // Pearson correlation over the visible values; the template must be the same array
                // the statistics were built from. A product of variances of 1 or less, as with a
                // flat capture or template, gives 0 instead of dividing by near zero.
                double variance = (featureSquare - featureSum * featureSum / count) * (square - sum * sum / count);
                return variance > 1 ? (product - featureSum * sum / count) / Math.Sqrt(variance) : 0;
            }
        }
        public sealed class MatchResult {
            public string Name, Category, Key, Image;
            public double Score;
        }
        /// <summary>
        /// A cache entry with Pixels set and Result null records a miss for that signature.
        /// </summary>
        private sealed class CacheEntry {
            public uint[] Pixels;
            public MatchResult Result;
        }
    }
}
