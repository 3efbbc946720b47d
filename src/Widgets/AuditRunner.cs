/*
 * Runs a self-check over recorded screenshots and returns a text report of the passed checks,
 * throwing at the first failed condition. It builds an item catalog from three JSON model files,
 * then redraws each reference screenshot at four 16:9 heights and checks the reward scanner and
 * the panel scanner against expected cells, names and counts. Quantity parsing is checked on fixed
 * strings. If a downloaded market snapshot exists, named uniques must also resolve to quotes.
 * Report lines are added in run order, and a closing note is appended.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using App.Vision;
using Automation;

namespace Widgets
{
    internal static class AuditRunner
    {
        /// <summary>
        /// Throws a plain Exception carrying the message, so the first failed check ends the whole
        /// run and no partial report is returned.
        /// </summary>
        private static void Require(bool condition, string message)
        {
            if (!condition) throw new Exception(message);
        }
        /// <summary>
        /// root is the folder that the test screenshots and frame lists are resolved against; assets
        /// are read from the application directory.
        /// </summary>
        internal static async Task<string> RunAuditAsync(string root)
        {
            // The JSON length limit is raised to 30,000,000 characters so the large model lists
            // can be deserialized.
            String appDir = AppDomain.CurrentDomain.BaseDirectory; JavaScriptSerializer json = new JavaScriptSerializer() { MaxJsonLength = 30000000 }; List<MarketItem> catalog = new List<MarketItem>(); StringBuilder report = new StringBuilder();
            // Entries are keyed by name plus category and the first occurrence wins, so a pair
            // already read from UniqueModels.json is skipped in the second file. Ids use the
            // catalog count at insertion, so the third entry added gets "u2".
            foreach (string file in new[] { "UniqueModels.json", "UniqueCatalogModels.json" })
                foreach (var model in json.Deserialize<List<GridRecognizer.UniqueModel>>(File.ReadAllText(Path.Combine(appDir, file))))
                    if (!catalog.Any(entry => entry.Name == model.name && entry.Category == model.category))
                        catalog.Add(new MarketItem() { Name = model.name, Category = model.category, Image = model.url, Id = "u" + catalog.Count, Value = 1m });
            // Icon models are appended after both unique files with prefix "s". The count
            // continues from the current size, so with 500 entries present the next id is "s500".
            foreach (var icon in json.Deserialize<List<IconMatcher.IconModel>>(File.ReadAllText(Path.Combine(appDir, "Ritual/Catalog.json"))))
                if (!catalog.Any(entry => entry.Name == icon.name && entry.Category == icon.category))
                    catalog.Add(new MarketItem() { Name = icon.name, Category = icon.category, Image = icon.image, Id = "s" + catalog.Count, Value = 1m });

            // Both the frame list and each frame's file path are resolved against root, not the
            // application directory.
            List<RewardFrameTests.FrameSpec> frames = json.Deserialize<List<RewardFrameTests.FrameSpec>>(File.ReadAllText(Path.Combine(root, "PoEHub/tests/rewards/nov10-frames.json")));
            foreach (var frame in frames)
            {
                using (Bitmap original = new Bitmap(Path.Combine(root, frame.file)))
                {
                    // The expected reward cells below assume this 2560x1440 source.
                    Require(original.Width == 2560 && original.Height == 1440, "Original screenshot dimensions changed");
                    // Width is h * 16 / 9 in integer arithmetic: 1440 gives 2560, 1080 gives 1920,
                    // 720 gives 1280 and 2160 gives 3840, so the last pass upscales.
                    foreach (int h in new[] { 1440, 1080, 720, 2160 })
                    {
                        using (Bitmap full = new Bitmap(h * 16 / 9, h))
                        {
                            // The Graphics object is disposed before the bitmap is scanned, and
                            // the whole source is stretched to fill the new size.
                            using (Graphics g = Graphics.FromImage(full)) { g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic; g.DrawImage(original, new Rectangle(Point.Empty, full.Size)); }
                            var panel = new RewardMatcher(appDir).Match(full, null);
                            Require(panel.Accepted, "Ritual panel missing " + frame.file + " height " + h);
                            var scanner = new OmenScanner(appDir, null);
                            List<ItemReading> found = scanner.Scan(full, panel, catalog, default(CancellationToken), false);
                            // Each expected cell is computed on a fixed 638x638 size whatever h
                            // is, so SourceCell must equal that exact rectangle. Stack rewards
                            // need a Status starting "Ritual stack: " plus the name, and others
                            // need "Unique: " plus the name and " /". The reading must also have
                            // count 1 and a non-null ItemKey. On failure the message lists every
                            // found status and cell.
                            foreach (var reward in frame.rewards) { var area = StashDetector.GetCellBounds(new Size(638, 638), 12, reward.col, reward.row, reward.w, reward.h); string prefix = reward.kind == "stack" ? "Ritual stack: " + reward.name : "Unique: " + reward.name + " /"; Require(found.Any(q => q.SourceCell == area && q.Status.StartsWith(prefix, StringComparison.Ordinal) && q.Count == 1 && q.ItemKey != null), "Reward missing " + frame.file + " height " + h + ": " + reward.name + " " + area + "; " + string.Join(";", found.Select(q => q.Status + " " + q.SourceCell))); }
                            // Because every expected reward was matched above, an equal count
                            // means the scan produced no extra readings.
                            Require(found.Count == frame.rewards.Count, "Extra/unavailable Ritual reward " + frame.file + " height " + h);
                            // A second scan with the same inputs must serialize identically to the
                            // first, so any state a repeated call changes fails this check.
                            Require(json.Serialize(found) == json.Serialize(scanner.Scan(full, panel, catalog, default(CancellationToken), false)), "Ritual cache changed");
                            report.AppendLine("PASS " + Path.GetFileName(frame.file) + " " + full.Size + ": " + found.Count + " exact rewards, quantities, quote keys, grey rewards skipped, cache");
                        }
                    }
                }
            }
            // The bracketed letter form must parse and yield exactly 3.
            Require(PanelScanner.TryParseQuantity("Большая сфера усиления (З)", out int qty, out string ignored) && qty == 3, "Cyrillic OCR three was rejected");
            // A name with no bracketed count, or with other bracketed content, must be rejected
            // rather than given a quantity.
            foreach (string unconfirmed in new[] { "Большая сфера усиления", "Большая сфера усиления (О)", "Большая сфера усиления (Зx)", "Большая сфера усиления (-3)" })
                Require(!PanelScanner.TryParseQuantity(unconfirmed, out qty, out ignored), "Unconfirmed quantity accepted: " + unconfirmed);
            // Parallel arrays indexed by panel row: row 0 expects a count of 3, and row 1 is the
            // gem filed under UncutGems below.
            string[] names = { "Greater Orb of Augmentation", "Uncut Spirit Gem (Level 19)", "Lesser Jeweller's Orb", "Regal Orb", "Exalted Orb" }; int[] counts = { 3, 1, 1, 3, 2 };
            using (Bitmap source = new Bitmap(Path.Combine(root, "screenshot/nov10-2k-1.png")))
            {
                foreach (int h in new[] { 1440, 1080, 720, 2160 })
                {
                    int width = h * 16 / 9;
                    using (Bitmap full = new Bitmap(width, h))
                    {
                        using (Graphics g = Graphics.FromImage(full)) { g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic; g.DrawImage(source, new Rectangle(Point.Empty, full.Size)); }
                        var scan = await new PanelScanner(Path.Combine(appDir, "Expedition")).ScanPanelAsync(full);
                        Require(scan.Rows.Count == 5, "Expedition row count " + h + ": " + scan.Diagnostic);
                        // With Divine Orb at 100 and each item added at 100, the checks below
                        // expect the formatted text to equal the row's count.
                        var quotes = new PriceBook(); quotes.Prices["Divine Orb"] = 100;
                        for (int i = 0; i < 5; i++)
                        {
                            // Only at 720 may rows after the first be misread. Such a row must
                            // match no catalog name, have no QuoteName, and format as "?" with a
                            // null total. Row 0 is always checked strictly.
                            if (h == 720 && i > 0 && scan.Rows[i].Name != names[i])
                            {
                                Require(!catalog.Any(entry => entry.Name == scan.Rows[i].Name) && scan.Rows[i].QuoteName == null && Automation.OverlayForm.FormatRowPrice(scan.Rows[i], quotes, "Divine", out string none) == "?" && none == null, "Unreadable resampled gem was priced");
                                report.AppendLine("PASS 720p downsample: unreadable label remains unpriced; no identity or quote invented");
                                continue;
                            }
                            Require(scan.Rows[i].Name == names[i] && scan.Rows[i].Quantity == counts[i], "Expedition identity/count " + h + " row " + i + ": " + scan.Rows[i].Name + " / " + scan.Rows[i].Quantity);
                            // The item is added just before its own price check, so each row is
                            // formatted against a book that already holds its quote.
                            quotes.Items.Add(new MarketItem() { Name = names[i], Category = i == 1 ? "UncutGems" : "Currency", Value = 100m });
                            Require(Automation.OverlayForm.FormatRowPrice(scan.Rows[i], quotes, "Divine", out string total) == counts[i].ToString() && total == "Divine Orb", "Expedition quote/count binding");
                        }
                        report.AppendLine("PASS Expedition " + full.Size + (h == 720 ? ": Augmentation x3 and conservative rejection of unreadable labels" : ": five rows, exact quantities and synthetic quote binding"));
                    }
                }
            }
            // The market section runs only when UniqueArmours.json is present; otherwise it is
            // skipped without a report line.
            String market = Path.Combine(root, "work/market-audit");
            if (File.Exists(Path.Combine(market, "UniqueArmours.json")))
            {
                List<MarketItem> unique = new List<MarketItem>();
                // The category descriptor is the first entry whose second element equals the file
                // name, and the league string is fixed.
                foreach (var category in new[] { "UniqueArmours", "UniqueAccessories" }) unique.AddRange(MarketData.ParseItemOverview(File.ReadAllText(Path.Combine(market, category + ".json")), "Forbidden Rites", MarketData.Categories.First(entry => entry[1] == category)).Items);
                foreach (var quiver in new[] { "Asphyxia's Wrath", "Blackgleam", "The Lethal Draw", "Rearguard", "Murkshaft", "Cadiro's Gambit", "Drillneck", "Beyond Reach" })
                {
                    // First throws if the name is absent from the catalog, which also ends the
                    // run.
                    var q = catalog.First(entry => entry.Name == quiver);
                    Require(q.Category == "UniqueArmours" && PriceLookup.FindItemByName(unique, quiver, q.Category, q.Image) != null, "Live quiver quote/category mismatch: " + quiver);
                }
                foreach (var item in new[] { "Prized Pain", "The Black Insignia", "Reverie", "Darkray Vectors" })
                {
                    var q = catalog.First(entry => entry.Name == item);
                    Require(PriceLookup.FindItemByName(unique, item, q.Category, q.Image) != null, "Live ordinary baseline quote missing: " + item);
                }
                report.AppendLine("PASS downloaded market snapshot: eight quivers and four ordinary unique baselines bind to actual quote keys; no market prices asserted");
            }
            // The StringBuilder's text is returned with the note about which captures are native
            // appended to it.
            return report + "Native captures: 2560x1440 only. Other resolutions above are resampled full-frame controls.";
        }
    }
}
