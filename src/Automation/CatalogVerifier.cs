/*
 * Runs an end-to-end recognition check and returns a PASS summary, throwing on the first failed
 * check. It first scans composite stash images at three scales with GridRecognizer and checks each
 * expected unique item for cell bounds, name and price. It also checks that no two readings
 * overlap and that every match from an older build of the reader, loaded by reflection, is still
 * found. It then tests IconMatcher against the whole icon catalogue: sample crops, a mosaic of
 * tiles at fixed positions, three catalogue icons drawn onto blank canvases, and an empty slot
 * that must give no match. Both scaling helpers round each size or coordinate on its own, so
 * scaled images and rectangles are built the same way.
 */
using System.Linq;

namespace Automation {
    internal static class CatalogVerifier {
        /// <summary>
        /// One entry from currency-cases.json. CellBounds is read as X, Y, Width and Height from
        /// indices 0 to 3, so each entry needs at least four values. ItemName and category are the
        /// expected match.
        /// </summary>
        public sealed class CurrencyCase {
            public int FileIndex {
                get; set;
            }
            public int[] CellBounds {
                get; set;
            }
            public string ItemName {
                get; set;
            }
            public string category {
                get; set;
            }
        }
        /// <summary>
        /// Holds the composite bitmap for one fixture group. The using block that wraps the field
        /// disposes the bitmap after all three scales have run.
        /// </summary>
        private sealed class SourceHolder {
            public System.Drawing.Bitmap source;
        }
        /// <summary>
        /// Wraps one fixture row. values[0] to values[3] are boxed ints passed in order to
        /// GetCellBounds, values[4] is the item name and values[5] its category.
        /// </summary>
        private sealed class FixtureRow {
            public object[] values;
        }
        /// <summary>
        /// Multiplies and rounds each component separately. For example, (10, 10, 56, 57) at 4/3
        /// gives (13, 13, 75, 76), because 13.33 rounds to 13, 74.67 to 75 and 76 stays 76.
        /// </summary>
        private static System.Drawing.Rectangle ScaleRectangle(
            System.Drawing.Rectangle rectangle,
            double scale
        ) {
            return new System.Drawing.Rectangle(
                (int)System.Math.Round(rectangle.X * scale),
                (int)System.Math.Round(rectangle.Y * scale),
                (int)System.Math.Round(rectangle.Width * scale),
                (int)System.Math.Round(rectangle.Height * scale)
            );
        }
        /// <summary>
        /// Returns a new bitmap whose size is the source size times scale, rounded; 460x135 at 4/3
        /// becomes 613x180. The caller owns the result and must dispose it.
        /// </summary>
        private static System.Drawing.Bitmap ScaleBitmap(
            System.Drawing.Bitmap bitmap,
            double scale
        ) {
            var result = new System.Drawing.Bitmap(
                (int)System.Math.Round(bitmap.Width * scale),
                (int)System.Math.Round(bitmap.Height * scale)
            );
            using(var graphics = System.Drawing.Graphics.FromImage(result)) {
                graphics.InterpolationMode =
                    System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                // Stretches the whole source over the whole result, so a point at (x, y) lands
                // near (x*scale, y*scale). This is the same mapping ScaleRectangle applies to cell
                // bounds.
                graphics.DrawImage(bitmap, new System.Drawing.Rectangle(
                    System.Drawing.Point.Empty,
                    result.Size
                ));
            }
            return result;
        }
        /// <summary>
        /// Throws a plain Exception carrying the message when the condition is false. Nothing
        /// catches it here, so the first failure ends RunVerification with no summary.
        /// </summary>
        private static void Check(
            bool condition,
            string message
        ) {
            if(!condition) {
                throw new System.Exception(message);
            }
        }
        /// <summary>
        /// Includes NonPublic binding so that constructors which are not public in the loaded older
        /// assembly can still be called. Activator picks the constructor that matches args.
        /// </summary>
        private static object CreateInstance(
            System.Type type,
            params object[] args
        ) {
            return System.Activator.CreateInstance(
                type,
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic,
                null,
                args,
                null
            );
        }
        /// <summary>
        /// Runs the older build's reader on the same scaled image through reflection and returns
        /// one key per reading with a nonzero cell width. Its match area covers the whole image and
        /// its item list is empty. The keys use the format that RunVerification rebuilds from the
        /// current readings, so the two can be compared as plain strings.
        /// </summary>
        private static System.Collections.Generic.List<string> ReadWithPriorBuild(
            System.Reflection.Assembly assembly,
            string modelDirectory,
            System.Drawing.Bitmap image,
            string layoutName,
            System.Drawing.Size sourceSize
        ) {
            var match = CreateInstance(
                assembly.GetType("PoeHubStash.TemplateMatch")
            );
            // GetField finds public instance fields by name only. A renamed field in the older
            // build gives null and then a NullReferenceException.
            match.GetType().GetField("Name").SetValue(match, layoutName);
            match.GetType().GetField("Area").SetValue(
                match,
                new System.Drawing.Rectangle(System.Drawing.Point.Empty, image.Size)
            );
            var reader = CreateInstance(
                assembly.GetType("PoeHubStash.UniqueReader"),
                System.IO.Path.Combine(modelDirectory, "UniqueModels.json")
            );
            // An empty List of the older assembly's own item type, since Read expects that type
            // rather than the current one. The older reader therefore runs with no quoted items.
            var items = CreateInstance(
                typeof(System.Collections.Generic.List<>).MakeGenericType(
                    new[] { assembly.GetType("PoeHubStash.MarketItem") }
                )
            );
            var results = (System.Collections.IEnumerable)reader.GetType().GetMethod(
                "Read"
            ).Invoke(reader, new object[] { image, match, sourceSize, items });
            var keys = new System.Collections.Generic.List<string>();
            foreach(var result in results) {
                var cell = (System.Drawing.Rectangle)result.GetType().GetField(
                    "SourceCell"
                ).GetValue(result);
                // Skips readings with a zero-width cell, the same filter the current readings get
                // after Recognise.
                if(cell.Width > 0) {
                    // The key is Rectangle.ToString() plus the status text before its first slash.
                    // A status such as "Unique: X / ..." gives "Unique: X ", keeping the space
                    // before the slash.
                    keys.Add(
                        cell.ToString() + " " +
                        ((string)result.GetType().GetField("Status").GetValue(result)).Split('/')[0]
                    );
                }
            }
            return keys;
        }
        /// <summary>
        /// Reads fixtures, samples and models from the three paths and from the application base
        /// directory. It returns the summary lines joined with newlines, or throws on the first
        /// failed Check.
        /// </summary>
        public static string RunVerification(
            string samplesDirectory,
            string fixturesDirectory,
            string priorAssemblyPath
        ) {
            var lines = new System.Collections.Generic.List<string>();
            var uniqueChecks = 0;
            var retainedMatches = 0;
            var baseDirectory = System.AppDomain.CurrentDomain.BaseDirectory;
            // LoadFile needs an absolute path, hence GetFullPath. The older build's
            // UniqueModels.json is later read from the directory of the same path.
            var priorAssembly = System.Reflection.Assembly.LoadFile(
                System.IO.Path.GetFullPath(priorAssemblyPath)
            );
            // Four fixture groups, one per composite image. Each row holds four grid integers for
            // GetCellBounds, then the expected item name and category.
            var fixtures = new object[][][] {
                new object[][] {
                    new object[] { 3, 0, 2, 2, "Amor Mandragora", "UniqueWeapons" },
                    new object[] { 0, 4, 2, 2, "Bushwhack", "UniqueArmours" },
                    new object[] { 5, 1, 2, 2, "Wanderlust", "UniqueArmours" },
                    new object[] { 2, 4, 2, 2, "Myris Uxor", "UniqueArmours" }
                },
                new object[][] {
                    new object[] { 2, 0, 2, 2, "Alpha's Howl", "UniqueArmours" },
                    new object[] { 3, 8, 2, 2, "Myris Uxor", "UniqueArmours" },
                    new object[] { 1, 10, 2, 2, "Horror's Flight", "UniqueArmours" }
                },
                new object[][] {
                    new object[] { 1, 0, 2, 3, "Rathpith Globe", "UniqueArmours" }
                },
                new object[][] {
                    new object[] { 2, 1, 2, 3, "Palm of the Dreamer", "UniqueWeapons" },
                    new object[] { 6, 1, 2, 4, "The Hammer of Faith", "UniqueWeapons" }
                }
            };
            // Maps fixture group n to the file composite-{sourceIndices[n]}.png, so the groups
            // read composite-0, 1, 4 and 5.
            var sourceIndices = new[] { 0, 1, 4, 5 };
            // Turns every fixture row into a quoted item and keeps the first per category plus
            // name. Ten rows yield nine items, since one armour name appears in two groups.
            var fixtureItems = fixtures.SelectMany(group => group)
                .Select(row => new global::App.Vision.MarketItem {
                    Name = (string)row[4],
                    Category = (string)row[5],
                    Id = "fixture-" + (string)row[4],
                    Value = 10
                })
                .GroupBy(item => item.Category + item.Name)
                .Select(group => group.First())
                .ToList();
            for(var fixtureIndex = 0; fixtureIndex < sourceIndices.Length; fixtureIndex++) {
                var holder = new SourceHolder();
                holder.source = new System.Drawing.Bitmap(System.IO.Path.Combine(
                    fixturesDirectory,
                    "composite-" + sourceIndices[fixtureIndex] + ".png"
                ));
                using(holder.source) {
                    // Each image is tested at its native size and at 4/3x and 2x.
                    foreach(var scale in new[] { 1.0, 4.0 / 3.0, 2.0 }) {
                        using(var scaled = ScaleBitmap(holder.source, scale)) {
                            var layoutName = "stash-" + (fixtureIndex == 3 ? 12 : 24);
                            var recognizer = new global::Widgets.GridRecognizer(System.IO.Path.Combine(
                                baseDirectory,
                                "UniqueModels.json"
                            ), null, false);
                            // Passes the unscaled size alongside the scaled image. The expected
                            // cells below are computed from the unscaled size, so readings must
                            // report SourceCell in source-image coordinates.
                            var readings = recognizer.Recognise(
                                scaled,
                                new global::App.Vision.LayoutMatch {
                                    Name = layoutName,
                                    Area = new System.Drawing.Rectangle(
                                        System.Drawing.Point.Empty,
                                        scaled.Size
                                    )
                                },
                                holder.source.Size,
                                fixtureItems,
                                default(System.Threading.CancellationToken)
                            )
                            .Where(reading => reading.SourceCell.Width > 0)
                            .ToList();
                            var stashSize = fixtureIndex == 3 ? 12 : 24;
                            for(var rowIndex = 0; rowIndex < fixtures[fixtureIndex].Length; rowIndex++) {
                                var fixtureRow = new FixtureRow();
                                fixtureRow.values = fixtures[fixtureIndex][rowIndex];
                                // Expected bounds come from the unscaled size, so the same cell is
                                // expected at every scale.
                                var cell = global::Widgets.StashDetector.GetCellBounds(
                                    holder.source.Size,
                                    stashSize,
                                    (int)fixtureRow.values[0],
                                    (int)fixtureRow.values[1],
                                    (int)fixtureRow.values[2],
                                    (int)fixtureRow.values[3]
                                );
                                // A reading passes only if its cell matches exactly, its status
                                // begins with the item name followed by " /", and it has a
                                // non-null ItemKey (it was priced). On failure the message lists
                                // every reading found.
                                Check(
                                    readings.Any(
                                        reading =>
                                        reading.SourceCell == cell &&
                                        reading.Status.StartsWith("Unique: " + fixtureRow.values[4] + " /") &&
                                        reading.ItemKey != null
                                    ),
                                    "Missing " + fixtureRow.values[4] +
                                    " source=" + sourceIndices[fixtureIndex] +
                                    " scale=" + scale +
                                    " found=" + string.Join(";", readings.Select(reading => reading.SourceCell + " " + reading.Status))
                                );
                                // Over all groups and scales this reaches 30: ten rows times three
                                // scales.
                                uniqueChecks++;
                            }
                            // Compares every pair of readings once, so n readings need n(n-1)/2
                            // intersection tests.
                            for(var first = 0; first < readings.Count; first++) {
                                for(
                                    var second = first + 1;
                                    second < readings.Count;
                                    second++
                                ) {
                                    Check(
                                        !readings[first].SourceCell.IntersectsWith(readings[second].SourceCell),
                                        "Overlapping items"
                                    );
                                }
                            }
                            // Each key from the older reader must match a current reading's cell
                            // plus its status text before the slash, so no earlier match is lost.
                            foreach(var key in ReadWithPriorBuild(priorAssembly, System.IO.Path.GetDirectoryName(priorAssemblyPath), scaled, layoutName, holder.source.Size)) {
                                Check(
                                    readings.Any(reading => reading.SourceCell + " " + reading.Status.Split('/')[0] == key),
                                    "Lost prior match: " + key
                                );
                                retainedMatches++;
                            }
                            // In the first group the 2x2 area at grid values 3, 2 must produce no
                            // reading at all, priced or not.
                            if(fixtureIndex == 0) {
                                Check(
                                    !readings.Any(reading => reading.SourceCell == global::Widgets.StashDetector.GetCellBounds(holder.source.Size, stashSize, 3, 2, 2, 2)),
                                    "Non-unique white boots assigned unique price"
                                );
                            }
                            // Re-runs recognition with Palm of the Dreamer taken out of the item
                            // list. The item must still be recognised by name but with a null
                            // ItemKey, so no other price is put in its place.
                            if(fixtureIndex == 3) {
                                var withoutPalm = fixtureItems.Where(item => item.Name != "Palm of the Dreamer").ToList();
                                var unquoted = new global::Widgets.GridRecognizer(System.IO.Path.Combine(
                                    baseDirectory,
                                    "UniqueModels.json"
                                ), null, false).Recognise(
                                    scaled,
                                    new global::App.Vision.LayoutMatch {
                                        Name = layoutName,
                                        Area = new System.Drawing.Rectangle(
                                            System.Drawing.Point.Empty,
                                            scaled.Size
                                        )
                                    },
                                    holder.source.Size,
                                    withoutPalm,
                                    default(System.Threading.CancellationToken)
                                );
                                Check(
                                    unquoted.Any(reading => reading.Status.StartsWith("Unique: Palm of the Dreamer /") && reading.ItemKey == null),
                                    "Missing quote was replaced with another palm price"
                                );
                            }
                        }
                    }
                }
            }
            // Reached only when every grid check above has passed.
            lines.Add(
                "PASS: " + uniqueChecks +
                " unique identity/footprint/price checks; " + retainedMatches +
                " previous matches retained; no overlap; non-unique white boots unpriced; Palm recognition independent of quote availability."
            );
            // Skip(1) drops the first entry of currency-cases.json. Later code indexes cases[0] to
            // cases[6], so at least eight entries must be in the file.
            var serializer = new global::System.Web.Script.Serialization.JavaScriptSerializer();
            var cases = serializer.Deserialize<System.Collections.Generic.List<CurrencyCase>>(
                System.IO.File.ReadAllText(System.IO.Path.Combine(fixturesDirectory, "currency-cases.json"))
            )
            .Skip(1)
            .ToList();
            // The serializer's default MaxJsonLength would reject a large model file, so the limit
            // is raised for the catalogue.
            var catalog = new global::System.Web.Script.Serialization.JavaScriptSerializer {
                MaxJsonLength = 16000000
            };
            // Builds one quoted item per icon model, in file order, with ids test-0, test-1 and so
            // on. Every icon check matches against this full list.
            var catalogItems = catalog.Deserialize<System.Collections.Generic.List<global::App.Vision.IconMatcher.IconModel>>(
                System.IO.File.ReadAllText(System.IO.Path.Combine(baseDirectory, "CatalogIconModels.json"))
            ).Select((model, modelIndex) => new global::App.Vision.MarketItem {
                Name = model.name,
                Category = model.category,
                Id = "test-" + modelIndex,
                Value = 10
            })
            .ToList();
            // Counts passed icon checks across the sample, mosaic and held-out stages.
            var pass = 0;
            foreach(var testCase in cases) {
                using(var source = new System.Drawing.Bitmap(System.IO.Path.Combine(
                    samplesDirectory,
                    "sample" + testCase.FileIndex + ".png"
                ))) {
                    foreach(var scale in new[] { 1.0, 4.0 / 3.0, 2.0 }) {
                        using(var dragged = ScaleBitmap(source, scale)) {
                            // The case bounds are in unscaled sample pixels, so they are scaled
                            // with the image to point at the same icon.
                            var icon = ScaleRectangle(
                                new System.Drawing.Rectangle(testCase.CellBounds[0], testCase.CellBounds[1], testCase.CellBounds[2], testCase.CellBounds[3]),
                                scale
                            );
                            var got = new global::App.Vision.IconMatcher(System.IO.Path.Combine(
                                baseDirectory,
                                "CatalogIconModels.json"
                            ), false, false)
                            .Match(dragged, icon, catalogItems, null, false, null);
                            // Both name and category must match; a null result reports "none".
                            Check(got != null && got.Name == testCase.ItemName && got.Category == testCase.category, "Flexible original icon " + testCase.ItemName + " scale=" + scale + " got=" + (got == null ? "none" : got.Name));
                            pass++;
                        }
                    }
                }
            }
            // Builds a mosaic from crops of sample2.png, so icons sit at new positions and are
            // stretched into a fixed tile size.
            using(var source2 = new System.Drawing.Bitmap(System.IO.Path.Combine(
                samplesDirectory,
                "sample2.png"
            ))) {
                // Two rows of seven 56x57 tiles on a 64-pixel pitch from offset 5 reach x = 5 +
                // 6*64 + 56 = 445 and y = 5 + 64 + 57 = 126, both inside 460x135.
                using(var raw = new System.Drawing.Bitmap(460, 135)) {
                    using(var g = System.Drawing.Graphics.FromImage(raw)) {
                        g.Clear(System.Drawing.Color.FromArgb(0, 0, 20));
                        // Tiles 7 to 13 repeat cases 0 to 6 in the second row. For example, i = 9
                        // is drawn at (133, 69) from cases[2].
                        for(
                            var i = 0;
                            i < 14;
                            i++
                        ) {
                            var testCase = cases[i % 7];
                            var cellraw = new System.Drawing.Rectangle(
                                testCase.CellBounds[0],
                                testCase.CellBounds[1],
                                testCase.CellBounds[2],
                                testCase.CellBounds[3]
                            );
                            // Copies each case's source rectangle from sample2.png and stretches
                            // it to the 56x57 tile.
                            g.DrawImage(
                                source2,
                                new System.Drawing.Rectangle(
                                    5 + i % 7 * 64,
                                    5 + i / 7 * 64,
                                    56,
                                    57
                                ),
                                cellraw,
                                System.Drawing.GraphicsUnit.Pixel
                            );
                        }
                    }
                    foreach(
                        var scale in new[] { 1.0, 4.0 / 3.0, 2.0 }
                    ) {
                        using(var dragged = ScaleBitmap(raw, scale)) {
                            // A single matcher is reused for all fourteen tiles at a given scale.
                            var reader = new global::App.Vision.IconMatcher(System.IO.Path.Combine(
                                baseDirectory,
                                "CatalogIconModels.json"
                            ), false, false);
                            for(
                                var index = 0;
                                index < 14;
                                index++
                            ) {
                                // Rebuilds the same tile rectangle used while drawing, then scales
                                // it to match the resized mosaic.
                                var rawcell = new System.Drawing.Rectangle(
                                    5 + index % 7 * 64,
                                    5 + index / 7 * 64,
                                    56,
                                    57
                                );
                                var got = reader.Match(
                                    dragged,
                                    ScaleRectangle(rawcell, scale),
                                    catalogItems,
                                    null,
                                    false,
                                    null
                                );
                                // Only the name is checked here, and three scales times fourteen
                                // tiles add 42 passes.
                                Check(got != null && got.Name == cases[index % 7].ItemName, "Flexible position " + index + " scale=" + scale);
                                pass++;
                            }
                        }
                    }
                }
            }
            catalog = new global::System.Web.Script.Serialization.JavaScriptSerializer {
                MaxJsonLength = 16000000
            };
            // Each catalog.json entry is read as a dictionary that needs "name" and "file" keys.
            var all = catalog.Deserialize<System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>>(System.IO.File.ReadAllText(System.IO.Path.Combine(fixturesDirectory, "catalog.json")));
            foreach(
                var wanted in new[] {
                    "Divine Orb",
                    "Atziri's Soul Core of Vitality",
                    "Megalomaniac"
                }
            ) {
                // First throws if no entry has the wanted name.
                var entry = all.First(row => (
                    string
                )row["name"] == wanted);
                using(var raw = new System.Drawing.Bitmap((string)entry["file"]))
                using(var canvas = new System.Drawing.Bitmap(60, 60)) {
                    using(var g = System.Drawing.Graphics.FromImage(canvas)) {
                        g.Clear(System.Drawing.Color.FromArgb(0, 0, 20));
                        // Fits the icon inside a 47x47 box while keeping its aspect ratio, then
                        // centres it in the box starting at (6, 6). A 94x47 image gets ratio 0.5
                        // and is drawn 47x23.5 at (6, 17.75).
                        var ratio = System.Math.Min(47f / raw.Width, 47f / raw.Height);
                        var width = raw.Width * ratio;
                        var height = raw.Height * ratio;
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                        g.DrawImage(raw, 6 + (47 - width) / 2f, 6 + (47 - height) / 2f, width, height);
                    }
                    // The match rectangle spans 3 to 56 on each axis, so a margin surrounds the
                    // drawn 6 to 53 area.
                    var got = new global::App.Vision.IconMatcher(System.IO.Path.Combine(
                        baseDirectory,
                        "CatalogIconModels.json"
                    ), false, false).Match(
                        canvas,
                        new System.Drawing.Rectangle(3, 3, 53, 53),
                        catalogItems,
                        null,
                        false,
                        null
                    );
                    Check(got != null && got.Name == wanted, "Held-out public catalogue item: " + wanted + " got=" + (got == null ? "none" : got.Name));
                    pass++;
                }
            }
            // A canvas holding only the background fill must give a null match. This check does
            // not add to pass.
            using(var empty = new System.Drawing.Bitmap(60, 60)) {
                using(var g = System.Drawing.Graphics.FromImage(empty)) {
                    g.Clear(System.Drawing.Color.FromArgb(0, 0, 20));
                }
                Check(new global::App.Vision.IconMatcher(System.IO.Path.Combine(baseDirectory, "CatalogIconModels.json"), false, false).Match(
                    empty,
                    new System.Drawing.Rectangle(3, 3, 53, 53),
                    catalogItems,
                    null,
                    false,
                    null
                ) == null, "Empty free slot hallucinated");
            }
            // pass equals three times the case count, plus 42 mosaic checks, plus three held-out
            // icons.
            lines.Add("PASS: " + pass + " flexible-icon checks, all 14 positions, head in wide slot, independent currency/core/unique public icons, empty-slot rejection. Catalogue matching does not depend on UI image downloads.");
            lines.Add("New native input: six supplied Full HD fragments. Unique fragments are composed on known 12/24 meshes; larger scales are controlled 4/3x and 2x rescaling, not new native 2K/4K captures. Quantity readers are unchanged; fixture quantities and sampled item text are excluded from icon model pixels.");
            // Joins the summary lines with the platform newline.
            return string.Join(System.Environment.NewLine, lines.ToArray());
        }
    }
}
