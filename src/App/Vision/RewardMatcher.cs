/*
 * Finds a ritual reward panel in a screenshot and identifies the item pictures in its grid.
 * RewardMatcher scores a candidate panel rectangle by correlating two small anchor regions above
 * its top corners against templates. It searches near a hint or near positions predicted by
 * LayoutScale, and it caches the last result so an unchanged screen can skip the search.
 * ModelMatcher loads reference item models and walks every footprint position of a 12-by-10 grid.
 * It compares downsampled cell features under visibility masks and accepts a model only when it
 * scores high and clearly beats each competing look-alike.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Widgets;

namespace App.Vision
{
    /// <summary>
    /// Keeps the anchor templates plus a one-entry cache of the last full Match; every Match that
    /// reaches Remember overwrites the three cached fields, with no locking.
    /// </summary>
    internal sealed class RewardMatcher
    {
        public const string Name = "ritual-rewards";
        public static readonly Size Reference = new Size(638, 532);
        /// <summary>
        /// Each holds two 1152-value samples from LoadTemplates; right[1] comes from right-red.png
        /// and right[0] from right.png, which is the pair IsRedVariant compares.
        /// </summary>
        private readonly float[][] left, right;
        private Size cachedSize;
        private LayoutMatch cachedMatch;
        /// <summary>
        /// Raw ARGB of both anchor rectangles when the cached match was made; null when that match
        /// was not accepted or an anchor fell outside the image, which turns off the fast path in
        /// Match.
        /// </summary>
        private uint[] cachedAnchors;
        /// <summary>
        /// Anchor geometry is expressed for a 634x530 panel and scaled per axis. For a 634x530 area
        /// at (100,200), the left anchor is (152,130,58,36) and the right one (626,130,58,36), both
        /// 70 px above the panel top.
        /// </summary>
        private static Rectangle[] AnchorAreas(Rectangle area)
        {
            double xScale = area.Width / 634.0, yScale = area.Height / 530.0;
            Rectangle leftArea = new Rectangle(area.X + (int)Math.Round(52 * xScale), area.Y - (int)Math.Round(70 * yScale), (int)Math.Round(58 * xScale), (int)Math.Round(36 * yScale));
            return new Rectangle[] { leftArea, new Rectangle(area.X + (int)Math.Round(526 * xScale), leftArea.Y, leftArea.Width, leftArea.Height) };
        }
        /// <summary>
        /// Concatenates the pixels of the left anchor and then the right anchor, so the array order
        /// is stable for SequenceEqual; returns null as soon as either anchor leaves the image.
        /// </summary>
        private static uint[] ReadAnchors(Bitmap image, Rectangle area)
        {
            var pixels = new List<uint>();
            foreach (Rectangle anchor in AnchorAreas(area))
            {
                if (!new Rectangle(Point.Empty, image.Size).Contains(anchor)) return null;
                PixelBuffer buffer = new PixelBuffer(image, anchor);
                for (int y = 0; y < buffer.Height; y++) for (int x = 0; x < buffer.Width; x++) pixels.Add(buffer.GetArgb(x, y));
            }
            return pixels.ToArray();
        }
        /// <summary>
        /// Records the result together with the image size and anchor pixels, so a later hinted
        /// Match on an identical screen can reuse the score without resampling.
        /// </summary>
        private LayoutMatch Remember(Bitmap image, LayoutMatch match)
        {
            cachedMatch = match; cachedSize = image.Size;
            cachedAnchors = match.Accepted ? ReadAnchors(image, match.Area) : null;
            return match;
        }
        /// <summary>
        /// Each template image is sampled from its top-left 58x36 pixels, the unscaled anchor size,
        /// so templates and live samples share the same 24x16 layout.
        /// </summary>
        private static float[][] LoadTemplates(string dataFolder, params string[] names)
        {
            var templates = new List<float[]>();
            foreach (string name in names)
            {
                using (Bitmap template = new Bitmap(Path.Combine(dataFolder, "Ritual/" + name))) templates.Add(Sample(template, new Rectangle(0, 0, 58, 36)));
            }
            return templates.ToArray();
        }
        public RewardMatcher(string dataFolder)
        {
            left = LoadTemplates(dataFolder, "left.png", "left-disabled.png");
            right = LoadTemplates(dataFolder, "right.png", "right-red.png");
        }
        /// <summary>
        /// A looser test than Match: a single anchor matching any of its templates at 0.93 or more
        /// is enough, and an anchor outside the image just fails its half of the test.
        /// </summary>
        internal bool IsPresent(Bitmap image, Rectangle area)
        {
            Rectangle[] anchors = AnchorAreas(area);
            Rectangle bounds = new Rectangle(Point.Empty, image.Size);
            return (bounds.Contains(anchors[0]) && BestScore(Sample(image, anchors[0]), left) >= 0.93) || (bounds.Contains(anchors[1]) && BestScore(Sample(image, anchors[1]), right) >= 0.93);
        }
        /// <summary>
        /// Decides between the two right templates by which one correlates higher; returns false
        /// when the right anchor lies outside the image.
        /// </summary>
        internal bool IsRedVariant(Bitmap image, Rectangle area)
        {
            Rectangle anchor = AnchorAreas(area)[1];
            if (!new Rectangle(Point.Empty, image.Size).Contains(anchor)) return false;
            float[] sample = Sample(image, anchor);
            return CorrelationMath.PearsonCorrelation(sample, right[1]) > CorrelationMath.PearsonCorrelation(sample, right[0]);
        }
        /// <summary>
        /// Starts at -1, the lowest Pearson value, so an empty template list yields -1.
        /// </summary>
        private static double BestScore(float[] sample, float[][] templates)
        {
            double best = -1.0;
            foreach (float[] template in templates) best = Math.Max(best, CorrelationMath.PearsonCorrelation(sample, template));
            return best;
        }
        /// <summary>
        /// Any source rectangle is squeezed to 24x16 and flattened row by row as R, G, B, giving
        /// 1152 values. This lets samples taken at different resolutions be compared with the
        /// fixed-size templates.
        /// </summary>
        private static float[] Sample(Bitmap image, Rectangle area)
        {
            using (Bitmap scaled = new Bitmap(24, 16))
            {
                using (Graphics graphics = Graphics.FromImage(scaled))
                {
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                    graphics.DrawImage(image, new Rectangle(0, 0, 24, 16), area, GraphicsUnit.Pixel);
                }
                PixelBuffer buffer = new PixelBuffer(scaled);
                float[] values = new float[24 * 16 * 3];
                for (int y = 0; y < 16; y++) for (int x = 0; x < 24; x++)
                {
                    Color color = buffer.GetColor(x, y); int index = (y * 24 + x) * 3;
                    values[index] = color.R; values[index + 1] = color.G; values[index + 2] = color.B;
                }
                return values;
            }
        }
        /// <summary>
        /// Repeats the AnchorAreas geometry and returns 0 when the panel or either anchor leaves
        /// the image. A left score below 0.86 stops early and skips sampling the right anchor.
        /// Otherwise the minimum of the two scores is returned, so both must agree: left 0.95 and
        /// right 0.90 give 0.90, which passes Match's 0.89 bar.
        /// </summary>
        private double ScoreAt(Bitmap image, Rectangle area)
        {
            double xScale = area.Width / 634.0, yScale = area.Height / 530.0;
            Rectangle leftArea = new Rectangle(area.X + (int)Math.Round(52 * xScale),
                area.Y - (int)Math.Round(70 * yScale), (int)Math.Round(58 * xScale), (int)Math.Round(36 * yScale));
            Rectangle rightArea = new Rectangle(area.X + (int)Math.Round(526 * xScale), leftArea.Y, leftArea.Width, leftArea.Height);
            Rectangle bounds = new Rectangle(Point.Empty, image.Size);
            if (!bounds.Contains(area) || !bounds.Contains(leftArea) || !bounds.Contains(rightArea)) return 0.0;
            double leftScore = BestScore(Sample(image, leftArea), left);
            if (leftScore < 0.86) return 0.0; return Math.Min(leftScore, BestScore(Sample(image, rightArea), right));
        }
        public LayoutMatch Match(Bitmap image, Rectangle? hint = null)
        {
            // A candidate must score strictly above 0.89 and above every earlier candidate; if
            // none does, best stays the default LayoutMatch.
            LayoutMatch best = new LayoutMatch(); double bestScore = 0.89;
            if (hint.HasValue)
            {
                Rectangle area = hint.Value;
                // Fast path: same image size, same area and bit-identical anchor pixels mean the
                // screen has not changed here, so the cached score is returned without calling
                // Remember.
                if (cachedMatch != null && cachedAnchors != null && cachedSize == image.Size && cachedMatch.Area == area) { uint[] anchors = ReadAnchors(image, area); if (anchors != null && cachedAnchors.SequenceEqual(anchors)) return new LayoutMatch { Name = Name, Area = area, Score = cachedMatch.Score, HeaderVerified = true }; }
                // Searches the 25 integer offsets within 2 px of the hint; only if none is
                // accepted does the full search below run.
                for (int dy = -2; dy <= 2; dy++) for (int dx = -2; dx <= 2; dx++) { Rectangle candidate = area; candidate.Offset(dx, dy); double score = ScoreAt(image, candidate); if (score > bestScore) { bestScore = score; best = new LayoutMatch { Name = Name, Area = candidate, Score = score, HeaderVerified = true }; } }
                if (best.Accepted) return Remember(image, best);
            }
            foreach (LayoutScale layout in LayoutScale.ComputeLayouts(image.Size))
            {
                // The reference rectangle is given in base-layout pixels and mapped into this
                // screenshot by each candidate layout.
                Rectangle area = layout.ScaleRect(new Rectangle(306, 267, 634, 530));
                // 13 by 13 offsets from -12 to 12 in steps of 2, scaled per layout. For example,
                // XScale 1.5 turns dx 12 into an 18 px shift, giving 169 candidates per layout.
                for (int dy = -12; dy <= 12; dy += 2) for (int dx = -12; dx <= 12; dx += 2) { Rectangle candidate = area; candidate.Offset((int)Math.Round(dx * layout.XScale), (int)Math.Round(dy * layout.YScale)); double score = ScoreAt(image, candidate); if (score > bestScore) { bestScore = score; best = new LayoutMatch { Name = Name, Area = candidate, Score = score, HeaderVerified = true }; } }
            }
            // The coarse grid steps by 2, so the winner is refined over its 3x3 neighbourhood at
            // single-pixel steps.
            if (best.Accepted) { Rectangle found = best.Area; for (int dy = -1; dy <= 1; dy++) for (int dx = -1; dx <= 1; dx++) { Rectangle candidate = found; candidate.Offset(dx, dy); double score = ScoreAt(image, candidate); if (score > bestScore) { bestScore = score; best = new LayoutMatch { Name = Name, Area = candidate, Score = score, HeaderVerified = true }; } } }
            // Unaccepted results are remembered too, which clears cachedAnchors and stops the next
            // hinted call from taking the fast path.
            return Remember(image, best);
        }
    }

    /// <summary>
    /// Identifies items in the ritual grid from reference models loaded in the constructor;
    /// FindModelMatches can be called repeatedly since it only reads the loaded models.
    /// </summary>
    internal sealed class ModelMatcher
    {
        /// <summary>
        /// Pixels holds 768 decoded bytes (16x16 RGB), Green the green-only copy and Visible the
        /// 256 mask flags; a channel of "green" makes matching use Green and stricter thresholds.
        /// </summary>
        internal sealed class NativeModel { public string Name { get; set; } public string category { get; set; } public string Url { get; set; } public string Kind { get; set; } public string channel { get; set; } public int Width { get; set; } public int Height { get; set; } public string PixelsBase64 { get; set; } public string PresenceMask { get; set; } public byte[] Pixels; public byte[] Green; public bool[] Visible; }
        internal sealed class ModelMatch { public Rectangle Area; public NativeModel Identity; public double Score; }
        private readonly List<NativeModel> models;
        /// <summary>
        /// Unique models from a second file that are never reported themselves and serve only as
        /// competitors in the margin test.
        /// </summary>
        private readonly List<GridRecognizer.UniqueModel> rivals;
        /// <summary>
        /// Keeps the length but replaces each RGB triple with its green byte three times: bytes
        /// 10,20,30 become 20,20,20.
        /// </summary>
        private static byte[] GreenChannel(byte[] pixels) { return Enumerable.Range(0, pixels.Length).Select(i => pixels[i / 3 * 3 + 1]).ToArray(); }
        private static byte[] ModelPixels(NativeModel model, bool green) { return green ? model.Green : model.Pixels; }
        private byte[] ModelPixels(GridRecognizer.UniqueModel model, bool green) { return green ? greenRivals[model] : model.Pixels; }
        private readonly Dictionary<GridRecognizer.UniqueModel, byte[]> greenRivals = new Dictionary<GridRecognizer.UniqueModel, byte[]>();
        public ModelMatcher(string dataFolder)
        {
            string path = Path.Combine(dataFolder, "Ritual/NativeModels.json");
            models = new JavaScriptSerializer { MaxJsonLength = 4000000 }.Deserialize<List<NativeModel>>(File.ReadAllText(path));
            foreach (NativeModel model in models)
            {
                model.Pixels = Convert.FromBase64String(model.PixelsBase64);
                // Any malformed entry aborts loading the whole file: 768 pixel bytes, a
                // 256-character mask of only '0' and '1' with at least 32 ones, width 1 to 2,
                // height 1 to 4, a name, and kind "unique" or "stack".
                if (model.Pixels.Length != 16 * 16 * 3 || model.PresenceMask == null || model.PresenceMask.Length != 16 * 16 || model.Width < 1 || model.Width > 2 || model.Height < 1 || model.Height > 4 || model.PresenceMask.Any(ch => ch != '0' && ch != '1') || model.PresenceMask.Count(ch => ch == '1') < 32 || String.IsNullOrEmpty(model.Name) || (model.Kind != "unique" && model.Kind != "stack")) throw new Exception("Invalid native Ritual model");
                // When normalisation returns null, the name from the file is kept.
                model.Name = PriceLookup.NormalizeCurrencyOrb(model.Name, model.category) ?? model.Name; model.Green = GreenChannel(model.Pixels); model.Visible = model.PresenceMask.Select(ch => ch == '1').ToArray();
            }
            rivals = new JavaScriptSerializer { MaxJsonLength = 4000000 }.Deserialize<List<GridRecognizer.UniqueModel>>(File.ReadAllText(Path.Combine(dataFolder, "UniqueModels.json")));
            // Green copies are precomputed here because ModelPixels indexes greenRivals directly
            // during matching.
            foreach (GridRecognizer.UniqueModel rival in rivals) { rival.Pixels = Convert.FromBase64String(rival.rgb); greenRivals[rival] = GreenChannel(rival.Pixels); }
        }
        /// <summary>
        /// Shifts the whole canvas by whole pixels before sampling; with no shift, sampling happens
        /// directly on the canvas.
        /// </summary>
        internal static float[] ExtractShiftedFeatures(Bitmap image, int x, int y, int width, int height, int dx = 0, int dy = 0)
        {
            using (Bitmap canvas = RitualMatcher.ToCanvas(image))
            {
                if (dx == 0 && dy == 0) return RitualMatcher.SampleGrid(canvas, x, y, width, height);
                using (Bitmap shifted = new Bitmap(288, 288))
                {
                    using (Graphics graphics = Graphics.FromImage(shifted)) graphics.DrawImageUnscaled(canvas, dx, dy);
                    return RitualMatcher.SampleGrid(shifted, x, y, width, height);
                }
            }
        }
        public List<ModelMatch> FindModelMatches(Bitmap image, List<ItemReading> known)
        {
            var matches = new List<ModelMatch>();
            using (Bitmap canvas = RitualMatcher.ToCanvas(image))
            {
                // Builds 9 integer-shift buffers first, with index 0 unshifted; the shift loop
                // below relies on indexes 0 to 8 being whole-pixel shifts.
                var shifts = new List<PixelBuffer>();
                foreach (int dy in new[] { 0, -1, 1 }) foreach (int dx in new[] { 0, -1, 1 })
                {
                    if (dx == 0 && dy == 0) { shifts.Add(new PixelBuffer(canvas)); continue; }
                    using (Bitmap shifted = new Bitmap(288, 288))
                    {
                        using (Graphics graphics = Graphics.FromImage(shifted)) graphics.DrawImageUnscaled(canvas, dx, dy);
                        shifts.Add(new PixelBuffer(shifted));
                    }
                }
                // Adds the 16 half-pixel offsets in the 5x5 grid, skipping the 9 whole-pixel
                // pairs; these are buffers 9 to 24 and are drawn with bilinear filtering.
                foreach (float subY in new float[] { -1, -.5f, 0, .5f, 1 }) foreach (float subX in new float[] { -1, -.5f, 0, .5f, 1 })
                {
                    if (subX == (int)subX && subY == (int)subY) continue;
                    using (Bitmap shifted = new Bitmap(288, 288))
                    {
                        using (Graphics graphics = Graphics.FromImage(shifted)) { graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear; graphics.DrawImage(canvas, new RectangleF(subX, subY, 288, 288), new RectangleF(0, 0, 288, 288), GraphicsUnit.Pixel); }
                        shifts.Add(new PixelBuffer(shifted));
                    }
                }
                byte[] rgb = new byte[288 * 288 * 3]; float[] gray = new float[288 * 288];
                // Unshifted RGB and average-gray copies of the canvas feed socket pattern
                // detection.
                for (int y = 0; y < 288; y++) for (int x = 0; x < 288; x++) { Color color = shifts[0].GetColor(x, y); int index = y * 288 + x; rgb[index * 3] = color.R; rgb[index * 3 + 1] = color.G; rgb[index * 3 + 2] = color.B; gray[index] = (color.R + color.G + color.B) / 3f; }
                // Models sharing a footprint share grid positions and one sampled feature per
                // shift.
                foreach (IGrouping<string, NativeModel> group in models.GroupBy(entry => entry.Width + "," + entry.Height))
                {
                    NativeModel first = group.First();
                    // Tries every position where the footprint fits inside 12 columns and 10 rows;
                    // a 2x4 model gets 11 columns by 7 rows of positions.
                    for (int row = 0; row <= 10 - first.Height; row++) for (int column = 0; column <= 12 - first.Width; column++)
                        {
                            Rectangle cell = StashDetector.GetCellBounds(image.Size, 12, column, row, first.Width, first.Height);
                            // Skips cells that overlap a known item or an earlier match, lack a
                            // colour tint, or look like a neutral panel, so each grid area is
                            // claimed at most once.
                            if (known.Any(item => item.SourceCell.IntersectsWith(cell)) || matches.Any(match => match.Area.IntersectsWith(cell)) || !OmenScanner.HasColorTint(image, OmenScanner.GridCellBounds(column, row)) || RitualScanner.LooksLikeNeutralPanel(image, cell)) continue;
                            NativeModel best = null;
                            // Also serves as the acceptance floor; it rises with each accepted
                            // model, so a later model must score at least as high to replace it.
                            double bestScore = .975;
                            double topScore = 0;
                            List<List<Point>> patterns = null;
                            Rectangle? badge = null;
                            Dictionary<NativeModel, bool[]> badgeMasks = null;
                            for (int shift = 0; shift < shifts.Count; shift++)
                            {
                                // Half-pixel shifts are tried only when no whole-pixel shift was
                                // accepted yet at least one score reached 0.85.
                                if (shift == 9 && (best != null || topScore < .85)) break;
                                PixelBuffer buffer = shifts[shift]; float[] feature = RitualMatcher.SampleGridFromReader(buffer, column, row, first.Width, first.Height);
                                float[] greenFeature = null;
                                foreach (NativeModel model in group)
                                {
                                    bool green = model.channel == "green";
                                    // Built once per shift and only when a green-channel model
                                    // needs it, using the same triple replication as GreenChannel.
                                    if (green && greenFeature == null) greenFeature = Enumerable.Range(0, 16 * 16 * 3).Select(i => feature[i / 3 * 3 + 1]).ToArray();
                                    float[] sample = green ? greenFeature : feature; byte[] reference = green ? model.Green : model.Pixels;
                                    bool[] visible = model.Visible;
                                    double score = CorrelationMath.MaskedCorrelation(sample, reference, visible, 96);
                                    // For unique weapons and armour at least two cells tall that
                                    // score between 0.5 and the floor, socket patterns are masked
                                    // out. Each pattern mask with 32 or more visible cells is
                                    // tried, and any improvement is kept along with its mask.
                                    if (score < bestScore && score > .5 && model.Kind == "unique" && (model.category == "UniqueWeapons" || model.category == "UniqueArmours") && model.Width >= 1 && model.Width <= 2 && model.Height >= 2)
                                    {
                                        // Socket patterns are computed once per grid position and
                                        // reused for every model and shift.
                                        if (patterns == null) patterns = GridRecognizer.BuildSocketPatterns(rgb, gray, 288, column, row, model.Width, model.Height).Where(pattern => pattern.Count > 0).ToList();
                                        foreach (List<Point> pattern in patterns)
                                        {
                                            bool[] socketMask = ImageMasks.ApplyPointMask(model.Visible, pattern, model.Width, model.Height, column, row);
                                            if (socketMask.Count(flag => flag) < 32) continue;
                                            double masked = CorrelationMath.MaskedCorrelation(sample, reference, socketMask, 96);
                                            if (masked > score) { score = masked; visible = socketMask; }
                                        }
                                    }
                                    // Near misses between 0.85 and the acceptance threshold get a
                                    // retry with the badge area masked out; the badge is located
                                    // at most once per cell.
                                    if (score >= .85 && score < Math.Max(bestScore, green ? .985 : .975))
                                    {
                                        if (!badge.HasValue) badge = RitualScanner.FindBadgeLocation(image, cell);
                                        if (!badge.Value.IsEmpty)
                                        {
                                            if (badgeMasks == null) badgeMasks = new Dictionary<NativeModel, bool[]>();
                                            if (!badgeMasks.TryGetValue(model, out bool[] badgeMask)) { badgeMask = ImageMasks.MaskOverlappingCells(model.Visible, cell, badge.Value); badgeMasks.Add(model, badgeMask); }
                                            // When a socket mask replaced the visibility mask, the
                                            // cached badge mask is combined with it so both
                                            // exclusions apply.
                                            if (!object.ReferenceEquals(visible, model.Visible)) badgeMask = badgeMask.Select((flag, i) => flag && visible[i]).ToArray();
                                            double masked = CorrelationMath.MaskedCorrelation(sample, reference, badgeMask, 96);
                                            if (masked > score) { score = masked; visible = badgeMask; }
                                        }
                                    }
                                    topScore = Math.Max(topScore, score);
                                    // Acceptance threshold: 0.975 for RGB models and 0.985 for
                                    // green ones, or the current best if that is higher.
                                    if (score < Math.Max(bestScore, green ? .985 : .975)) continue;
                                    double rivalScore = 0;
                                    // Competitors are other models in the group that differ in
                                    // name, category or image slug; identical duplicates are not
                                    // counted as rivals. The same mask is used, so the comparison
                                    // is like for like.
                                    foreach (NativeModel other in group) if (other.Name != model.Name || other.category != model.category || PriceLookup.SlugFromImage(other.Url) != PriceLookup.SlugFromImage(model.Url)) rivalScore = Math.Max(rivalScore, CorrelationMath.MaskedCorrelation(sample, ModelPixels(other, green), visible, 96));
                                    if (model.Kind == "unique") foreach (GridRecognizer.UniqueModel rival in rivals) if (rival.Width == model.Width && rival.Height == model.Height && (rival.name != model.Name || rival.category != model.category || PriceLookup.SlugFromImage(rival.url) != PriceLookup.SlugFromImage(model.Url))) rivalScore = Math.Max(rivalScore, CorrelationMath.MaskedCorrelation(sample, ModelPixels(rival, green), visible, 96));
                                    // The score must beat the strongest rival by 0.14 for RGB or
                                    // 0.2 for green: 0.99 against a rival at 0.87 gives a margin
                                    // of 0.12 and is rejected for RGB.
                                    if (score - rivalScore >= (green ? .2 : .14)) { best = model; bestScore = score; }
                                }
                                // Whole-pixel shifts all run so the best score among them wins,
                                // but after an accepted half-pixel shift the search stops.
                                if (shift >= 9 && best != null) break;
                            }
                            if (best != null) matches.Add(new ModelMatch { Area = cell, Identity = best, Score = bestScore });
                        }
                }
            }
            return matches;
        }
    }
}
