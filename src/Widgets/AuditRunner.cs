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
    /// <summary>
    /// Self-check that replays stored screenshots and parsing cases; any mismatch throws, so
    /// reaching the end means every check passed.
    /// </summary>
    internal static class AuditRunner
    {
        private static void Require(bool aa, string ab)
        {
            if (!aa) throw new Exception(ab);
        }
        /// <summary>
        /// aa is the root that the test screenshots and frame lists are resolved against; assets
        /// are read from the application directory.
        /// </summary>
        internal static async Task<string> RunAuditAsync(string aa)
        {
            // The catalog JSON is larger than JavaScriptSerializer's default length limit, so the
            // limit is raised.
            String ab = AppDomain.CurrentDomain.BaseDirectory; JavaScriptSerializer ac = new JavaScriptSerializer() { MaxJsonLength = 30000000 }; List<MarketItem> d = new List<MarketItem>(); StringBuilder e = new StringBuilder();
            // Name plus category is the identity; the first file listing a pair wins. Ids take the
            // running count, so "u" and "s" ids never collide.
            foreach (string f in new[] { "UniqueModels.json", "UniqueCatalogModels.json" })
                foreach (var g in ac.Deserialize<List<GridRecognizer.UniqueModel>>(File.ReadAllText(Path.Combine(ab, f))))
                    if (!d.Any(aaa => aaa.Name == g.name && aaa.Category == g.category))
                        d.Add(new MarketItem() { Name = g.name, Category = g.category, Image = g.url, Id = "u" + d.Count, Value = (decimal)1 });
            foreach (var h in ac.Deserialize<List<IconMatcher.IconModel>>(File.ReadAllText(Path.Combine(ab, "Ritual/Catalog.json"))))
                if (!d.Any(aaa => aaa.Name == h.name && aaa.Category == h.category))
                    d.Add(new MarketItem() { Name = h.name, Category = h.category, Image = h.image, Id = "s" + d.Count, Value = (decimal)1 });

            List<RewardFrameTests.FrameSpec> frames = ac.Deserialize<List<RewardFrameTests.FrameSpec>>(File.ReadAllText(Path.Combine(aa, "PoEHub/tests/rewards/nov10-frames.json")));
            foreach (var frame in frames)
            {
                using (Bitmap original = new Bitmap(Path.Combine(aa, frame.file)))
                {
                    // Every frame spec is authored against a native 2560x1440 capture; a different
                    // size would invalidate the expected cells.
                    Require(original.Width == 2560 && original.Height == 1440, "Original screenshot dimensions changed");
                    // Width is h*16/9, so 1080 gives 1920 and 2160 gives 3840; 1440 redraws at
                    // native size.
                    foreach (int h in new[] { 1440, 1080, 720, 2160 })
                    {
                        using (Bitmap full = new Bitmap(h * 16 / 9, h))
                        {
                            using (Graphics g = Graphics.FromImage(full)) { g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic; g.DrawImage(original, new Rectangle(Point.Empty, full.Size)); }
                            var panel = new RewardMatcher(ab).Match(full, null);
                            Require(panel.Accepted, "Ritual panel missing " + frame.file + " height " + h);
                            var scanner = new OmenScanner(ab, null);
                            List<ItemReading> found = scanner.Scan(full, panel, d, default(CancellationToken), false);
                            // Expected bounds use a fixed 638x638, 12-cell grid that ignores h, so
                            // the scanner must report cells in that space at every resolution. The
                            // unique prefix ends in " /" so a longer name sharing the same start
                            // does not match.
                            foreach (var e2 in frame.rewards) { var area = StashDetector.GetCellBounds(new Size(638, 638), 12, e2.col, e2.row, e2.w, e2.h); string prefix = e2.kind == "stack" ? "Ritual stack: " + e2.name : "Unique: " + e2.name + " /"; Require(found.Any(q => q.SourceCell == area && q.Status.StartsWith(prefix, StringComparison.Ordinal) && q.Count == 1 && q.ItemKey != null), "Reward missing " + frame.file + " height " + h + ": " + e2.name + " " + area + "; " + string.Join(";", found.Select(q => q.Status + " " + q.SourceCell))); }
                            Require(found.Count == frame.rewards.Count, "Extra/unavailable Ritual reward " + frame.file + " height " + h);
                            // A second scan must serialize identically, so cached results cannot
                            // differ from a fresh scan.
                            Require(ac.Serialize(found) == ac.Serialize(scanner.Scan(full, panel, d, default(CancellationToken), false)), "Ritual cache changed");
                            e.AppendLine("PASS " + Path.GetFileName(frame.file) + " " + full.Size + ": " + found.Count + " exact rewards, quantities, quote keys, grey rewards skipped, cache");
                        }
                    }
                }
            }
            // The OCR may read a 3 as the Cyrillic letter Ze in parentheses, and that must still
            // parse as 3.
            Require(PanelScanner.TryParseQuantity("Большая сфера усиления (З)", out int qty, out string ignored) && qty == 3, "Cyrillic OCR three was rejected");
            // A missing count, a letter O, trailing text or a sign must be rejected rather than
            // guessed.
            foreach (string unconfirmed in new[] { "Большая сфера усиления", "Большая сфера усиления (О)", "Большая сфера усиления (Зx)", "Большая сфера усиления (-3)" })
                Require(!PanelScanner.TryParseQuantity(unconfirmed, out qty, out ignored), "Unconfirmed quantity accepted: " + unconfirmed);
            string[] names = { "Greater Orb of Augmentation", "Uncut Spirit Gem (Level 19)", "Lesser Jeweller's Orb", "Regal Orb", "Exalted Orb" }; int[] counts = { 3, 1, 1, 3, 2 };
            using (Bitmap source = new Bitmap(Path.Combine(aa, "screenshot/nov10-2k-1.png")))
            {
                foreach (int h in new[] { 1440, 1080, 720, 2160 })
                {
                    int width = h * 16 / 9;
                    using (Bitmap full = new Bitmap(width, h))
                    {
                        using (Graphics g = Graphics.FromImage(full)) { g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic; g.DrawImage(source, new Rectangle(Point.Empty, full.Size)); }
                        var s = await new PanelScanner(Path.Combine(ab, "Expedition")).ScanPanelAsync(full);
                        Require(s.Rows.Count == 5, "Expedition row count " + h + ": " + s.Diagnostic);
                        var quotes = new PriceBook(); quotes.Prices["Divine Orb"] = 100;
                        for (int i = 0; i < 5; i++)
                        {
                            // Only at 720 may rows after the first misread, and such a row must
                            // stay unidentified and unpriced ("?").
                            if (h == 720 && i > 0 && s.Rows[i].Name != names[i])
                            {
                                Require(!d.Any(aaa => aaa.Name == s.Rows[i].Name) && s.Rows[i].QuoteName == null && Automation.OverlayForm.FormatRowPrice(s.Rows[i], quotes, "Divine", out string none) == "?" && none == null, "Unreadable resampled gem was priced");
                                e.AppendLine("PASS 720p downsample: unreadable label remains unpriced; no identity or quote invented");
                                continue;
                            }
                            Require(s.Rows[i].Name == names[i] && s.Rows[i].Quantity == counts[i], "Expedition identity/count " + h + " row " + i + ": " + s.Rows[i].Name + " / " + s.Rows[i].Quantity);
                            // Items are added row by row. At 100 each against Divine Orb at 100,
                            // one unit is worth one Divine, so the quote text equals the count,
                            // e.g. "3" for three Augmentations.
                            quotes.Items.Add(new MarketItem() { Name = names[i], Category = i == 1 ? "UncutGems" : "Currency", Value = (decimal)100 });
                            Require(Automation.OverlayForm.FormatRowPrice(s.Rows[i], quotes, "Divine", out string total) == counts[i].ToString() && total == "Divine Orb", "Expedition quote/count binding");
                        }
                        e.AppendLine("PASS Expedition " + full.Size + (h == 720 ? ": Augmentation x3 and conservative rejection of unreadable labels" : ": five rows, exact quantities and synthetic quote binding"));
                    }
                }
            }
            String market = Path.Combine(aa, "work/market-audit");
            // The market check runs only when a downloaded snapshot exists; otherwise its PASS
            // line is absent.
            if (File.Exists(Path.Combine(market, "UniqueArmours.json")))
            {
                List<MarketItem> unique = new List<MarketItem>();
                foreach (var category in new[] { "UniqueArmours", "UniqueAccessories" }) unique.AddRange(MarketData.ParseItemOverview(File.ReadAllText(Path.Combine(market, category + ".json")), "Forbidden Rites", MarketData.Categories.First(aaa => aaa[1] == category)).Items);
                foreach (var quiver in new[] { "Asphyxia's Wrath", "Blackgleam", "The Lethal Draw", "Rearguard", "Murkshaft", "Cadiro's Gambit", "Drillneck", "Beyond Reach" })
                {
                    // First throws if the name is missing from the catalog, before Require can
                    // report it.
                    var q = d.First(aaa => aaa.Name == quiver);
                    Require(q.Category == "UniqueArmours" && PriceLookup.FindItemByName(unique, quiver, q.Category, q.Image) != null, "Live quiver quote/category mismatch: " + quiver);
                }
                foreach (var item in new[] { "Prized Pain", "The Black Insignia", "Reverie", "Darkray Vectors" })
                {
                    var q = d.First(aaa => aaa.Name == item);
                    Require(PriceLookup.FindItemByName(unique, item, q.Category, q.Image) != null, "Live ordinary baseline quote missing: " + item);
                }
                e.AppendLine("PASS downloaded market snapshot: eight quivers and four ordinary unique baselines bind to actual quote keys; no market prices asserted");
            }
            return e + "Native captures: 2560x1440 only. Other resolutions above are resampled full-frame controls.";
        }
    }
}
