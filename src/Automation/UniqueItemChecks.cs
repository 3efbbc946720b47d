/*
 * Runs the unique-item recogniser on each stash image in the case list, giving it a price list
 * built only from that case's expected items. Each expected item must then be read at exactly its
 * cell footprint, with its own name and the price key made for it. The readings must not overlap,
 * and their count must equal the expected count. The first failure throws with the image's file
 * name, and a full pass returns one PASS line per case plus a summary line.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using App.Vision;
using Widgets;

namespace Automation
{
    /// <summary>
    /// Reads item-cases.json from the case directory: stash images with the grid area and the unique
    /// items expected on it, in cells of the 12 or 24 grid. An empty item list means no item may be read.
    /// </summary>
    static class UniqueItemChecks
    {
        /// <summary>
        /// col and row are the item's top-left cell and w and h its size in cells, all passed to
        /// GetCellBounds; a null category counts as "UniqueArmours" both when prices are built and
        /// when the key is looked up.
        /// </summary>
        public class ExpectedItem { public int col { get; set; } public int row { get; set; } public int w { get; set; } public int h { get; set; } public string name { get; set; } public string category { get; set; } }
        /// <summary>
        /// x, y, w and h crop the image, but only when w is above zero; otherwise the whole bitmap
        /// is the area, and layout picks the grid size and names the LayoutMatch.
        /// </summary>
        public class ItemCase { public string file { get; set; } public string layout { get; set; } public int x { get; set; } public int y { get; set; } public int w { get; set; } public int h { get; set; } public List<ExpectedItem> items { get; set; } }

        public static string RunUniqueItemChecks(string directory)
        {
            var cases = new JavaScriptSerializer().Deserialize<List<ItemCase>>(File.ReadAllText(Path.Combine(directory, "item-cases.json")));
            var report = new List<string>();
            // One reference size goes both to the recogniser and to GetCellBounds, so an expected
            // cell and a reading's SourceCell are in the same coordinates and can be compared with
            // ==.
            var reference = new Size(638, 638);
            int identities = 0, empty = 0;
            // The bitmap is disposed at the end of each case, also when a check throws.
            foreach (var c in cases)
            using (var bitmap = new Bitmap(Path.Combine(directory, c.file)))
            {
                // A null item list is treated as an empty case, which passes only if nothing is
                // read.
                var expected = c.items ?? new List<ExpectedItem>();
                // Every expected name is quoted once, so a found key must be that item's own.
                var prices = expected.GroupBy(i => i.name + "|" + i.category).Select((g, id) => new MarketItem { Name = g.First().name, Category = g.First().category ?? "UniqueArmours", Id = "case-" + id, Value = 100 }).ToList();
                var area = c.w > 0 ? new Rectangle(c.x, c.y, c.w, c.h) : new Rectangle(Point.Empty, bitmap.Size);
                int grid = StashDetector.GetStashSize(c.layout);
                // A new recogniser is loaded for every case from UniqueModels.json in the program
                // folder, and readings whose SourceCell has zero width are dropped before any
                // check.
                var found = new GridRecognizer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UniqueModels.json"), null, false)
                    .Recognise(bitmap, new LayoutMatch { Name = c.layout, Area = area }, reference, prices, CancellationToken.None)
                    .Where(r => r.SourceCell.Width > 0).ToList();
                foreach (var item in expected)
                {
                    var cell = StashDetector.GetCellBounds(reference, grid, item.col, item.row, item.w, item.h);
                    var key = prices.First(p => p.Name == item.name && p.Category == (item.category ?? "UniqueArmours")).Key;
                    // The status must begin with "Unique: ", the name and " /", so the trailing "
                    // /" stops a name that only begins another from matching: expected "Band" does
                    // not match a reading of "Band of X".
                    if (!found.Any(r => r.SourceCell == cell && r.Status.StartsWith("Unique: " + item.name + " /") && r.ItemKey == key))
                        throw new Exception(c.file + ": missing " + item.name + " at " + item.col + "," + item.row + " found=" + string.Join(";", found.Select(r => r.SourceCell + " " + r.Status)));
                    identities++;
                }
                for (int left = 0; left < found.Count; left++)
                for (int right = left + 1; right < found.Count; right++)
                    if (found[left].SourceCell.IntersectsWith(found[right].SourceCell)) throw new Exception(c.file + ": overlapping items");
                // Each expected item has matched a reading and no readings overlap, so equal
                // counts leave no reading unaccounted for.
                if (found.Count != expected.Count) throw new Exception(c.file + ": " + found.Count + " items read, " + expected.Count + " expected: " + string.Join(";", found.Select(r => r.Status)));
                if (expected.Count == 0) empty++;
                report.Add("PASS " + c.file + " " + c.layout + " " + area + " items=" + found.Count);
            }
            report.Add("PASS: " + cases.Count + " cases, " + identities + " unique identities at exact footprints with their own price key, " + empty + " empty cases without invented items; no overlaps, one reading per object.");
            return string.Join(Environment.NewLine, report);
        }
    }
}
