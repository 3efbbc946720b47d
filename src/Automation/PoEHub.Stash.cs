/*
 * Checks GridRecognizer against stash images and throws an exception at the first failed
 * expectation; on success each entry point returns a multi-line report. FootprintTests pastes item
 * crops onto empty grid images, optionally recolours their flat background, and rescales the
 * result. It then requires exactly one reading, on the exact footprint, naming the expected unique
 * and carrying the price key. It also checks that plates holding only a coloured background and
 * socket rings yield no item. RecognitionHarness runs supplied screenshots at three scales and
 * checks listed targets and pairwise non-overlap. It also checks that every reading produced by
 * the assembly at oldBuildPath, called through reflection, is still produced.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using App.Vision;
using Widgets;

namespace Automation
{
    /// <summary>
    /// Builds every test image in memory from PNG fixtures, so nothing is written to disk; the only
    /// output is the check counts in the report.
    /// </summary>
    static class FootprintTests
    {
        /// <summary>
        /// Indexed by sample number. Index 0 is a 106x106 square that is later drawn into a 2x2
        /// footprint; the others are 106x159 and are drawn into 2x3 footprints.
        /// </summary>
        internal static readonly Rectangle[] Crops = new[] {
            new Rectangle(25, 3, 106, 106),
            new Rectangle(131, 3, 106, 159),
            new Rectangle(19, 5, 106, 159),
            new Rectangle(34, 14, 106, 159)
        };

        /// <summary>
        /// Parallel to Crops: Names[i] is the unique expected for Crops[i], and it also becomes the
        /// MarketItem name that the reading must match.
        /// </summary>
        static readonly string[] Names = new[] {
            "Constricting Command", "Atziri's Splendour", "The Brass Dome", "Cadiro's Gambit"
        };

        /// <summary>
        /// Returns 18 checks: 2 grid sizes × 3 fill colours × 3 scales. Each one passes only if no
        /// reading has a non-zero source cell.
        /// </summary>
        static int RunNegativePlates()
        {
            int checks = 0;
            foreach (int grid in new[] { 12, 24 })
            foreach (var color in new[] {
                Color.FromArgb(40, 0, 0), Color.FromArgb(0, 0, 30), Color.FromArgb(0, 40, 0) })
            {
                using (var bitmap = new Bitmap(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ItemGrids/stash-" + grid + ".png")))
                {
                    // The plate covers the footprint GetCellBounds returns for position (3,3), two
                    // cells wide and three high, in unscaled image coordinates.
                    var cells = StashDetector.GetCellBounds(bitmap.Size, grid, 3, 3, 2, 3);
                    using (var graphics = Graphics.FromImage(bitmap))
                    using (var brush = new SolidBrush(color))
                    using (var pen = new Pen(Color.Goldenrod, Math.Max(1f, cells.Width / 40f)))
                    {
                        graphics.FillRectangle(brush, cells);
                        for (int row = 0; row < 3; row++)
                        for (int column = 0; column < 2; column++)
                        {
                            // The radius is 0.18 of the two-cell footprint width, so each circle's
                            // diameter is 0.72 of one cell's width. Each circle is centred in one
                            // of the six cells, and the pen width is width/40, but at least 1
                            // pixel.
                            float outer = cells.Width * 0.18f;
                            float center = cells.Left + (column + 0.5f) * cells.Width / 2f;
                            float middle = cells.Top + (row + 0.5f) * cells.Height / 3f;
                            graphics.DrawEllipse(pen, center - outer, middle - outer, outer * 2, outer * 2);
                        }
                    }

                    // Rounded resizes. For example, a 600-pixel-wide plate becomes 800 pixels at
                    // 4/3 and 1200 at 2.
                    foreach (double scale in new double[] { 1, 4.0 / 3, 2 })
                    {
                        using (var copy = new Bitmap((int)Math.Round(bitmap.Width * scale), (int)Math.Round(bitmap.Height * scale)))
                        {
                            using (var graphics = Graphics.FromImage(copy))
                            {
                                graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
                                graphics.DrawImage(bitmap, new Rectangle(Point.Empty, copy.Size));
                            }
                            var engine = new GridRecognizer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UniqueModels.json"), null, false);
                            // The reference size passed is the unscaled bitmap size, so SourceCell
                            // values come back in unscaled coordinates. The price list is empty.
                            var matches = engine.Recognise(copy, new LayoutMatch
                            {
                                Name = "stash-" + grid,
                                Area = new Rectangle(Point.Empty, copy.Size)
                            }, bitmap.Size, new List<MarketItem>(), CancellationToken.None);
                            // Readings with a zero-width SourceCell are not tied to a cell and are
                            // ignored; any other reading counts as an invented item.
                            if (matches.Any(x => x.SourceCell.Width > 0))
                                throw new Exception("Background/socket-only plate misidentified as item");
                            checks++;
                        }
                    }
                }
            }
            return checks;
        }

        /// <summary>
        /// Runs 96 checks: 4 crops × 2 grids × 2 positions × 2 background variants × 3 scales. The
        /// negative plates run afterwards.
        /// </summary>
        public static string RunFootprintTests(string root)
        {
            var report = new List<string>();
            int checks = 0;
            var stopwatch = Stopwatch.StartNew();
            // Maps the crop index to a file: indices 0 and 1 both read sample0.png, index 2 reads
            // sample1.png and index 3 reads sample2.png.
            for (int sample = 0; sample < Crops.Length; sample++)
            using (var supplied = new Bitmap(Path.Combine(root, "sample" + (sample < 2 ? 0 : sample - 1) + ".png")))
            using (var crop = supplied.Clone(Crops[sample], System.Drawing.Imaging.PixelFormat.Format24bppRgb))
            {
                var sizes = new[] { 12, 24 };
                foreach (int grid in sizes)
                {
                    // The second position, (grid-2, grid-3), puts a 2x3 footprint flush with the
                    // last column and row. For a 12 grid that is (10,9). A two-row crop 0 stops
                    // one row short of the bottom.
                    var locations = new[] { new Point(0, 0), new Point(grid - 2, grid - 3) };
                    for (int slot = 0; slot < locations.Length; slot++)
                    foreach (bool switched in new[] { false, true })
                    using (var source = new Bitmap(crop))
                    {
                        // The switched variant recolours flat background pixels one at a time. In
                        // crop 3, dark reds (R 20–59, G and B under 10) become (0,0,30). In the
                        // other crops, dark blues (R and G under 12, B 12–49) become (40,0,0).
                        if (switched)
                        for (int y = 0; y < source.Height; y++)
                        for (int x = 0; x < source.Width; x++)
                        {
                            var pixel = source.GetPixel(x, y);
                            if (sample == 3 && pixel.R >= 20 && pixel.R < 60 && pixel.G < 10 && pixel.B < 10)
                                source.SetPixel(x, y, Color.FromArgb(0, 0, 30));
                            else if (sample != 3 && pixel.R < 12 && pixel.G < 12 && pixel.B >= 12 && pixel.B < 50)
                                source.SetPixel(x, y, Color.FromArgb(40, 0, 0));
                        }
                        // The canvas is reloaded for every variant, so earlier pastes never remain
                        // on the grid.
                        using (var canvas = new Bitmap(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ItemGrids/stash-" + grid + ".png")))
                        {
                            int rows = sample == 0 ? 2 : 3;
                            var dest = StashDetector.GetCellBounds(canvas.Size, grid, locations[slot].X, locations[slot].Y, 2, rows);
                            using (var graphics = Graphics.FromImage(canvas))
                            {
                                graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
                                // The crop is stretched to fill the footprint rectangle, whatever
                                // its pixel size.
                                graphics.DrawImage(source, dest);
                            }
                            foreach (double scale in new[] { 1, 4.0 / 3, 2 })
                            using (var copy = new Bitmap((int)Math.Round(canvas.Width * scale), (int)Math.Round(canvas.Height * scale)))
                            {
                                using (var graphics = Graphics.FromImage(copy))
                                {
                                    graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
                                    graphics.DrawImage(canvas, new Rectangle(Point.Empty, copy.Size));
                                }
                                // A single priced entry is supplied, so a correct reading must
                                // carry its Key.
                                var prices = new List<MarketItem>
                                {
                                    new MarketItem { Name = Names[sample], Category = "UniqueArmours", Id = "fixture-" + sample, Value = 100 }
                                };
                                var engine = new GridRecognizer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UniqueModels.json"), null, false);
                                var trace = new List<string>();
                                // Keeps only diagnostic messages that start with "X,Y " for the
                                // pasted position. They are printed ahead of the failure text to
                                // explain a miss.
                                engine.Diagnostic = message =>
                                {
                                    if (message.StartsWith(locations[slot].X + "," + locations[slot].Y + " ")) trace.Add(message);
                                };
                                var matches = engine.Recognise(copy, new LayoutMatch
                                {
                                    Name = "stash-" + grid,
                                    Area = new Rectangle(Point.Empty, copy.Size)
                                }, canvas.Size, prices, CancellationToken.None);
                                var found = matches.Where(x => x.SourceCell.Width > 0).ToList();
                                // Compares with dest, which was computed on the unscaled canvas.
                                // This works because Recognise receives canvas.Size as the
                                // reference size even though it reads the rescaled copy.
                                if (!found.Any(x => x.SourceCell == dest && x.Status.StartsWith("Unique: " + Names[sample] + " /") && x.ItemKey == prices[0].Key))
                                    throw new Exception(String.Join(Environment.NewLine, trace) + Environment.NewLine + "Missing " + Names[sample] + " grid=" + grid + " scale=" + scale + " location=" + locations[slot] + " changed background=" + switched + " found=" + String.Join(";", found.Select(x => x.Status)));
                                // Runs after the identity check, so a correct match accompanied by
                                // any extra object still fails.
                                if (found.Count != 1) throw new Exception("Extra object on single-item mesh: " + string.Join(";", found.Select(x => x.Status)));
                                checks++;
                            }
                        }
                    }
                }
            }
            report.Add("PASS: " + checks + " priced identity/whole-footprint checks, one object per item, empty surrounding cells not labelled.");
            // Fixed descriptive text; nothing in it is computed from the run.
            report.Add("Four original supplied Full HD fragments, including six filled sockets, four filled sockets, one empty socket, and unavailable red-background quiver. Tests compose these item crops on empty 12x12 and 24x24 meshes at two positions and switch flat background pixels in a controlled variant. 2K/4K are controlled 4/3x and 2x rescaling, not new native game captures.");
            report.Add("PASS: " + RunNegativePlates() + " negative red/blue/green socket-only plates: no invented unique items.");
            // The stopwatch started before the footprint loop, so the elapsed time also covers
            // RunNegativePlates, which has already run inside the line above.
            report.Add("Elapsed " + stopwatch.Elapsed.TotalSeconds.ToString("F2") + "s (test workload; not game FPS measurement). No new screenshot-trained models: recovery uses existing catalogue features and independent socket-layout masks.");
            return string.Join(Environment.NewLine, report);
        }
    }

    static class RecognitionHarness
    {
        /// <summary>
        /// Includes non-public constructors, so the reflected types can be created even if their
        /// constructors are not public.
        /// </summary>
        static object CreateInstance(Type type, params object[] args)
        {
            return Activator.CreateInstance(type, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, args, null);
        }

        /// <summary>
        /// Drives the external assembly entirely by type and member name. It returns one string per
        /// reading with a non-zero cell: the Rectangle's ToString, a space, and the status up to
        /// its first '/'. RunCropTests rebuilds exactly this format, so the two must stay in step.
        /// </summary>
        static List<string> ReadWithOldBuild(Assembly build, string modelsPath, Bitmap image, Rectangle area)
        {
            var matchType = build.GetType("PoeHubStash.TemplateMatch");
            var match = CreateInstance(matchType);
            matchType.GetField("Name").SetValue(match, "stash-12");
            matchType.GetField("Area").SetValue(match, area);
            var reader = CreateInstance(build.GetType("PoeHubStash.UniqueReader"), modelsPath);
            var items = CreateInstance(typeof(List<>).MakeGenericType(build.GetType("PoeHubStash.MarketItem")));
            // Uses the same fixed 638x638 reference size as the current run and an empty list of
            // the assembly's own MarketItem type.
            var readings = (IEnumerable)reader.GetType().GetMethod("Read").Invoke(reader, new object[] { image, match, new Size(638, 638), items });
            var result = new List<string>();
            foreach (var reading in readings)
            {
                var cell = (Rectangle)reading.GetType().GetField("SourceCell").GetValue(reading);
                if (cell.Width > 0)
                    result.Add(cell + " " + ((string)reading.GetType().GetField("Status").GetValue(reading)).Split('/')[0]);
            }
            return result;
        }

        /// <summary>
        /// Loads the external assembly once. It then runs 3 samples × 3 scales, giving 66 target
        /// checks (6 + 7 + 9 targets per scale) plus one retained check per external reading.
        /// </summary>
        public static string RunCropTests(string sampleDirectory, string oldBuildPath)
        {
            var report = new List<string>();
            var oldBuild = Assembly.LoadFile(Path.GetFullPath(oldBuildPath));
            int targetChecks = 0, retainedChecks = 0;
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // One array per sample. Each entry holds column, row, width in cells, height in cells
            // and the expected unique name. The same names can appear at several cells.
            var targets = new object[][][] { new [] {
              new object[]{ 8, 0, 1, 1, "Andvarius" }, new object[]{ 7, 1, 1, 1, "Andvarius" }, new object[]{ 8, 1, 1, 1, "Andvarius" },
              new object[]{ 10, 10, 2, 1, "Mageblood" }, new object[]{ 10, 11, 2, 1, "Mageblood" }, new object[]{ 10, 7, 2, 2, "Alpha's Howl" }
            }, new [] {
              new object[]{ 8, 0, 2, 3, "Ghostwrithe" }, new object[]{ 10, 0, 2, 3, "Ghostwrithe" }, new object[]{ 8, 5, 2, 2, "Wanderlust" },
              new object[]{ 4, 5, 2, 2, "Bushwhack" }, new object[]{ 0, 6, 2, 2, "Luminous Pace" }, new object[]{ 8, 7, 2, 2, "Cornathaum" }, new object[]{ 10, 3, 2, 2, "Amor Mandragora" }
            }, new [] {
              new object[]{ 9, 0, 1, 1, "Defiance of Destiny" }, new object[]{ 10, 0, 1, 1, "Blackflame" }, new object[]{ 7, 4, 1, 1, "Rite of Passage" },
              new object[]{ 7, 5, 1, 1, "Rite of Passage" }, new object[]{ 7, 6, 1, 1, "Rite of Passage" }, new object[]{ 7, 7, 1, 1, "Rite of Passage" },
              new object[]{ 7, 9, 1, 1, "Rite of Passage" }, new object[]{ 7, 10, 1, 1, "Rite of Passage" }, new object[]{ 7, 11, 1, 1, "Rite of Passage" }
            } };
            for (int sample = 0; sample < 3; sample++)
            using (var supplied = new Bitmap(Path.Combine(sampleDirectory, "sample" + sample + ".png")))
                foreach (var scale in new[] { 1, .75, 1.5 })
                {
                    using (var native = new Bitmap((int)Math.Round(supplied.Width * scale), (int)Math.Round(supplied.Height * scale)))
                    {
                        using (var graphics = Graphics.FromImage(native))
                        {
                            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                            graphics.DrawImage(supplied, new Rectangle(Point.Empty, native.Size));
                        }

                        // The grid origin is (18,166) for samples 0 and 1 and (20,213) for sample
                        // 2, with a side of 848, all scaled and then rounded. At scale .75,
                        // Math.Round's round-half-to-even gives 13.5 → 14, 124.5 → 124 and 848 →
                        // 636.
                        var gridArea = new Rectangle((int)Math.Round((sample == 2 ? 20 : 18) * scale), (int)Math.Round((sample == 2 ? 213 : 166) * scale), (int)Math.Round(848 * scale), (int)Math.Round(848 * scale));
                        var engine = new GridRecognizer(Path.Combine(baseDirectory, "UniqueModels.json"), null, false);
                        // Prices are built from the distinct names of all three samples, in order
                        // of first appearance, so Andvarius is test-0, Mageblood is test-1 and
                        // Alpha's Howl is test-2. Category is chosen by name, and any unlisted
                        // name falls to UniqueArmours.
                        var prices = targets.SelectMany(x => x)
                            .Select(x => (string)x[4]).Distinct()
                            .Select((name, id) => new MarketItem
                            {
                                Name = name,
                                Category = name == "Amor Mandragora" ? "UniqueWeapons" : name == "Rite of Passage" ? "UniqueCharms" :
                                  (new[] { "Andvarius", "Mageblood", "Defiance of Destiny", "Blackflame" }.Contains(name) ? "UniqueAccessories" : "UniqueArmours"),
                                Id = "test-" + id,
                                Value = 100
                            }).ToList();
                        // The 638x638 reference size makes SourceCell comparable with
                        // GetCellBounds on a 12 grid of that size, at every scale.
                        var matches = engine.Recognise(native, new LayoutMatch
                        {
                            Name = "stash-12",
                            Area = gridArea
                        }, new Size(638, 638), prices, CancellationToken.None);
                        var found = matches.Where(x => x.SourceCell.Width > 0).ToList();
                        foreach (var expected in targets[sample])
                        {
                            var exactCell = StashDetector.GetCellBounds(new Size(638, 638), 12, (int)expected[0], (int)expected[1], (int)expected[2], (int)expected[3]);
                            // A non-null ItemKey shows the reading was tied to a supplied price
                            // entry.
                            Func<ItemReading, bool> match = x => x.SourceCell == exactCell && x.Status.StartsWith("Unique: " + (string)expected[4] + " /") && x.ItemKey != null;
                            if (!found.Any(match))
                                throw new Exception("Missing " + expected[4] + " sample=" + sample + " at=" + expected[0] + "," + expected[1] + " scale=" + scale);
                            targetChecks++;
                        }
                        // The pairwise test covers every found reading, not only the targets, so
                        // any two footprints sharing a pixel fail.
                        for (int left = 0; left < found.Count; left++)
                        for (int right = left + 1; right < found.Count; right++)
                            if (found[left].SourceCell.IntersectsWith(found[right].SourceCell)) throw new Exception("Overlap");
                        // The models file is read from the directory holding the external
                        // assembly, not from the current base directory.
                        var oldPath = Path.Combine(Path.GetDirectoryName(oldBuildPath), "UniqueModels.json");
                        var oldRecognised = ReadWithOldBuild(oldBuild, oldPath, native, gridArea);
                        foreach (var key in oldRecognised)
                        {
                            // Rebuilds the key format produced by ReadWithOldBuild, including the
                            // space before the slash. An exact string match is required.
                            Func<ItemReading, bool> match = x => x.SourceCell + " " + x.Status.Split('/')[0] == key;
                            if (!found.Any(match)) throw new Exception("Lost old recognition: " + key);
                            retainedChecks++;
                        }
                        report.Add("PASS supplied crop " + sample + " scale=" + scale + " targets=" + targets[sample].Length + " old retained=" + oldRecognised.Count + " current=" + found.Count);
                    }
                }
            report.Add("PASS: " + targetChecks + " priced target checks; " + retainedChecks + " prior identities/footprints retained; no overlaps. Scale 1 uses supplied 2K crops; .75 and 1.5 are controlled Full HD/4K rescaling, not new native captures. Second Mageblood is partially cropped in source; only visible icon features are used.");
            return String.Join(Environment.NewLine, report);
        }
    }
}
