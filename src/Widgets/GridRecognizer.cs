/*
 * Identifies unique items in a square stash grid from a screenshot and prices them. The stash area
 * is cropped and resampled so each cell is 24 pixels square. Per-cell hashes then drive two
 * caches: a whole-result cache and a per-footprint cache that reuses earlier verdicts while a
 * footprint and its border are unchanged. For each model size, every footprint with a coloured
 * cell gets a 16x16 RGB feature map, which is correlated against the models and refined by shifted
 * resampling, socket masking and supplement variants. Confident matches become placements, while
 * ambiguous footprints are queued and later resolved by RecoverModel. A greedy pass ranks all
 * placements and keeps non-overlapping ones, then adds a row counting occupied cells left
 * unexplained.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using App.Vision;
using ValueModels;

namespace Widgets
{
    internal sealed class GridRecognizer
    {
        /// <summary>
        /// Cached verdict for one footprint size and position, valid only while Hash equals the
        /// current footprint hash. Primary holds a confident placement, and NeedsAppearance marks
        /// the footprint for recovery. The Recovery fields memoise RecoverModel's result, so an
        /// unchanged footprint skips that search on later calls.
        /// </summary>
        private sealed class FootprintEntry { public ulong Hash; public Placement Primary; public bool NeedsAppearance; public bool RecoveryReady; public UniqueModel Recovered; public double RecoveryScore, RecoveryRunner; }

        /// <summary>
        /// Reference item deserialised from JSON. rgb is base64 of a 16x16 RGB thumbnail, and Width
        /// and Height are footprint sizes in cells. The constructor fills Pixels and both
        /// foreground masks from rgb and rejects any model that is not exactly 768 bytes or has a
        /// size outside 1..6.
        /// </summary>
        public sealed class UniqueModel
        {
            /// <summary>
            /// Pixels holds 256 samples of three bytes each, and the two flag arrays index the same
            /// 16x16 grid, one entry per sample.
            /// </summary>
            public byte[] Pixels; public bool[] Foreground, StrongForeground;
            public string name { get; set; }
            public string category { get; set; }
            public int Width { get; set; }
            public int Height { get; set; }
            public string rgb { get; set; }
            public string url { get; set; }
        }

        /// <summary>
        /// Candidate match in cell units. Score is the winning correlation and Margin is its lead
        /// over the runner-up. Fallback marks results from refinement passes and Appearance marks
        /// results from RecoverModel; both rank below primary matches when overlaps are resolved.
        /// </summary>
        private sealed class Placement { public int X, Y, Width, Height; public double Score, Margin; public UniqueModel Model; public bool Fallback, Appearance; }

        /// <summary>
        /// Footprint that matched but not confidently. Models is the whole size group, and
        /// Evaluation is the shared cache entry that receives the recovery result.
        /// </summary>
        private sealed class PendingSlot { public int X, Y, Width, Height; public List<UniqueModel> Models; public FootprintEntry Evaluation; }

        /// <summary>
        /// All 256 samples visible, used for models whose correlation ignores socket or marker
        /// masking.
        /// </summary>
        private static readonly bool[] unmasked = Enumerable.Repeat(true, 256).ToArray();

        /// <summary>
        /// Returns candidate socket layouts in scaled-image pixels, and the first entry is always
        /// an empty layout meaning no sockets. Only widths 1 and 2 with height of at least 2 get
        /// real layouts. Points are relative to the footprint's top-left at 24 pixels per cell, so
        /// height * 12 is the vertical centre. A layout is kept when at least max(1, (n*2+2)/3) of
        /// its n points pass lenient FindSocket with margin 9: 1 of 1, 2 of 2, 2 of 3, 3 of 4 and 4
        /// of 6.
        /// </summary>
        internal static List<List<Point>> BuildSocketPatterns(byte[] pixels, float[] gray, int side, int col, int row, int width, int height)
        {
            List<List<Point>> patterns = new List<List<Point>> { new List<Point>() }, layouts = new List<List<Point>>();
            if (width < 1 || width > 2 || height < 2) return patterns;
            if (width == 1)
            {
                // One-wide items: a single centre socket, or a pair 24 pixels apart around the
                // centre. Height 3 adds a column of three and a top-and-bottom pair at the end
                // cells' centres, for example y = 12 and 60.
                layouts.Add(new List<Point> { new Point(12, height * 12) });
                layouts.Add(new List<Point> { new Point(12, height * 12 - 12), new Point(12, height * 12 + 12) });
                if (height >= 3)
                {
                    layouts.Add(new List<Point> { new Point(12, height * 12 - 24), new Point(12, height * 12), new Point(12, height * 12 + 24) });
                    layouts.Add(new List<Point> { new Point(12, 12), new Point(12, height * 24 - 12) });
                }
            }
            else
            {
                // Two-wide items: one socket at the horizontal middle (x = 24), a side-by-side
                // pair at the column centres (12 and 36), and two diagonal pairs offset 6 pixels
                // up and down.
                layouts.AddRange(new List<List<Point>> {
                    new List<Point> { new Point(24, height * 12) },
                    new List<Point> { new Point(12, height * 12), new Point(36, height * 12) },
                    new List<Point> { new Point(12, height * 12 - 6), new Point(36, height * 12 + 6) },
                    new List<Point> { new Point(12, height * 12 + 6), new Point(36, height * 12 - 6) }
                });
                // Cross product of both columns with two rows 12 pixels above and below the
                // centre, giving a 2x2 block of four points.
                layouts.Add(new int[] { 12, 36 }.SelectMany(x => new int[] { height * 12 - 12, height * 12 + 12 }, (x, y) => new Point(x, y)).ToList());
                if (height >= 3)
                {
                    // Height 3 and up: a vertical line of three from the top cell's centre through
                    // the middle to the bottom cell's centre.
                    layouts.Add(new List<Point> { new Point(24, 12), new Point(24, height * 12), new Point(24, height * 24 - 12) });
                    layouts.Add(new int[] { 12, 36 }.SelectMany(x => new int[] { height * 12 - 12, height * 12 + 12 }, (x, y) => new Point(x, y)).ToList());
                    // Six points, made of both columns times the top, middle and bottom rows.
                    layouts.Add(new int[] { 12, 36 }.SelectMany(x => new int[] { 12, height * 12, height * 24 - 12 }, (x, y) => new Point(x, y)).ToList());
                }
                // Vertical pair on the middle column, and for height 4 a column of three at y =
                // 24, 48 and 72.
                layouts.Add(new List<Point> { new Point(24, height * 12 - 12), new Point(24, height * 12 + 12) });
                if (height == 4) layouts.Add(new List<Point> { new Point(24, 24), new Point(24, 48), new Point(24, 72) });
                if (height >= 3)
                {
                    // Triangles of three, one with two points above and one below, and the mirror.
                    layouts.Add(new List<Point> { new Point(12, height * 12 - 12), new Point(36, height * 12 - 12), new Point(24, height * 12 + 12) });
                    layouts.Add(new List<Point> { new Point(24, height * 12 - 12), new Point(12, height * 12 + 12), new Point(36, height * 12 + 12) });
                }
            }
            foreach (List<Point> layout in layouts)
            {
                // Shifts the relative layout into absolute pixels of the resampled stash image.
                List<Point> placed = layout.Select(p => new Point(col * 24 + p.X, row * 24 + p.Y)).ToList();
                int found = placed.Count(p => FindSocket(pixels, gray, side, p.X, p.Y, 9, true).HasValue);
                if (found >= Math.Max(1, (layout.Count * 2 + 2) / 3)) patterns.Add(placed);
            }
            return patterns;
        }

        /// <summary>
        /// Builds a 16x16 visibility mask for the footprint, in which a sample is clear unless its
        /// centre lies within radius pixels of a socket. The sample centre is col*24 +
        /// (sx+.5)*width*24/16 + offsetX, so for width 2 and sx = 0 it sits 1.5 pixels in. An empty
        /// socket list gives an all-true mask.
        /// </summary>
        internal static bool[] BuildClearanceMask(List<Point> sockets, int width, int height, int col, int row, double offsetX, double offsetY, int radius = 10)
        {
            bool[] mask = new bool[256];
            for (int sy = 0; sy < 16; sy++)
                for (int sx = 0; sx < 16; sx++)
                {
                    double x = col * 24 + (sx + .5) * width * 24.0 / 16 + offsetX, y = row * 24 + (sy + .5) * height * 24.0 / 16 + offsetY;
                    bool clear = true;
                    foreach (Point socket in sockets) if ((socket.X - x) * (socket.X - x) + (socket.Y - y) * (socket.Y - y) <= radius * radius) { clear = false; break; }
                    mask[sy * 16 + sx] = clear;
                }
            return mask;
        }

        /// <summary>
        /// Sample is used when the model's foreground (or strong foreground) has it. Only weapon
        /// and armour models also require it to be clear of sockets, so the clearance mask has no
        /// effect on other categories.
        /// </summary>
        private static bool[] CombineMask(UniqueModel model, bool[] clearance, bool strong = false)
        {
            bool[] mask = new bool[256];
            for (int i = 0; i < mask.Length; i++) mask[i] = (strong ? model.StrongForeground[i] : model.Foreground[i]) && (!IsWeaponOrArmour(model) || clearance[i]);
            return mask;
        }

        /// <summary>
        /// Second-chance identification for a pending footprint. Candidates are widened with aspect
        /// and catalogue models of the same size, with Distinct removing repeated instances. A
        /// non-null ModelMatcher result is returned at once. Otherwise, for each socket layout and
        /// radius, the four best candidates are shortlisted and probed at 81 half-pixel shifts with
        /// both masks. A hit is accepted only if it clears a visibility-dependent threshold, beats
        /// the score so far and leads every other item by a margin. Because each accepted hit must
        /// exceed the previous score, the return value is the highest-scoring accepted model, or
        /// null if none was accepted.
        /// </summary>
        private UniqueModel RecoverModel(List<UniqueModel> candidates, byte[] pixels, float[] gray, double[][] sums, int stride, int side, int col, int row, int width, int height, out double score, out double runner)
        {
            score = 0; runner = 0;
            UniqueModel chosen = null;
            candidates = candidates.Concat(aspectModels.Where(m => m.Width == width && m.Height == height)).Concat(catalogueModels.Where(m => m.Width == width && m.Height == height)).Distinct().ToList();
            UniqueModel verified = verifiedAppearance.FindBestMatch((x, y) => SampleFeatures(sums, stride, side, col, row, width, height, x, y), candidates, pixels, gray, side, col, row, width, height, out score, out runner);
            if (verified != null) return verified;
            // Shift caches indexed (dy+4)*9 + dx+4, so slot 40 is the unshifted sample. Features
            // do not depend on sockets and are shared across every layout, while the spatial masks
            // are rebuilt per layout and radius.
            float[][] features = new float[81][];
            features[40] = SampleFeatures(sums, stride, side, col, row, width, height, 0, 0);
            // Socket layouts are only searched when some candidate is a weapon or armour, because
            // CombineMask ignores clearance for the rest.
            foreach (List<Point> sockets in candidates.Any(IsWeaponOrArmour) ? BuildSocketPatterns(pixels, gray, side, col, row, width, height) : new List<List<Point>> { new List<Point>() })
            {
                // The wider 12-pixel radius is only tried when the layout actually has sockets.
                foreach (int radius in sockets.Count == 0 ? new int[] { 10 } : new int[] { 10, 12 })
                {
                    bool[][] spatial = new bool[81][];
                    spatial[40] = BuildClearanceMask(sockets, width, height, col, row, 0, 0, radius);
                    // Shortlist rank takes the better of the weak and strong foreground masks at
                    // zero shift, and passes 72 as the minimum argument.
                    List<ModelScore<UniqueModel, double>> top = candidates.Select(m => new ModelScore<UniqueModel, double>(m, Math.Max(Correlate(features[40], m.Pixels, CombineMask(m, spatial[40], false), 72), Correlate(features[40], m.Pixels, CombineMask(m, spatial[40], true), 72)))).OrderByDescending(c => c.Score).Take(4).ToList();
                    // Trace output is produced only for the cell at column 6, row 6.
                    if (Diagnostic != null && col == 6 && row == 6) Diagnostic(col + "," + row + " AP " + width + "x" + height + " sockets=" + sockets.Count + " radius=" + radius + " " + string.Join(";", top.Select(c => c.Model.name + "=" + c.Score.ToString("F3"))));
                    foreach (ModelScore<UniqueModel, double> candidate in top)
                    {
                        if (candidate.Score < .75) continue;
                        UniqueModel model = candidate.Model;
                        // While a socket layout is active, only weapon or armour models may match,
                        // because only their masks exclude the socket areas.
                        if (sockets.Count > 0 && !IsWeaponOrArmour(model)) continue;
                        foreach (bool strong in new bool[] { false, true })
                            for (int dy = -4; dy <= 4; dy++)
                                for (int dx = -4; dx <= 4; dx++)
                                {
                                    int index = (dy + 4) * 9 + dx + 4;
                                    double x = dx * .5, y = dy * .5;
                                    if (spatial[index] == null) spatial[index] = BuildClearanceMask(sockets, width, height, col, row, x, y, radius);
                                    bool[] mask = CombineMask(model, spatial[index], strong);
                                    if (features[index] == null) features[index] = SampleFeatures(sums, stride, side, col, row, width, height, x, y);
                                    float[] sample = features[index];
                                    double primary = Correlate(sample, model.Pixels, mask, 72);
                                    int visible = mask.Count(v => v);
                                    // Required correlation rises as fewer samples are visible:
                                    // under 32 visible needs .98, under 48 needs .96, otherwise
                                    // .94.
                                    if (primary < (visible < 32 ? .98 : visible < 48 ? .96 : .94) || primary <= score) continue;
                                    double secondary = 0;
                                    // Runner-up is the best other item under the same shift and
                                    // mask. Models sharing this name and category are treated as
                                    // the same item and do not compete.
                                    foreach (UniqueModel other in candidates)
                                        if (other.name != model.name || other.category != model.category) secondary = Math.Max(secondary, Correlate(sample, other.Pixels, mask, 72));
                                    // Lead needed is .2 when under 32 samples are visible, else
                                    // .14. For example, primary .96 against secondary .83 leads by
                                    // .13 and is rejected.
                                    if (primary - secondary < (visible < 32 ? .2 : .14)) continue;
                                    chosen = model; score = primary; runner = secondary;
                                }
                    }
                }
            }
            return chosen;
        }

        /// <summary>
        /// Hashes each 24x24 cell with FNV-1a over its 24 rows of 72 bytes. pixels must hold
        /// side*side*3 bytes with side = grid*24.
        /// </summary>
        private static ulong[] HashCells(byte[] pixels, int grid, int side)
        {
            ulong[] hashes = new ulong[grid * grid];
            for (int row = 0; row < grid; row++)
                for (int col = 0; col < grid; col++)
                {
                    ulong hash = 1469598103934665603UL;
                    for (int line = 0; line < 24; line++)
                    {
                        int start = ((row * 24 + line) * side + col * 24) * 3;
                        for (int i = start; i < start + 72; i++) hash = (hash ^ pixels[i]) * 1099511628211UL;
                    }
                    hashes[row * grid + col] = hash;
                }
            return hashes;
        }

        /// <summary>
        /// Combines the cell hashes of the footprint plus a one-cell border, clipped at the grid
        /// edge. A change beside the footprint, which shifted sampling and marker rings can reach,
        /// therefore also invalidates the cache entry.
        /// </summary>
        private static ulong HashFootprint(ulong[] cells, int grid, int col, int row, int width, int height)
        {
            ulong hash = 1469598103934665603UL;
            for (int y = Math.Max(0, row - 1); y < Math.Min(grid, row + height + 1); y++)
                for (int x = Math.Max(0, col - 1); x < Math.Min(grid, col + width + 1); x++)
                    hash = (hash ^ cells[y * grid + x]) * 1099511628211UL;
            return hash;
        }

        /// <summary>
        /// Returned and cached rows are separate objects, so a caller editing a returned list does
        /// not alter cachedRows.
        /// </summary>
        private static List<ItemReading> CopyRows(List<ItemReading> rows) { return rows.Select(r => CopyRow(r)).ToList(); }

        /// <summary>
        /// Only the listed properties are carried over; any other ItemReading member keeps its
        /// default.
        /// </summary>
        private static ItemReading CopyRow(ItemReading row)
        {
            return new ItemReading { Index = row.Index, SourceCell = row.SourceCell, Count = row.Count, DisplayCount = row.DisplayCount, RitualName = row.RitualName, RitualCategory = row.RitualCategory, RitualImage = row.RitualImage, ItemKey = row.ItemKey, Empty = row.Empty, Status = row.Status };
        }

        /// <summary>
        /// Loads every model set from files beside modelPath. Supplements come from the explicit
        /// path or UniqueSupplements.json, and the main models file is required. Catalogue models
        /// join models only when no model shares their name, category, width and height. Base icon
        /// models are appended without that check. Every model is then decoded and validated, so a
        /// bad entry throws here rather than during recognition.
        /// </summary>
        public GridRecognizer(string modelPath, string supplementPath = null, bool ritualQuotes = false)
        {
            this.ritualQuotes = ritualQuotes;
            supplements = IconModel.LoadModels(supplementPath ?? System.IO.Path.Combine(System.IO.Path.GetDirectoryName(modelPath), "UniqueSupplements.json"));
            aspectModels = System.IO.File.Exists(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(modelPath), "UniqueAspectModels.json")) ? new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<List<UniqueModel>>(System.IO.File.ReadAllText(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(modelPath), "UniqueAspectModels.json"))) : new List<UniqueModel>();
            models = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 4000000 }.Deserialize<List<UniqueModel>>(System.IO.File.ReadAllText(modelPath));
            string cataloguePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(modelPath), "UniqueCatalogModels.json");
            catalogueModels = System.IO.File.Exists(cataloguePath) ? new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 8000000 }.Deserialize<List<UniqueModel>>(System.IO.File.ReadAllText(cataloguePath)) : new List<UniqueModel>();
            // Merged catalogue models are the same instances as in catalogueModels.
            foreach (UniqueModel reference in catalogueModels) if (!models.Any(x => x.name == reference.name && x.category == reference.category && x.Width == reference.Width && x.Height == reference.Height)) models.Add(reference);
            verifiedAppearance = new ModelMatcher(System.IO.Path.GetDirectoryName(modelPath));
            string basePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(modelPath), "BaseIconModels.json");
            if (System.IO.File.Exists(basePath)) models.AddRange(new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<List<UniqueModel>>(System.IO.File.ReadAllText(basePath)));
            // Aspect and catalogue models are decoded too, because RecoverModel and the 2x3
            // pending check correlate against them.
            foreach (UniqueModel source in models.Concat(aspectModels).Concat(catalogueModels))
            {
                source.Pixels = Convert.FromBase64String(source.rgb);
                if (source.Pixels.Length != 768 || source.Width < 1 || source.Height < 1 || source.Width > 6 || source.Height > 6) throw new Exception("Invalid unique image model");
                // Foreground means the brightest channel is at least 30, and StrongForeground
                // raises that to 60. A pixel (40, 20, 10) is foreground but not strong.
                source.Foreground = Enumerable.Range(0, 256).Select(p => Math.Max(source.Pixels[p * 3], Math.Max(source.Pixels[p * 3 + 1], source.Pixels[p * 3 + 2])) >= 30).ToArray();
                source.StrongForeground = Enumerable.Range(0, 256).Select(p => Math.Max(source.Pixels[p * 3], Math.Max(source.Pixels[p * 3 + 1], source.Pixels[p * 3 + 2])) >= 60).ToArray();
            }
        }

        /// <summary>
        /// Reads a stride-by-stride integral table at fractional coordinates by weighting its four
        /// neighbours, clamping right and bottom to the last index. At x = 3.25 the result is .75
        /// of column 3 plus .25 of column 4. This lets SampleFeatures take box sums with half-pixel
        /// edges.
        /// </summary>
        private static double Bilinear(double[] values, int stride, double x, double y)
        {
            int left = (int)Math.Floor(x), top = (int)Math.Floor(y), right = Math.Min(stride - 1, left + 1), bottom = Math.Min(stride - 1, top + 1);
            double fx = x - left, fy = y - top;
            return values[top * stride + left] * (1 - fx) * (1 - fy) + values[top * stride + right] * fx * (1 - fy) + values[bottom * stride + left] * (1 - fx) * fy + values[bottom * stride + right] * fx * fy;
        }

        /// <summary>
        /// Includes merged catalogue and appended base models.
        /// </summary>
        public int ModelCount { get { return models.Count; } }
        public int AspectCount { get { return aspectModels.Count; } }
        public int SupplementCount { get { return supplements.Count; } }

        private static bool IsWeaponOrArmour(UniqueModel model) { return model.category == "UniqueWeapons" || model.category == "UniqueArmours"; }

        /// <summary>
        /// Builds a wider marker mask for the 12-grid weapon and armour recheck. Existing marker
        /// pixels are first grown by a radius-4 disk. A radius-11 disk is then added around each
        /// dark spot whose centre gray is under 25, whose 5x5 patch has at least 23 of 25 pixels
        /// under 30, and whose radius-9 ring has at least 13 of 16 points above 45. The result is a
        /// summed-area table with stride side+1 and a zero first row and column. The marker count
        /// over [left,right) x [top,bottom) is I[b,r] - I[b,l] - I[t,r] + I[t,l].
        /// </summary>
        private static int[] BuildMarkerIntegral(float[] gray, bool[] markers, int side)
        {
            bool[] mask = (bool[])markers.Clone();
            // Starting 4 pixels in keeps the dilation disk inside the image, so markers within 4
            // pixels of an edge are not grown.
            for (int y = 4; y < side - 4; y++)
                for (int x = 4; x < side - 4; x++)
                    if (markers[y * side + x])
                        for (int dy = -4; dy <= 4; dy++)
                            for (int dx = -4; dx <= 4; dx++)
                                if (dx * dx + dy * dy <= 16) mask[(y + dy) * side + x + dx] = true;
            Point[] ring = new Point[16];
            for (int i = 0; i < 16; i++) ring[i] = new Point((int)Math.Round(9 * Math.Cos(i * Math.PI / 8)), (int)Math.Round(9 * Math.Sin(i * Math.PI / 8)));
            // An 11-pixel inset keeps the radius-9 ring and the radius-11 disk in bounds.
            for (int y = 11; y < side - 11; y++)
                for (int x = 11; x < side - 11; x++)
                {
                    if (gray[y * side + x] >= 25) continue;
                    int dark = 0;
                    for (int dy = -2; dy <= 2; dy++) for (int dx = -2; dx <= 2; dx++) if (gray[(y + dy) * side + x + dx] < 30) dark++;
                    if (dark < 23) continue;
                    int bright = 0;
                    foreach (Point p in ring) if (gray[(y + p.Y) * side + x + p.X] > 45) bright++;
                    if (bright >= 13)
                        for (int dy = -11; dy <= 11; dy++)
                            for (int dx = -11; dx <= 11; dx++)
                                if (dx * dx + dy * dy <= 121) mask[(y + dy) * side + x + dx] = true;
                }
            int stride = side + 1;
            int[] integral = new int[stride * stride];
            // Each table entry is the running sum of its row plus the entry directly above it.
            for (int y = 0; y < side; y++)
            {
                int running = 0;
                for (int x = 0; x < side; x++)
                {
                    if (mask[y * side + x]) running++;
                    int index = (y + 1) * stride + x + 1;
                    integral[index] = integral[index - stride] + running;
                }
            }
            return integral;
        }

        /// <summary>
        /// Searches the 5x5 positions around a centre for a socket and returns the best-scoring
        /// one, or null. Each position measures mean gray, mean chroma (max minus min channel) and
        /// mean brightness over a 5x5 patch, then samples 16 points on rings of radius 9 and 6. A
        /// dark socket has mean gray under 25 with at least 10 bright outer points. A bright socket
        /// has gray over 60, chroma over 25, at least 8 light outer points and at least 8 inner
        /// points 20 darker than the mean. The margin must be at least 9 so the outer ring stays
        /// inside the image.
        /// </summary>
        private static Point? FindSocket(byte[] pixels, float[] gray, int side, int centreX, int centreY, int margin = 12, bool lenient = false)
        {
            Point? found = null;
            double bestScore = 0;
            for (int dy = -2; dy <= 2; dy++)
                for (int dx = -2; dx <= 2; dx++)
                {
                    int x = centreX + dx, y = centreY + dy;
                    if (x < margin || y < margin || x >= side - margin || y >= side - margin) continue;
                    double meanGray = 0, meanChroma = 0, meanBright = 0;
                    for (int oy = -2; oy <= 2; oy++)
                        for (int ox = -2; ox <= 2; ox++)
                        {
                            int index = (y + oy) * side + x + ox, offset = index * 3;
                            meanGray += gray[index];
                            int high = Math.Max(pixels[offset], Math.Max(pixels[offset + 1], pixels[offset + 2])), low = Math.Min(pixels[offset], Math.Min(pixels[offset + 1], pixels[offset + 2]));
                            meanChroma += high - low;
                            meanBright += high;
                        }
                    meanGray /= 25; meanChroma /= 25; meanBright /= 25;
                    int outerLight = 0, innerDark = 0, outerBright = 0, innerDim = 0;
                    for (int i = 0; i < 16; i++)
                    {
                        double angle = i * Math.PI / 8;
                        int outer = (y + (int)Math.Round(9 * Math.Sin(angle))) * side + x + (int)Math.Round(9 * Math.Cos(angle)), outerOffset = outer * 3;
                        if (gray[outer] > 40) outerLight++;
                        if (Math.Max(pixels[outerOffset], Math.Max(pixels[outerOffset + 1], pixels[outerOffset + 2])) > 65) outerBright++;
                        int inner = (y + (int)Math.Round(6 * Math.Sin(angle))) * side + x + (int)Math.Round(6 * Math.Cos(angle)), innerOffset = inner * 3;
                        if (gray[inner] < meanGray - 20) innerDark++;
                        if (Math.Max(pixels[innerOffset], Math.Max(pixels[innerOffset + 1], pixels[innerOffset + 2])) < meanBright - 25) innerDim++;
                    }
                    // Dark sockets score outerLight - meanGray/20, so 14 light points at gray 10
                    // score 13.5. Bright ones score innerDark, or the better of innerDark and
                    // innerDim when lenient, plus chroma/100.
                    bool dark = meanGray < 25 && outerLight >= 10;
                    bool bright = meanGray > 60 && meanChroma > 25 && outerLight >= 8 && innerDark >= 8;
                    // Lenient mode also accepts a bright socket judged on the maximum channel:
                    // brightness over 45, colourful or gray over 80, at least 8 bright outer
                    // points and at least 7 dimmer inner points.
                    if (lenient && meanBright > 45 && (meanChroma > 25 || meanGray > 80) && outerBright >= 8 && innerDim >= 7) bright = true;
                    if (!dark && !bright) continue;
                    double score = dark ? outerLight - meanGray / 20 : (lenient ? Math.Max(innerDark, innerDim) : innerDark) + meanChroma / 100;
                    if (score > bestScore) { bestScore = score; found = new Point(x, y); }
                }
            return found;
        }

        /// <summary>
        /// Returns sockets for two-wide items of height 2 or more; other sizes get an empty list.
        /// The probes sit at 25%, 50% and 75% of the width (x offsets 12, 24 and 36) on the
        /// vertical centre, using strict FindSocket with margin 12. A found point within 8 pixels
        /// on both axes of an earlier one is dropped.
        /// </summary>
        private static List<Point> FindMarkerCandidates(byte[] pixels, float[] gray, int side, int col, int row, int width, int height)
        {
            List<Point> candidates = new List<Point>();
            if (width != 2 || height < 2) return candidates;
            foreach (double fraction in new double[] { .25, .5, .75 })
            {
                Point? anchor = FindSocket(pixels, gray, side, col * 24 + (int)Math.Round(width * 24 * fraction), row * 24 + height * 12, 12, false);
                if (anchor.HasValue && !candidates.Any(p => Math.Abs(p.X - anchor.Value.X) < 8 && Math.Abs(p.Y - anchor.Value.Y) < 8)) candidates.Add(anchor.Value);
            }
            return candidates;
        }

        /// <summary>
        /// Computes 16x16 RGB box means of the footprint shifted by a fractional offset, using
        /// Bilinear on the integral tables. Grid edges use integer division before the offset is
        /// added, so a one-wide footprint gets boxes alternately 1 and 2 pixels wide. Edges are
        /// clamped to the image, and right and bottom stay at least one pixel past left and top, so
        /// the area is never zero.
        /// </summary>
        private static float[] SampleFeatures(double[][] sums, int stride, int side, int col, int row, int width, int height, double offsetX, double offsetY)
        {
            float[] features = new float[768];
            for (int sy = 0; sy < 16; sy++)
                for (int sx = 0; sx < 16; sx++)
                {
                    double left = Math.Max(0, Math.Min(side - 1, col * 24 + sx * width * 24 / 16 + offsetX));
                    double right = Math.Max(left + 1, Math.Min(side, col * 24 + (sx + 1) * width * 24 / 16 + offsetX));
                    double top = Math.Max(0, Math.Min(side - 1, row * 24 + sy * height * 24 / 16 + offsetY));
                    double bottom = Math.Max(top + 1, Math.Min(side, row * 24 + (sy + 1) * height * 24 / 16 + offsetY));
                    double area = (right - left) * (bottom - top);
                    int index = sy * 16 + sx;
                    for (int c = 0; c < 3; c++)
                        features[index * 3 + c] = (float)((Bilinear(sums[c], stride, right, bottom) - Bilinear(sums[c], stride, left, bottom) - Bilinear(sums[c], stride, right, top) + Bilinear(sums[c], stride, left, top)) / area);
                }
            return features;
        }

        /// <summary>
        /// Main-scan calls use the default minimum of 180, while recovery and variant checks pass
        /// 72 or 120.
        /// </summary>
        private static double Correlate(float[] features, byte[] pixels, bool[] mask, int minimum = 180) => CorrelationMath.MaskedCorrelation(features, pixels, mask, minimum);

        /// <summary>
        /// Calls without exclusions, so the whole-result cache can be read and refreshed.
        /// </summary>
        public List<ItemReading> Recognise(Bitmap screenshot, LayoutMatch layout, Size reference, List<MarketItem> prices, CancellationToken token = default(CancellationToken)) { return RecogniseWithExclusions(screenshot, layout, reference, prices, token, null); }

        /// <summary>
        /// excluded rectangles are in reference coordinates, matching GetCellBounds(reference,
        /// ...). When excluded is non-null, every cell touching one is blocked and the result cache
        /// is neither read nor written.
        /// </summary>
        internal List<ItemReading> RecogniseWithExclusions(Bitmap screenshot, LayoutMatch layout, Size reference, List<MarketItem> prices, CancellationToken token, IList<Rectangle> excluded)
        {
            // Grid size comes from the layout name, and every cell is normalised to 24 pixels.
            int grid = StashDetector.GetStashSize(layout.Name), cell = 24, side = grid * cell;
            byte[] pixels;
            Rectangle crop;
            using (Bitmap scaled = new Bitmap(side, side, PixelFormat.Format24bppRgb))
            {
                // Trims two reference pixels from each side, scaled to the screenshot. With
                // reference width 600 and area width 1200, the crop starts 4 pixels in and is
                // round(596*1200/600) = 1192 pixels wide.
                crop = new Rectangle(layout.Area.X + (int)Math.Round((double)(2 * layout.Area.Width) / reference.Width), layout.Area.Y + (int)Math.Round((double)(2 * layout.Area.Height) / reference.Height), (int)Math.Round((double)((reference.Width - 4) * layout.Area.Width) / reference.Width), (int)Math.Round((double)((reference.Height - 4) * layout.Area.Height) / reference.Height));
                using (Graphics graphics = Graphics.FromImage(scaled))
                {
                    graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
                    graphics.DrawImage(screenshot, new Rectangle(0, 0, side, side), crop, GraphicsUnit.Pixel);
                }
                BitmapData data = scaled.LockBits(new Rectangle(0, 0, side, side), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                pixels = new byte[side * side * 3];
                // Rows are copied one by one because data.Stride can include padding beyond side*3
                // bytes.
                for (int y = 0; y < side; y++) Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), pixels, y * side * 3, side * 3);
                scaled.UnlockBits(data);
            }
            ulong[] cellHashes = HashCells(pixels, grid, side);
            ulong signature = 1469598103934665603UL;
            // Whole-image signature, which changes if any cell hash changes or cells swap places.
            foreach (ulong cellHash in cellHashes) { signature ^= cellHash; signature *= 1099511628211UL; }
            // The first price object's identity stands for the price list. A list rebuilt with new
            // objects misses the cache, and an empty list gives null.
            object priceToken = prices.Count > 0 ? prices[0] : null;
            // On a cache hit, IgnoredBaseCells keeps the values from the run that filled the
            // cache.
            if (excluded == null && cachedRows != null && cachedGrid == grid && cachedReference == reference && signature == cachedSignature && ReferenceEquals(priceToken, cachedPrices)) return CopyRows(cachedRows);
            // Footprint keys hold only position and size, so entries from another grid size are
            // discarded.
            if (footprintGrid != grid) { footprints.Clear(); footprintGrid = grid; }
            IgnoredBaseCells.Clear();

            bool[] markers = new bool[side * side];
            float[] gray = new float[side * side];
            // Gray is the plain mean of the three channel bytes.
            for (int i = 0; i < gray.Length; i++) gray[i] = (pixels[i * 3] + pixels[i * 3 + 1] + pixels[i * 3 + 2]) / 3f;
            int ringRadius = 5;
            Point[] ring = new Point[16];
            // Small-marker pass: a pixel darker than 25 with at least 12 of 16 radius-5 ring
            // points both above 45 and over 25 brighter than itself marks a disk of radius under 8
            // around it. The 9-pixel inset keeps that disk in bounds.
            for (int i = 0; i < 16; i++) ring[i] = new Point((int)Math.Round(ringRadius * Math.Cos(i * Math.PI / 8)), (int)Math.Round(ringRadius * Math.Sin(i * Math.PI / 8)));
            for (int y = ringRadius + 4; y < side - ringRadius - 4; y++)
                for (int x = ringRadius + 4; x < side - ringRadius - 4; x++)
                {
                    float centre = gray[y * side + x];
                    if (centre >= 25) continue;
                    int brighter = 0;
                    foreach (Point p in ring)
                    {
                        float value = gray[(y + p.Y) * side + x + p.X];
                        if (value > 45 && value - centre > 25) brighter++;
                    }
                    if (brighter >= 12)
                        for (int dy = -ringRadius - 3; dy <= ringRadius + 3; dy++)
                            for (int dx = -ringRadius - 3; dx <= ringRadius + 3; dx++)
                                if (dx * dx + dy * dy < 64) markers[(y + dy) * side + x + dx] = true;
                }

            // Integral tables for the three channels and for marker pixels, sharing stride side+1,
            // so any box sum costs four lookups.
            int stride = side + 1;
            double[][] sums = new double[3][];
            for (int c = 0; c < 3; c++) sums[c] = new double[stride * stride];
            int[] markerSums = new int[stride * stride];
            for (int y = 0; y < side; y++)
            {
                double[] running = new double[3];
                int runningMarkers = 0;
                for (int x = 0; x < side; x++)
                {
                    int index = (y + 1) * stride + x + 1, source = y * side + x;
                    for (int c = 0; c < 3; c++)
                    {
                        // Format24bppRgb stores bytes as blue, green, red, so 2-c makes sums[0]
                        // red and keeps feature channels in R, G, B order.
                        running[c] += pixels[source * 3 + 2 - c];
                        sums[c][index] = sums[c][index - stride] + running[c];
                    }
                    if (markers[source]) runningMarkers++;
                    markerSums[index] = markerSums[index - stride] + runningMarkers;
                }
            }

            // A cell counts as occupied when at least 2 of 16 probes, at offsets 4, 10, 16 and 22
            // on both axes, are tinted. A tinted probe is blue over red by more than 12 with blue
            // above 18, or red over blue by more than 12 with red above 22. A probe of red 40,
            // blue 20 is a hit.
            bool[] filled = new bool[grid * grid];
            for (int row = 0; row < grid; row++)
                for (int col = 0; col < grid; col++)
                {
                    int hits = 0;
                    for (int sy = 4; sy < cell; sy += 6)
                        for (int sx = 4; sx < cell; sx += 6)
                        {
                            int offset = ((row * cell + sy) * side + col * cell + sx) * 3, red = pixels[offset + 2], blue = pixels[offset];
                            if (blue > red + 12 && blue > 18 || red > blue + 12 && red > 22) hits++;
                        }
                    filled[row * grid + col] = hits >= 2;
                }
            bool[] blocked = new bool[grid * grid];
            if (excluded != null)
                for (int row = 0; row < grid; row++)
                    for (int col = 0; col < grid; col++)
                    {
                        Rectangle cellBounds = StashDetector.GetCellBounds(reference, grid, col, row, 1, 1);
                        blocked[row * grid + col] = excluded.Any(r => r.IntersectsWith(cellBounds));
                    }

            List<Placement> placements = new List<Placement>();
            List<PendingSlot> pending = new List<PendingSlot>();
            int[] markerIntegral = null;
            // Each size group is tried at every position where it fits. markerIntegral is built
            // lazily and at most once per call.
            foreach (IGrouping<string, UniqueModel> group in models.GroupBy(m => m.Width + "," + m.Height))
            {
                token.ThrowIfCancellationRequested();
                List<UniqueModel> sizeModels = group.ToList();
                int width = sizeModels[0].Width, height = sizeModels[0].Height;
                if (width > grid || height > grid) continue;
                for (int row = 0; row <= grid - height; row++)
                    for (int col = 0; col <= grid - width; col++)
                    {
                        token.ThrowIfCancellationRequested();
                        bool hasItem = false, isBlocked = false;
                        // Without exclusions the scan stops at the first occupied cell. With
                        // exclusions it checks every cell so any blocked one is seen.
                        for (int dy = 0; dy < height && !isBlocked && (excluded != null || !hasItem); dy++)
                            for (int dx = 0; dx < width; dx++)
                            {
                                int index = (row + dy) * grid + col + dx;
                                if (blocked[index]) { isBlocked = true; break; }
                                if (filled[index]) { hasItem = true; if (excluded == null) break; }
                            }
                        if (!hasItem || isBlocked) continue;
                        // Packs size and position into one key, assuming row and col below 32 and
                        // height below 8. For a 2x3 footprint at row 1, col 4 the key is
                        // ((2*8+3)*32+1)*32+4 = 19492.
                        int key = ((width * 8 + height) * 32 + row) * 32 + col;
                        ulong hash = HashFootprint(cellHashes, grid, col, row, width, height);
                        FootprintEntry entry;
                        // A cache hit reuses the confident placement and re-queues the footprint
                        // for recovery, where the memoised recovery result is reused.
                        if (footprints.TryGetValue(key, out entry) && entry.Hash == hash)
                        {
                            if (entry.Primary != null) placements.Add(entry.Primary);
                            if (entry.NeedsAppearance) pending.Add(new PendingSlot { X = col, Y = row, Width = width, Height = height, Models = sizeModels, Evaluation = entry });
                            continue;
                        }
                        // The entry is stored before evaluation, so the fields set below update
                        // the cache directly.
                        entry = new FootprintEntry { Hash = hash };
                        footprints[key] = entry;

                        float[] featureMap = new float[768];
                        bool[] valid = new bool[256];
                        for (int sy = 0; sy < 16; sy++)
                            for (int sx = 0; sx < 16; sx++)
                            {
                                int left = col * cell + sx * width * cell / 16, right = col * cell + (sx + 1) * width * cell / 16, top = row * cell + sy * height * cell / 16, bottom = row * cell + (sy + 1) * height * cell / 16;
                                int area = (right - left) * (bottom - top), topLeft = top * stride + left, topRight = top * stride + right, bottomLeft = bottom * stride + left, bottomRight = bottom * stride + right, index = sy * 16 + sx;
                                // A sample is valid when under 15% of its box is marker pixels.
                                // For a 3x4 box (area 12) that allows at most one marker pixel.
                                valid[index] = markerSums[bottomRight] - markerSums[bottomLeft] - markerSums[topRight] + markerSums[topLeft] < area * .15;
                                for (int c = 0; c < 3; c++) featureMap[index * 3 + c] = (float)((sums[c][bottomRight] - sums[c][bottomLeft] - sums[c][topRight] + sums[c][topLeft]) / area);
                            }
                        bool fallback = false;
                        double best = 0, runner = 0;
                        UniqueModel chosen = null;
                        foreach (UniqueModel model in sizeModels)
                        {
                            // Marker-masked correlation applies only to weapons and armour. Every
                            // match scan here tracks the top score in best and the second-highest
                            // in runner.
                            double score = Correlate(featureMap, model.Pixels, IsWeaponOrArmour(model) ? valid : unmasked);
                            if (score > best) { runner = best; best = score; chosen = model; } else if (score > runner) runner = score;
                        }

                        // Shift refinement for matches that are plausible (at least .45 for 1x1,
                        // else .65) but not confident. Confident means at least .88 with a lead of
                        // .12 or more. Larger sizes test only the chosen model, while 1x1 tests
                        // the top 8 overall plus the top 8 jewels.
                        if (chosen != null && best >= (width == 1 && height == 1 ? .45 : .65) && (best < .88 || best - runner < .12))
                        {
                            List<UniqueModel> candidates;
                            if (width != 1 || height != 1) candidates = new List<UniqueModel> { chosen };
                            else candidates = sizeModels.OrderByDescending(m => Correlate(featureMap, m.Pixels, IsWeaponOrArmour(m) ? valid : unmasked)).Take(8).Concat(sizeModels.Where(m => m.category == "UniqueJewels").OrderByDescending(m => Correlate(featureMap, m.Pixels, unmasked)).Take(8)).Distinct().ToList();
                            float[] resampled = null;
                            bool[] resampledMask = null;
                            double resampledScore = best;
                            // Every integer shift within 2 pixels except zero is tried. The shift
                            // whose candidates beat the unshifted best is then rescored against
                            // the whole size group, which may change the chosen model.
                            for (int dy = -2; dy <= 2; dy++)
                                for (int dx = -2; dx <= 2; dx++)
                                {
                                    if (dx == 0 && dy == 0) continue;
                                    float[] shifted = new float[768];
                                    bool[] shiftedMask = new bool[256];
                                    for (int sy = 0; sy < 16; sy++)
                                        for (int sx = 0; sx < 16; sx++)
                                        {
                                            int left = Math.Max(0, Math.Min(side - 1, col * cell + sx * width * cell / 16 + dx)), right = Math.Max(left + 1, Math.Min(side, col * cell + (sx + 1) * width * cell / 16 + dx)), top = Math.Max(0, Math.Min(side - 1, row * cell + sy * height * cell / 16 + dy)), bottom = Math.Max(top + 1, Math.Min(side, row * cell + (sy + 1) * height * cell / 16 + dy));
                                            int area = (right - left) * (bottom - top), topLeft = top * stride + left, topRight = top * stride + right, bottomLeft = bottom * stride + left, bottomRight = bottom * stride + right, index = sy * 16 + sx;
                                            shiftedMask[index] = markerSums[bottomRight] - markerSums[bottomLeft] - markerSums[topRight] + markerSums[topLeft] < area * .15;
                                            for (int c = 0; c < 3; c++) shifted[index * 3 + c] = (float)((sums[c][bottomRight] - sums[c][bottomLeft] - sums[c][topRight] + sums[c][topLeft]) / area);
                                        }
                                    double score = 0;
                                    foreach (UniqueModel model in candidates) score = Math.Max(score, Correlate(shifted, model.Pixels, IsWeaponOrArmour(model) ? shiftedMask : unmasked));
                                    if (score > resampledScore) { resampledScore = score; resampled = shifted; resampledMask = shiftedMask; }
                                }
                            if (resampled != null)
                            {
                                best = 0; runner = 0; chosen = null;
                                foreach (UniqueModel model in sizeModels)
                                {
                                    double score = Correlate(resampled, model.Pixels, IsWeaponOrArmour(model) ? resampledMask : unmasked);
                                    if (score > best) { runner = best; best = score; chosen = model; } else if (score > runner) runner = score;
                                }
                            }
                        }

                        // Two-by-one accessories that stay ambiguous get a finer search:
                        // half-pixel shifts up to 2 pixels, with bilinear sampling and no masks.
                        if (width == 2 && height == 1 && chosen != null && best >= .65)
                        {
                            if (best < .88 || best - runner < .12)
                                if (chosen.category == "UniqueAccessories")
                                {
                                    float[] candidate = null;
                                    double candidateScore = best;
                                    for (int dy = -4; dy <= 4; dy++)
                                        for (int dx = -4; dx <= 4; dx++)
                                        {
                                            double x = dx * .5, y = dy * .5;
                                            float[] shifted = new float[768];
                                            for (int sy = 0; sy < 16; sy++)
                                                for (int sx = 0; sx < 16; sx++)
                                                {
                                                    double left = Math.Max(0, Math.Min(side - 1, col * cell + sx * width * cell / 16.0 + x)), right = Math.Max(left + 1, Math.Min(side, col * cell + (sx + 1) * width * cell / 16.0 + x)), top = Math.Max(0, Math.Min(side - 1, row * cell + sy * height * cell / 16.0 + y)), bottom = Math.Max(top + 1, Math.Min(side, row * cell + (sy + 1) * height * cell / 16.0 + y)), area = (right - left) * (bottom - top);
                                                    int index = sy * 16 + sx;
                                                    for (int c = 0; c < 3; c++) shifted[index * 3 + c] = (float)((Bilinear(sums[c], stride, right, bottom) - Bilinear(sums[c], stride, left, bottom) - Bilinear(sums[c], stride, right, top) + Bilinear(sums[c], stride, left, top)) / area);
                                                }
                                            double score = 0;
                                            foreach (UniqueModel model in sizeModels) score = Math.Max(score, Correlate(shifted, model.Pixels, unmasked));
                                            if (score > candidateScore) { candidateScore = score; candidate = shifted; }
                                        }
                                    if (candidate != null)
                                    {
                                        best = 0; runner = 0; chosen = null;
                                        foreach (UniqueModel model in sizeModels)
                                        {
                                            double score = Correlate(candidate, model.Pixels, unmasked);
                                            if (score > best) { runner = best; best = score; chosen = model; } else if (score > runner) runner = score;
                                        }
                                    }
                                }
                        }

                        // On 12-wide grids, ambiguous weapon or armour matches are rechecked with
                        // the wider BuildMarkerIntegral mask. Shifts leaving fewer than 160 of 256
                        // samples visible are skipped.
                        if (grid == 12 && chosen != null && IsWeaponOrArmour(chosen) && best >= .65)
                        {
                            if (best < .88 || best - runner < .12)
                            {
                                if (markerIntegral == null) markerIntegral = BuildMarkerIntegral(gray, markers, side);
                                double alternativeBest = best, alternativeMargin = 0;
                                UniqueModel alternative = null;
                                for (int dy = -2; dy <= 2; dy++)
                                    for (int dx = -2; dx <= 2; dx++)
                                    {
                                        float[] shifted = new float[768];
                                        bool[] shiftedMask = new bool[256];
                                        for (int sy = 0; sy < 16; sy++)
                                            for (int sx = 0; sx < 16; sx++)
                                            {
                                                int left = Math.Max(0, Math.Min(side - 1, col * cell + sx * width * cell / 16 + dx)), right = Math.Max(left + 1, Math.Min(side, col * cell + (sx + 1) * width * cell / 16 + dx)), top = Math.Max(0, Math.Min(side - 1, row * cell + sy * height * cell / 16 + dy)), bottom = Math.Max(top + 1, Math.Min(side, row * cell + (sy + 1) * height * cell / 16 + dy));
                                                int area = (right - left) * (bottom - top), topLeft = top * stride + left, topRight = top * stride + right, bottomLeft = bottom * stride + left, bottomRight = bottom * stride + right, index = sy * 16 + sx;
                                                shiftedMask[index] = markerIntegral[bottomRight] - markerIntegral[bottomLeft] - markerIntegral[topRight] + markerIntegral[topLeft] < area * .15;
                                                for (int c = 0; c < 3; c++) shifted[index * 3 + c] = (float)((sums[c][bottomRight] - sums[c][bottomLeft] - sums[c][topRight] + sums[c][topLeft]) / area);
                                            }
                                        if (shiftedMask.Count(visible => visible) < 160) continue;
                                        double firstScore = 0, runnerScore = 0;
                                        UniqueModel firstModel = null;
                                        foreach (UniqueModel model in sizeModels)
                                        {
                                            double score = Correlate(shifted, model.Pixels, IsWeaponOrArmour(model) ? shiftedMask : unmasked);
                                            if (score > firstScore) { runnerScore = firstScore; firstScore = score; firstModel = model; }
                                            else runnerScore = Math.Max(runnerScore, score);
                                        }
                                        // An alternative must itself be a confident weapon or
                                        // armour match and beat the current best. The runner is
                                        // then rebuilt from the stored margin.
                                        if (firstModel != null && IsWeaponOrArmour(firstModel) && firstScore >= .88 && firstScore - runnerScore >= .12 && firstScore > alternativeBest)
                                        {
                                            alternative = firstModel; alternativeBest = firstScore; alternativeMargin = firstScore - runnerScore;
                                        }
                                    }
                                if (alternative != null)
                                {
                                    chosen = alternative;
                                    best = alternativeBest;
                                    runner = best - alternativeMargin;
                                }
                            }
                        }

                        // Socket-probe pass for weapons and armour at .5 or above that remain
                        // ambiguous. Samples within 12 pixels (144 squared) of a probed socket are
                        // hidden, and shifts leaving fewer than 120 visible are skipped.
                        // FindMarkerCandidates only returns points for two-wide items.
                        if (chosen != null && IsWeaponOrArmour(chosen) && best >= .5 && (best < .88 || best - runner < .12))
                        {
                            List<Point> markerCandidates = FindMarkerCandidates(pixels, gray, side, col, row, width, height);
                            if (markerCandidates.Count > 0)
                                for (int dy = -2; dy <= 2; dy++)
                                    for (int dx = -2; dx <= 2; dx++)
                                    {
                                        bool[] shiftedMask = new bool[256];
                                        for (int sy = 0; sy < 16; sy++)
                                            for (int sx = 0; sx < 16; sx++)
                                            {
                                                double x = col * 24 + (sx + .5) * width * 24.0 / 16 + dx, y = row * 24 + (sy + .5) * height * 24.0 / 16 + dy;
                                                shiftedMask[sy * 16 + sx] = !markerCandidates.Any(p => (p.X - x) * (p.X - x) + (p.Y - y) * (p.Y - y) <= 144);
                                            }
                                        if (shiftedMask.Count(visible => visible) < 120) continue;
                                        float[] shifted = SampleFeatures(sums, stride, side, col, row, width, height, dx, dy);
                                        double first = 0, second = 0;
                                        UniqueModel alternative = null;
                                        foreach (UniqueModel model in sizeModels)
                                        {
                                            double score = Correlate(shifted, model.Pixels, IsWeaponOrArmour(model) ? shiftedMask : unmasked);
                                            if (score > first) { second = first; first = score; alternative = model; } else second = Math.Max(second, score);
                                        }
                                        // Acceptance needs at least .9 with a lead of .14. best is
                                        // raised on each acceptance, so later shifts must beat the
                                        // improved score.
                                        if (alternative != null && IsWeaponOrArmour(alternative) && first >= .9 && first - second >= .14 && first > best) { best = first; runner = second; chosen = alternative; fallback = true; }
                                    }
                        }

                        // Supplement variants of this size are tried at .35 and up while
                        // ambiguous. Below .5 only conservative variants qualify. Non-conservative
                        // variants must share the chosen model's name and category.
                        if (chosen != null && best >= .35 && (best < .88 || best - runner < .12))
                        {
                            List<IconModel> variants = supplements.Where(v => v.Width == width && v.Height == height && (best >= .5 || v.conservative) && (v.conservative || v.Name == chosen.name && v.category == chosen.category)).ToList();
                            float[][] spatialFeatures = new float[81][];
                            foreach (IconModel variant in variants)
                            {
                                int visibleCount = variant.Visible.Count(v => v);
                                // Conservative variants need at least 24 visible samples. Others
                                // need 40, or 60 when best is under .78.
                                if (variant.conservative ? visibleCount < 24 : (visibleCount < 40 || (visibleCount < 60 && best < .78))) continue;
                                if (variant.conservative && Correlate(featureMap, variant.Pixels, variant.Visible, 72) < .65) continue;
                                for (int dy = -4; dy <= 4; dy++)
                                    for (int dx = -4; dx <= 4; dx++)
                                    {
                                        int spatial = (dy + 4) * 9 + dx + 4;
                                        if (spatialFeatures[spatial] == null) spatialFeatures[spatial] = SampleFeatures(sums, stride, side, col, row, width, height, dx * .5, dy * .5);
                                        float[] shifted = spatialFeatures[spatial];
                                        // Conservative variants need .97, and others need .97 with
                                        // under 60 visible samples or .94 otherwise. Every hit
                                        // must also beat the current best.
                                        double primary = Correlate(shifted, variant.Pixels, variant.Visible, variant.conservative ? 72 : 120);
                                        if (primary < (variant.conservative ? .97 : visibleCount < 60 ? .97 : .94) || primary <= best) continue;
                                        double secondary = 0;
                                        // Competitors are size-group models of a different item,
                                        // compared by name and category, or by image slug when the
                                        // variant names an image.
                                        foreach (UniqueModel ordinary in sizeModels)
                                            if (ordinary.name != variant.Name || ordinary.category != variant.category || (!string.IsNullOrEmpty(variant.image) && PriceLookup.SlugFromImage(ordinary.url) != PriceLookup.SlugFromImage(variant.image))) secondary = Math.Max(secondary, Correlate(shifted, ordinary.Pixels, variant.Visible, variant.conservative ? 72 : 120));
                                        if (primary - secondary < (variant.conservative ? .2 : .14)) continue;
                                        // An accepted variant maps back to the size-group model
                                        // with its name, category and slug. No such model means no
                                        // change.
                                        UniqueModel model = sizeModels.FirstOrDefault(m => m.name == variant.Name && m.category == variant.category && (string.IsNullOrEmpty(variant.image) || PriceLookup.SlugFromImage(m.url) == PriceLookup.SlugFromImage(variant.image)));
                                        if (model == null) continue;
                                        chosen = model; best = primary; runner = secondary; fallback = true;
                                    }
                            }
                        }

                        // The ModelMatcher check runs only when best is under .45. The 2x3 clause
                        // accepts weak scores down to .2 when an aspect model correlates at least
                        // .6 over its foreground.
                        if (chosen != null && (best >= .45 || verifiedAppearance.MatchesFeature(SampleFeatures(sums, stride, side, col, row, width, height, 0, 0), width, height) || (width == 2 && height == 3 && best >= .2 && aspectModels.Any(m => m.Width == width && m.Height == height && Correlate(featureMap, m.Pixels, m.Foreground, 72) >= .6))))
                        {
                            if (best < .88 || best - runner < .12) { entry.NeedsAppearance = true; pending.Add(new PendingSlot { X = col, Y = row, Width = width, Height = height, Models = sizeModels, Evaluation = entry }); }
                        }
                        if (Diagnostic != null && chosen != null) Diagnostic(col + "," + row + " " + width + "x" + height + " " + chosen.name + " " + best.ToString("F4") + " margin=" + (best - runner).ToString("F4") + " valid=" + valid.Count(v => v) + " raw=" + Correlate(featureMap, chosen.Pixels, unmasked).ToString("F4"));
                        // A confident match is recorded both in this call's placements and in the
                        // cache entry.
                        if (chosen != null && best >= .88 && best - runner >= .12) { entry.Primary = new Placement { X = col, Y = row, Width = width, Height = height, Model = chosen, Score = best, Margin = best - runner, Fallback = fallback }; placements.Add(entry.Primary); }
                    }
            }

            bool[] reserved = new bool[grid * grid];
            // First greedy pass, ranking primary placements before fallbacks and then by score,
            // claims cells for confident placements. Pending slots touching a claimed cell are
            // skipped. Recovered results do not claim cells, so pending slots may overlap each
            // other until the final pass.
            foreach (Placement placement in placements.OrderBy(p => p.Fallback ? 1 : 0).ThenByDescending(p => p.Score))
            {
                bool overlaps = false;
                for (int yy = 0; yy < placement.Height; yy++) for (int xx = 0; xx < placement.Width; xx++) if (reserved[(placement.Y + yy) * grid + placement.X + xx]) overlaps = true;
                if (overlaps) continue;
                for (int yy = 0; yy < placement.Height; yy++) for (int xx = 0; xx < placement.Width; xx++) reserved[(placement.Y + yy) * grid + placement.X + xx] = true;
            }
            foreach (PendingSlot slot in pending)
            {
                token.ThrowIfCancellationRequested();
                bool overlaps = false;
                for (int yy = 0; yy < slot.Height; yy++) for (int xx = 0; xx < slot.Width; xx++) if (reserved[(slot.Y + yy) * grid + slot.X + xx]) overlaps = true;
                if (overlaps) continue;
                UniqueModel recovered;
                double recoveredScore, recoveredRunner;
                // A memoised recovery is reused while the footprint hash is unchanged, including a
                // null result.
                if (slot.Evaluation.RecoveryReady) { recovered = slot.Evaluation.Recovered; recoveredScore = slot.Evaluation.RecoveryScore; recoveredRunner = slot.Evaluation.RecoveryRunner; }
                else
                {
                    recovered = RecoverModel(slot.Models, pixels, gray, sums, stride, side, slot.X, slot.Y, slot.Width, slot.Height, out recoveredScore, out recoveredRunner);
                    slot.Evaluation.RecoveryReady = true; slot.Evaluation.Recovered = recovered; slot.Evaluation.RecoveryScore = recoveredScore; slot.Evaluation.RecoveryRunner = recoveredRunner;
                }
                // Recovered matches are flagged Fallback and Appearance, so they rank last in the
                // final pass.
                if (recovered != null) placements.Add(new Placement { X = slot.X, Y = slot.Y, Width = slot.Width, Height = slot.Height, Model = recovered, Score = recoveredScore, Margin = recoveredScore - recoveredRunner, Fallback = true, Appearance = true });
            }

            List<ItemReading> result = new List<ItemReading>();
            bool[] reported = new bool[grid * grid];
            // Final greedy pass ranks primary first, then fallback, then appearance, each by
            // descending score. The first placement over free cells wins, and the cells of
            // UnknownBase matches are also marked reported.
            foreach (Placement placement in placements.OrderBy(p => p.Appearance ? 2 : p.Fallback ? 1 : 0).ThenByDescending(p => p.Score))
            {
                bool overlaps = false;
                for (int yy = 0; yy < placement.Height; yy++) for (int xx = 0; xx < placement.Width; xx++) if (reported[(placement.Y + yy) * grid + placement.X + xx]) overlaps = true;
                if (overlaps) continue;
                for (int yy = 0; yy < placement.Height; yy++) for (int xx = 0; xx < placement.Width; xx++) reported[(placement.Y + yy) * grid + placement.X + xx] = true;
                UniqueModel model = placement.Model;
                // ritualQuotes selects tiered lookup over plain name lookup. A model with an empty
                // name gets no price item.
                MarketItem item = string.IsNullOrEmpty(model.name) ? null : (ritualQuotes ? PriceLookup.FindTieredItem(prices, model.name, model.category, model.url, null) : PriceLookup.FindItemByName(prices, model.name, model.category, model.url));
                // UnknownBase matches produce no row; only their reference-space bounds are
                // recorded.
                if (model.category == "UnknownBase") { IgnoredBaseCells.Add(StashDetector.GetCellBounds(reference, grid, placement.X, placement.Y, placement.Width, placement.Height)); continue; }
                result.Add(new ItemReading { Index = result.Count + 1, SourceCell = StashDetector.GetCellBounds(reference, grid, placement.X, placement.Y, placement.Width, placement.Height), Count = 1L, RitualName = ritualQuotes ? model.name : null, RitualCategory = ritualQuotes ? model.category : null, RitualImage = ritualQuotes ? model.url : null, ItemKey = item == null ? null : item.Key, Status = "Unique: " + model.name + " / " + placement.Score.ToString("F2") });
            }
            int unknown = 0;
            // Occupied cells covered by no reported placement are summarised in one trailing row
            // with an empty SourceCell.
            for (int i = 0; i < filled.Length; i++) if (filled[i] && !reported[i]) unknown++;
            if (unknown > 0) result.Add(new ItemReading { Index = result.Count + 1, SourceCell = Rectangle.Empty, Status = "Unrecognised occupied cells: " + unknown });
            // Only unrestricted runs refresh the result cache, storing a copy of the rows.
            if (excluded == null) { cachedRows = CopyRows(result); cachedReference = reference; cachedGrid = grid; cachedSignature = signature; cachedPrices = priceToken; }
            return result;
        }

        /// <summary>
        /// Footprint verdicts persist across calls on this instance and are keyed by the packed
        /// size and position.
        /// </summary>
        private readonly Dictionary<int, FootprintEntry> footprints = new Dictionary<int, FootprintEntry>();
        /// <summary>
        /// Reference-space bounds of UnknownBase matches from the last computed run.
        /// </summary>
        internal readonly List<Rectangle> IgnoredBaseCells = new List<Rectangle>();
        private int footprintGrid;
        /// <summary>
        /// Optional trace sink; when it is null, no trace strings are built.
        /// </summary>
        internal Action<string> Diagnostic;
        private readonly List<UniqueModel> aspectModels, catalogueModels; private readonly ModelMatcher verifiedAppearance; private readonly List<IconModel> supplements; private readonly List<UniqueModel> models; private ulong cachedSignature; private int cachedGrid; private object cachedPrices; private Size cachedReference; private List<ItemReading> cachedRows; private readonly bool ritualQuotes;
    }
}
