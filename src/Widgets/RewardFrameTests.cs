/*
 * Runs two fixture-driven recognition checks that throw on the first mismatch and print PASS lines
 * to the console. The first merges unique models and an icon catalog into one item list. It then
 * matches a reward panel in each native frame listed in a JSON file, scans that panel twice, and
 * compares the readings with the expected cells, names, kinds and counts. The second finds a panel
 * in one reference screenshot and pastes each cropped image into that area. It checks the OCR
 * rows, language and price formatting against hard-coded expectations, then checks that a
 * blacked-out panel yields no rows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Windows.Globalization;
using Automation;
using App.Vision;

namespace Widgets
{
    class RewardFrameTests
    {
        /// <summary>
        /// The frames JSON is deserialized into these property names; col, row, w and h are passed
        /// straight to GetCellBounds, and a kind of "unique" selects the "Unique: " prefix while
        /// any other kind expects "Ritual stack: ".
        /// </summary>
        public class ExpectedReward { public int col { get; set; } public int row { get; set; } public int w { get; set; } public int h { get; set; } public string name { get; set; } public string kind { get; set; } public int count { get; set; } }
        public class FrameSpec { public string file { get; set; } public int width { get; set; } public int height { get; set; } public List<ExpectedReward> rewards { get; set; } }
         /// <summary>
         /// Takes the reward name from the status text: "Unique: A / B" becomes "A" after
         /// Substring(8) and the split on " / ", and "Ritual stack: C" becomes "C" after
         /// Substring(14); any other or null status gives null.
         /// </summary>
         static string RewardNameOf(ItemReading reading)
        {
            if (reading.Status != null && reading.Status.StartsWith("Unique: "))
                return reading.Status.Substring(8).Split(new[] { " / " }, StringSplitOptions.None)[0];
            return reading.Status != null && reading.Status.StartsWith("Ritual stack: ") ? reading.Status.Substring(14) : null;
        }
        /// <summary>
        /// A plain Exception ends the whole run, so frames or crops after the first failure are
        /// never checked.
        /// </summary>
        static void Check(bool condition, string message) { if (!condition) throw new Exception(message); }
        [STAThread]
        static void RunDefaultFrames() { RunFrameTests(Path.GetFullPath("PoEHub/bin"), Path.GetFullPath("PoEHub/tests/ritual/friend-frames.json")); }
         internal static void RunFrameTests(string dataDir, string framesFile)
        {
            // Raised above the serializer's default length limit so that the large model files can
            // be deserialized.
            var serializer = new JavaScriptSerializer { MaxJsonLength = 30000000 };
            var catalog = new List<MarketItem>();
            // Merges both model files, skipping any name and category pair already present, so the
            // first occurrence wins; ids come from the running list size, which keeps them unique,
            // and every Value is 1.
            foreach (var modelFile in new[] { "UniqueModels.json", "UniqueCatalogModels.json" })
                foreach (var m in serializer.Deserialize<List<GridRecognizer.UniqueModel>>(File.ReadAllText(Path.Combine(dataDir, modelFile))))
                    if (!catalog.Any(item => item.Name == m.name && item.Category == m.category))
                        catalog.Add(new MarketItem { Name = m.name, Category = m.category, Image = m.url, Id = "u" + catalog.Count, Value = 1 });
            // Icon entries are appended without the duplicate check and take the "s" id prefix.
            foreach (var entry in serializer.Deserialize<List<IconMatcher.IconModel>>(File.ReadAllText(Path.Combine(dataDir, "Ritual/Catalog.json"))))
                catalog.Add(new MarketItem { Name = entry.name, Category = entry.category, Image = entry.image, Id = "s" + catalog.Count, Value = 1 });
            // One scanner is reused for every frame, and the repeated scan below compares its
            // second result on the same bitmap with the first.
            var total = 0; var scanner = new OmenScanner(dataDir, null);
            var matcher = new RewardMatcher(dataDir);
            foreach (var frame in serializer.Deserialize<List<FrameSpec>>(File.ReadAllText(framesFile)))
            {
                using (var bitmap = new Bitmap(frame.file))
                {
                    // Frames must keep the exact size recorded in the JSON, so a rescaled capture
                    // fails here.
                    Check(bitmap.Width == frame.width && bitmap.Height == frame.height, "Native dimensions changed: " + frame.file);
                    var match = matcher.Match(bitmap, null);
                    // Scanning only proceeds once the matcher has accepted a panel.
                    Check(match.Accepted, "Panel missing: " + frame.file);
                    var readings = scanner.Scan(bitmap, match, catalog, new System.Threading.CancellationToken(), false);
                    // Equal counts, together with the per-reward search below, require every
                    // expected reward to be found with no surplus count of readings.
                    Check(readings.Count == frame.rewards.Count, "Reward count changed: " + frame.file);
                    foreach (var expected in frame.rewards)
                    {
                        // Cell bounds come from a fixed 638x638 size and 12, and a reading's
                        // SourceCell must equal them exactly.
                        var cell = StashDetector.GetCellBounds(new Size(638, 638), 12, expected.col, expected.row, expected.w, expected.h);
                        // A reading passes only if its cell, derived name, count, non-null ItemKey
                        // and kind prefix all agree at once.
                        Check(readings.Any(r => r.SourceCell == cell && RewardNameOf(r) == expected.name && r.Count == expected.count && r.ItemKey != null && r.Status.StartsWith(expected.kind == "unique" ? "Unique: " : "Ritual stack: ")), "Missing/misplaced reward: " + frame.file + " " + expected.name + " " + cell);
                    }
                    var repeated = scanner.Scan(bitmap, match, catalog, new System.Threading.CancellationToken(), false);
                    // Comparing the JSON serializations means that every serialized property of
                    // every reading must be identical across both scans.
                    Check(serializer.Serialize(readings) == serializer.Serialize(repeated), "Unchanged frame cache mismatch");
                    total += readings.Count;
                    Console.WriteLine("PASS native 2K " + Path.GetFileName(frame.file) + ": " + readings.Count + " rewards, quote binding, count and cache");
                    // In the frame ending "-6.png", no reading may touch the rectangle at (2,2) of
                    // size 106x211, which the message treats as the area of unavailable rewards.
                    if (frame.file.EndsWith("-6.png"))
                    {
                        Rectangle grey = new Rectangle(2, 2, 106, 211);
                        Check(!readings.Any(r => r.SourceCell.IntersectsWith(grey)), "Unavailable rewards were valued");
                    }
                }
            }
            Console.WriteLine("PASS " + total + " visible rewards across seven native 2560x1440 frames; synthetic prices only");
        }
    }
    class ExpeditionOcrTests
    {
        /// <summary>
        /// args[0] is the data directory, and the async run is blocked on until it completes.
        /// </summary>
        static void RunFromArgs(string[] args) { RunExpeditionTestsAsync(args[0]).GetAwaiter().GetResult(); }
        static void Check(bool condition, string message) { if (!condition) throw new Exception(message); }
        internal static async Task RunExpeditionTestsAsync(string dataDir)
        {
            // The scanner is rooted in the Expedition subfolder of the data directory.
            var scanner = new PanelScanner(Path.Combine(dataDir, "Expedition"));
            using (var reference = new Bitmap("screenshot/expedition-fhd-02.png"))
            {
                // The reference panel rectangle becomes the paste target for every crop, so it
                // must be found first.
                var anchor = await scanner.ScanPanelAsync(reference);
                Check(!anchor.Panel.IsEmpty, "Reference anchor missing");
                // These arrays, and the expectations below, are aligned by crop index; the offsets
                // give where copying starts inside each crop image, so crop 2 copies from (24,87)
                // with a height of the image height minus 87.
                var cropNumbers = new[] { 1, 2, 3, 6, 7, 9, 10 };
                var cropXOffsets = new[] { 17, 24, 15, 19, 0, 29, 0 };
                var cropYOffsets = new[] { 0, 87, 26, 59, 30, 49, 18 };
                // The names and counts for each crop are aligned with the order of the OCR rows.
                var expectedNames = new[] { new[] { "Warding Rune of Symbiosis", "Warding Rune of Salvaging", "Warding Rune of Annihilation", "Warding Rune of Heart" }, new[] { "Divine Orb" }, new[] { "Orb of Alchemy" }, new[] { "Exalted Orb" }, new[] { "Orb of Alchemy", "Glassblower's Bauble", "Glassblower's Bauble", "Regal Orb", "Exalted Orb" }, new[] { "Masterwork Rune" }, new[] { "Lady Hestra's Rune of Winter", "Lesser Stone Rune", "Lesser Inspiration Rune", "Orb of Transmutation" } };
                var expectedCounts = new[] { new[] { 1, 1, 1, 1 }, new[] { 1 }, new[] { 1 }, new[] { 3 }, new[] { 3, 3, 2, 3, 2 }, new[] { 1 }, new[] { 1, 1, 1, 1 } };
                int totalRows = 0;
                for (int crop = 0; crop < cropNumbers.Length; crop++)
                {
                    using (var cropImage = new Bitmap("screenshot/fhd-batch-" + cropNumbers[crop].ToString("00") + ".png"))
                    using (var composite = new Bitmap(reference))
                    {
                        Rectangle panel = anchor.Panel;
                        using (Graphics graphics = Graphics.FromImage(composite))
                        using (SolidBrush background = new SolidBrush(Color.FromArgb(177, 165, 140))) { graphics.FillRectangle(background, panel); graphics.DrawImage(cropImage, new Rectangle(panel.X, panel.Y, 500, cropImage.Height - cropYOffsets[crop]), new Rectangle(cropXOffsets[crop], cropYOffsets[crop], 500, cropImage.Height - cropYOffsets[crop]), GraphicsUnit.Pixel); }
                        var result = await scanner.ScanPanelAsync(composite);
                        Check(result.Rows.Count == expectedNames[crop].Length, "Wrong rows in crop " + cropNumbers[crop] + ": " + result.Diagnostic);
                        // Every crop must be read as Russian text.
                        Check(result.Language == "ru", "Wrong OCR language");
                        // The Divine price of 100 and item values of 100 make a known row's
                        // formatted value equal its quantity; three names are left out of the book
                        // to exercise the unpriced path.
                        var prices = new PriceBook();
                        prices.Prices["Divine Orb"] = 100;
                        foreach (var name in expectedNames[crop].Distinct()) if (!new[] { "Warding Rune of Salvaging", "Lesser Stone Rune", "Lesser Inspiration Rune" }.Contains(name)) prices.Items.Add(new MarketItem { Name = name, Category = name.Contains("Rune") ? "Runes" : "Currency", Value = 100 });
                        for (int index = 0; index < expectedNames[crop].Length; index++)
                        {
                            var row = result.Rows[index];
                            Check(row.Name == expectedNames[crop][index] && row.Quantity == expectedCounts[crop][index], "Wrong name/count in crop " + cropNumbers[crop] + ": " + row.Name + " / " + row.Quantity);
                            Check(result.Panel.Contains(row.Bounds), "Label outside panel");
                            string item;
                            string value = Automation.OverlayForm.FormatRowPrice(row, prices, "Divine", out item);
                            bool known = prices.Items.Any(p => p.Name == row.Name);
                            // A known row with quantity 3 must format as "3" quoted in "Divine
                            // Orb", and an unknown row must give "?" with a null item.
                            Check(known ? value == row.Quantity.ToString() && item == "Divine Orb" : value == "?" && item == null, "Wrong quote/count binding");
                        }
                        // Save throws if the work directory does not already exist.
                        composite.Save("work/expedition-composite-" + cropNumbers[crop] + ".png");
                        totalRows += result.Rows.Count;
                        Console.WriteLine("PASS source FHD crop " + cropNumbers[crop] + ": " + result.Rows.Count + " rows, counts, unknown recipes skipped, absent quotes unpriced");
                    }
                }
                using (var darkComposite = new Bitmap(reference))
                {
                    // The panel is covered in black, and the scan must then report no rows at all.
                    using (Graphics graphics = Graphics.FromImage(darkComposite)) graphics.FillRectangle(Brushes.Black, anchor.Panel);
                    var darkResult = await scanner.ScanPanelAsync(darkComposite);
                    Check(darkResult.Rows.Count == 0, "Dark closed/replaced list produced rewards");
                }
                Console.WriteLine("PASS " + totalRows + " reward occurrences in seven supplied cropped images composited into an anchored Full HD frame; not native full-frame captures");
            }
        }
    }
}
