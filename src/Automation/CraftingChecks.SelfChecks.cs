/*
 * Self-checks for the crafting tracker. RunChecks tests the delay arithmetic and SpendRun's
 * frame-by-frame voting using scripted count selectors, with no bitmaps involved. RunNativeCapture
 * loads a screenshot, a tooltip image and a decoy image, crops the screenshot into a Snapshot, and
 * checks recognition and stack counts at fixed coordinates. It then paints overlays onto copies of
 * the scene and passes the same ItemLocator, scene and WindowLayout to the tab, stash, rare-stack
 * and catalog checks, in a fixed order. A PASS line is appended to the returned report after each
 * group. The holder objects let the cropper, capture check and icon checker share one scene bitmap
 * and one reader.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using App.Tracking;
using App.Vision;

namespace Automation
{
    internal sealed partial class CraftingChecks : System.Windows.Forms.UserControl
    {
        /// <summary>
        /// Each SpendRun below starts from a known count (10). Spend takes a selector that supplies
        /// the count seen for a match, plus click and failure counts. It returns the names and
        /// amounts it books on that frame. HasNewAttempts shows whether clicks are still waiting to
        /// be covered.
        /// </summary>
        private static void RunChecks() {
        Require(StackTracker.ComputeBurstDelay(0, 0) == 32, "First confirmation delay");
        // The expected values fit a delay capped at 32 that shrinks so the check still lands at 64
        // ms. At 0 or 20 the delay is 32, at 40 it is 24 (64 − 40), and at 60 it is 4.
        Require(StackTracker.ComputeBurstDelay(20, 0) == 32 && StackTracker.ComputeBurstDelay(40, 0) == 24 && StackTracker.ComputeBurstDelay(60, 0) == 4 && StackTracker.ComputeBurstDelay(64, 4) == 0, "Clicks every 20 ms still produce a check at 64 ms");
        // The expected values fit 8 minus the time already spent capturing, floored at zero and
        // capped by the second argument. A value of 3 gives 5, 10 gives 0, and a remaining budget
        // of 3 cuts 8 down to 3.
        Require(StackTracker.ComputeCaptureDelay(0, 240) == 8 && StackTracker.ComputeCaptureDelay(3, 240) == 5 && StackTracker.ComputeCaptureDelay(10, 240) == 0 && StackTracker.ComputeCaptureDelay(0, 3) == 3, "Stash scan accounts for time spent capturing and ends at its deadline");
        var chaos = new ItemLocator.ItemMatch { Name = "Chaos Orb" };
        var vote = new SpendRun(chaos, 10);
        Require(vote.Spend(MinimumNone, 1, 0, true, false).Count == 0 && vote.HasNewAttempts(1), "The first frame can still be covered");
        // The first frame with a changed count books exactly one spend and uses up the single
        // click. A later frame therefore books nothing more.
        Require(vote.Spend(MinimumNine, 1, 0, true, false)[chaos.Name] == 1 &&
            vote.Spend(MaximumNone, 1, 0, true, false).Count == 0 && !vote.HasNewAttempts(1),
            "A momentarily clear frame confirms exactly one expense");

        // Two clicks in one burst. An unreadable frame sets Unreadable but keeps both clicks
        // pending, and each of the two spends is published on its own frame.
        vote = new SpendRun(chaos, 10);
        Require(vote.Spend(MaximumTen, 2, 0, true, false).Count == 0 && vote.HasNewAttempts(2), "Unchanged early frame leaves both clicks pending");
        Require(vote.Spend(ThresholdNone, 2, 0, true, false).Count == 0 && vote.Unreadable && vote.HasNewAttempts(2), "Animation temporarily obscures the count");
        Require(vote.Spend(ThresholdNine, 2, 0, true, false)[chaos.Name] == 1 && vote.HasNewAttempts(2),
            "Publish the first spend before both changes are visible");
        Require(vote.Spend(CapEight, 2, 0, true, false)[chaos.Name] == 1 && !vote.HasNewAttempts(2),
            "Second spend from the same clicks can appear on the next frame");
        // With the fourth argument false, once both clicks are used up a further frame books
        // nothing, so a retried read cannot count the same spend twice.
        Require(vote.Spend(LimitTen, 2, 0, false, false).Count == 0, "Retry cannot duplicate a spend");

        // Four clicks, three of them failed. The failures must not be booked as spends.
        vote = new SpendRun(chaos, 10);
        Require(vote.Spend(LimitEight, 4, 3, true, false).Count == 0, "Failed clicks do not cause currency spend");
        // After MarkSeen, attempt 4 still counts as new but attempt 3 no longer does. A two-orb
        // drop seen later can then only be covered by one recent click, so the run sets
        // PrimaryInvalidated instead of booking.
        vote.MarkSeen(4, 3, 3, 2);
        Require(vote.HasNewAttempts(4) && !vote.HasNewAttempts(3), "Old clicks expire during a continuous burst");
        Require(vote.Spend(CapEightAlt, 4, 3, true, false).Count == 0 && vote.PrimaryInvalidated,
            "Expired clicks cannot cover a two-orb drop with one recent click");
    }

    /// <summary>
    /// Expects DigitSamples.json in the application base directory. outputPath is only forwarded to
    /// the synthetic catalog run.
    /// </summary>
    internal static string RunNativeCapture(string screenshotPath, string decoyPath, string tooltipPath, string outputPath = null) {
        var readerHolder = new ItemReaderHolder();
        string root = AppDomain.CurrentDomain.BaseDirectory;
        var samples = new JavaScriptSerializer().Deserialize<DigitReader.GlyphSample[]>(File.ReadAllText(Path.Combine(root, "DigitSamples.json")));
        readerHolder.reader = new ItemLocator();
        var report = new StringBuilder();
        var sceneHolder = new SceneHolder();
        // The scene is stored in the holder before the using block, so the block disposes the
        // holder's bitmap at its end. The two checks after the block receive only the reader, the
        // root and the samples.
        sceneHolder.scene = new Bitmap(screenshotPath);
        using (sceneHolder.scene)
        using (var tooltip = new Bitmap(tooltipPath))
        using (var decoys = new Bitmap(decoyPath)) {
            // The cropper records every rectangle it crops into copied. Passing CropAndRecord to
            // the Snapshot constructor lets the order of crops be asserted right after
            // construction.
            var cropper = new SceneCropper();
            cropper.sceneHolder = sceneHolder;
            cropper.readerHolder = readerHolder;
            var layout = new WindowLayout(sceneHolder.scene.Size);
            cropper.copied = new List<Rectangle>();
            var captureCheck = new CaptureCheck();
            captureCheck.cropper = cropper;
            captureCheck.sceneHolder = sceneHolder;
            captureCheck.readerHolder = readerHolder;
            captureCheck.capture = new Snapshot(layout, cropper.CropAndRecord, false);
            // The finally block disposes the capture even when a check inside fails, before the
            // scene-derived checks that follow.
            try {
                var missing = new MissingIconChecker();
                missing.captureCheck = captureCheck;
                missing.cropper = cropper;
                missing.sceneHolder = sceneHolder;
                missing.readerHolder = readerHolder;
                Require(cropper.copied.SequenceEqual(new[] { layout.Inventory, layout.Stash }), "Capture the selected inventory first, then stash");
                var placed = layout.Stash;
                // The limit of 2·W·H is half of a 4-byte-per-pixel frame. For a 1920×1080
                // screenshot the crops must stay under 4,147,200 bytes.
                Require(!placed.IntersectsWith(layout.Inventory) &&
                    captureCheck.capture.Bytes < 2L * sceneHolder.scene.Width * sceneHolder.scene.Height, "Disjoint panel crops under half of the full bitmap");
                report.AppendLine("Capture " + sceneHolder.scene.Size + ": stash " + layout.Stash +
                    ", inventory " + layout.Inventory + ", " + captureCheck.capture.Bytes + " bytes");
                // Both crops and the full scene are PNG-encoded in memory, so the sizes compared
                // are the encoded lengths.
                var crops = MeasurePngBytes(captureCheck.capture.Stash) + MeasurePngBytes(captureCheck.capture.Inventory);
                var full = MeasurePngBytes(sceneHolder.scene);
                Require(crops < full, "Diagnostic crops must use less disk space than the full frame");
                report.AppendLine("PNG: " + full + " -> " + crops + " bytes");
                missing.failures = new List<string>();
                // Each call takes an item name, the expected count and a stash or inventory point.
                // Mismatches are collected in missing.failures and joined into one message, so a
                // single run reports every wrong slot.
                var check = new Action<string, int, int, int>(missing.AddFailure);
                // Fixed native coordinates from the supplied Full HD screenshot.
                check("Orb of Transmutation", 67, 83, 242);
                check("Greater Orb of Transmutation", 181, 165, 242);
                check("Perfect Orb of Transmutation", 2, 246, 242);
                check("Orb of Augmentation", 135, 83, 329);
                check("Greater Orb of Augmentation", 161, 165, 329);
                check("Perfect Orb of Augmentation", 4, 246, 329);
                check("Regal Orb", 70, 83, 419);
                check("Greater Regal Orb", 36, 165, 419);
                check("Perfect Regal Orb", 85, 246, 419);
                check("Exalted Orb", 390, 83, 508);
                check("Greater Exalted Orb", 40, 165, 508);
                check("Perfect Exalted Orb", 1, 246, 508);
                check("Chaos Orb", 265, 83, 601);
                check("Greater Chaos Orb", 12, 165, 601);
                check("Perfect Chaos Orb", 0, 246, 601);
                check("Orb of Alchemy", 84, 351, 242);
                check("Vaal Orb", 149, 440, 242);
                check("Orb of Annulment", 49, 535, 242);
                check("Lesser Jeweller's Orb", 41, 640, 242);
                check("Greater Jeweller's Orb", 7, 720, 242);
                check("Perfect Jeweller's Orb", 7, 805, 242);
                check("Orb of Chance", 0, 351, 329);
                check("Fracturing Orb", 0, 440, 329);
                check("Divine Orb", 1640, 535, 329);
                check("Artificer's Orb", 28, 805, 329);
                check("Mirror of Kalandra", 0, 397, 419);
                check("Hinekora's Lock", 0, 486, 419);
                check("Arcanist's Etcher", 67, 625, 447);
                check("Armourer's Scrap", 94, 715, 447);
                check("Blacksmith's Whetstone", 68, 805, 447);
                check("Gemcutter's Prism", 3, 715, 537);
                check("Glassblower's Bauble", 2, 805, 537);
                // These five inventory cells sit in one column at x 1730, 70 px apart. The later
                // reserve check and the tooltip checks use these cells too.
                check("Chaos Orb", 14, 1730, 822);
                check("Chaos Orb", 6, 1730, 892);
                check("Chaos Orb", 16, 1730, 962);
                check("Chaos Orb", 11, 1730, 1032);
                check("Orb of Transmutation", 40, 1730, 1102);
                Require(missing.failures.Count == 0, "Native screenshot: " + string.Join("; ", missing.failures));
                // None of these points may produce a match, which keeps them out of automatic
                // tracking.
                var malformed = new[] { new Point(805, 653), new Point(310, 770), new Point(400, 770), new Point(490, 770), new Point(580, 770) };
                Require(malformed.All(captureCheck.HasNoMatchAt), "Wisdom scroll and shard slots are excluded from automatic craft tracking");
                Require(readerHolder.reader.FindItem(captureCheck.capture, new Point(443, 590)) == null &&
                    readerHolder.reader.FindItem(captureCheck.capture, new Point(2070, 824)) == null, "Reject the stash weapon and inventory sceptre");
                // The clicked inventory Chaos stack (count 14) seeds a search for compatible
                // stacks. Each match is read from the capture, non-positive counts are dropped,
                // and the rest are sorted. The result excludes the Greater Chaos stack (12), the
                // zero Perfect stack and the clicked stack itself, leaving 6, 11, 16 and the
                // stash's 265.
                var clickedInventory = readerHolder.reader.FindItem(captureCheck.capture, new Point(1730, 822));
                var reserves = readerHolder.reader.FindAllMatches(captureCheck.capture, clickedInventory)
                    .Select(match => captureCheck.MatchCapture(match)).Where(HasPositiveValue).OrderBy(PassThroughCount).ToArray();
                Require(reserves.SequenceEqual(new long?[] { 6, 11, 16, 265 }), "Find the three same-tier inventory reserves and the stash reserve: " +
                    string.Join(",", reserves));
            }
            finally { captureCheck.capture?.Dispose(); }
            // The first figure matches the 32 check calls for stash slots; the 5 inventory calls
            // follow them.
            report.AppendLine("PASS: 32 fixed crafting slots, 5 excluded fixed slots, 5 native inventory counts, 4 compatible reserves");
            // The overlays are drawn on a copy, so the original scene stays unmodified for the
            // later checks. The 70×70 block copied from 1695,788 holds the inventory Chaos cell
            // and is pasted at 1190,795. The decoy point 1225,829 sits at the same offset (35,34)
            // inside the copy as 1730,822 does inside the source.
            using (var scene = new Bitmap(sceneHolder.scene)) {
                using (var gScene = Graphics.FromImage(scene)) {
                    gScene.DrawImageUnscaled(tooltip, 1411, 487);
                    gScene.DrawImageUnscaled(decoys, 1170, 570);
                    gScene.DrawImage(sceneHolder.scene, new Rectangle(1190, 795, 70, 70),
                        new Rectangle(1695, 788, 70, 70), GraphicsUnit.Pixel);
                }
                using (var tooltipCapture = Snapshot.Create(scene, layout, Point.Empty)) {
                    var tooltipSource = readerHolder.reader.FindItem(tooltipCapture, new Point(1730, 822));
                    // Both a null source and a null quantity fail here, because the missing
                    // quantity is replaced by −1 before the comparison with 14.
                    Require(tooltipSource != null && (readerHolder.reader.ReadItemQuantity(tooltipCapture, tooltipSource, true, false) ?? -1) == 14,
                        "Count under the actual sceptre tooltip");
                    Require(readerHolder.reader.FindItem(tooltipCapture, new Point(1225, 829)) == null &&
                        readerHolder.reader.FindItem(tooltipCapture, new Point(1260, 650)) == null,
                        "World-space weapon and currency decoys must be excluded from scans");
                    Require(readerHolder.reader.FindItem(tooltipCapture, new Point(1850, 300)) == null,
                        "Equipment is outside the inventory crop");
                }
            }
            report.AppendLine("PASS: tooltip, item and currency decoys, equipment exclusion");
            // Each of these helpers receives the undisposed original scene and makes its own
            // copies before painting.
            VerifyCurrencyTab(readerHolder.reader, sceneHolder.scene, layout);
            report.AppendLine("PASS: crafting in the Currency tab with a covered layout and visible source, covered source recovery, and tab change rejection");
            VerifyStashCrafting(readerHolder.reader, sceneHolder.scene, layout, samples);
            report.AppendLine("PASS: Shift from a depleted stash stack to inventory, mixed-tier reserve rejection, no replay");
            RunDedicatedRareStackCheck(readerHolder.reader, sceneHolder.scene, layout, samples);
            report.AppendLine("PASS: Hinekora's Lock and Mirror of Kalandra spent in their fixed stash slots");
            RunSyntheticCurrencyCatalog(readerHolder.reader, sceneHolder.scene, layout, samples, report, outputPath);
        }
        // The scene bitmap is disposed by this point, so these checks must work from files under
        // root and the glyph samples.
        RunVariantPresentationCheck(readerHolder.reader, root, samples);
        RunRolloverChecks(readerHolder.reader, root, samples);
        report.AppendLine("PASS: synthetic Full HD tab change, failed clicks and rollover across three stacks");
        return report.ToString();
        }

        /// <summary>
        /// The image is encoded into a memory stream only to measure its PNG length; nothing is
        /// written to disk.
        /// </summary>
        private static long MeasurePngBytes(Bitmap image) { using (var stream = new MemoryStream()) { image.Save(stream, ImageFormat.Png); return stream.Length; } }

        /// <summary>
        /// The bitmap frame is painted on in place step by step, so each later capture of frame
        /// includes every earlier overlay. The steps cannot be reordered without changing what each
        /// capture sees.
        /// </summary>
        private static void VerifyCurrencyTab(ItemLocator reader, Bitmap scene, WindowLayout layout) {
            var holder = new LayoutReaderHolder();
            holder.reader = reader;
            using (var frame = new Bitmap(scene))
            using (var capture = Snapshot.Create(frame, layout, Point.Empty)) {
                var chaos = holder.reader.FindItem(capture, new Point(83, 601));
                var regal = holder.reader.FindItem(capture, new Point(83, 419));
                // The Regal stack at 83,419 must read 70, matching the count given for that slot
                // in the native check.
                Require(chaos != null && chaos.Tab != null && regal != null && holder.reader.ReadItemQuantity(capture, regal, true, false) == 70, "Currency tab source cells");
                // The CountReader is built from the clean stash crop, the tab area and the Chaos
                // cell. Scoring the same crop returns int.MaxValue, and a visibly changed cell
                // must score lower.
                var changed = new CountReader(capture.Stash, chaos.Tab.Area, chaos.Area);
                Require(changed.Score(capture.Stash) == int.MaxValue, "An unchanged count does not fill the retained frame");
                Require(layout.IsInStashTab(new Point(625, 140), chaos.Tab.Area.Top) &&
                    layout.IsInStashTab(new Point(1000, 500), chaos.Tab.Area.Top) &&
                    !layout.IsInStashTab(new Point(445, 590), chaos.Tab.Area.Top), "Tab controls and the craft slot are distinct");

                // The purple band covers the tab strip. With the last ReadItemQuantity flag false
                // the source is rejected, and with it true the count 265 is still read.
                using (var changedHeader = new Bitmap(scene)) {
                    using (var g = Graphics.FromImage(changedHeader))
                        g.FillRectangle(Brushes.Purple, 25, 115, 775, 35);
                    using (var captureWithChangedHeader = Snapshot.Create(changedHeader, layout, Point.Empty)) {
                        Require(!holder.reader.ReadItemQuantity(captureWithChangedHeader, chaos, false, false).HasValue,
                            "Without navigation tracking a changed tab strip invalidates the source");
                        Require((holder.reader.ReadItemQuantity(captureWithChangedHeader, chaos, false, true) ?? -1) == 265,
                            "During tracked crafting the Currency layout is independent of tab labels");
                    }
                }

                var vote = new SpendRun(chaos, 265);
                // The black block spans x 43–844 and y 142–487. It covers the Regal cell at y 419
                // but not the Chaos cell at y 601, so Chaos stays readable and Regal does not.
                using (var g = Graphics.FromImage(frame)) g.FillRectangle(Brushes.Black, 43, 142, 801, 345);
                var coveredMatcher = new CoveredMatcher();
                coveredMatcher.layoutReaderHolder = holder;
                coveredMatcher.covered = Snapshot.Create(frame, layout, Point.Empty);
                using (coveredMatcher.covered) {
                    Require(holder.reader.ReadItemQuantity(coveredMatcher.covered, chaos, false, false) == 265, "The visible Chaos stack survives partial tab coverage");
                    // The run starts at 265 and the covered frame still reads 265, so one click
                    // books nothing.
                    Require(vote.Spend(coveredMatcher.MatchCovered, 1, 0, false, false).Count == 0,
                        "A click with the same count under a tooltip records no expense");
                    Require(!holder.reader.ReadItemQuantity(coveredMatcher.covered, regal, false, false).HasValue, "A covered Regal stack stays unreadable");
                }
                using (var clear = Snapshot.Create(scene, layout, Point.Empty))
                    Require(holder.reader.ReadItemQuantity(clear, regal, false, false) == 70, "The stack is readable once the tooltip clears");

                using (var changedContent = new Bitmap(scene)) {
                    // The changed area is the top-left half-width by third-height of the Chaos
                    // cell. It is painted on a clean copy and on the already covered frame, and
                    // the clean copy with the change must score lower than the covered frame.
                    var changedArea = new Rectangle(chaos.Area.X, chaos.Area.Y, chaos.Area.Width / 2, chaos.Area.Height / 3);
                    using (Graphics gChanged = Graphics.FromImage(changedContent))
                        gChanged.FillRectangle(Brushes.Black, changedArea);
                    using (Graphics gCovered = Graphics.FromImage(frame))
                        gCovered.FillRectangle(Brushes.Black, changedArea);
                    using (var withChangedTab = Snapshot.Create(changedContent, layout, Point.Empty))
                    using (var tabStillClear = Snapshot.Create(frame, layout, Point.Empty))
                        Require(changed.Score(withChangedTab.Stash) < changed.Score(tabStillClear.Stash),
                            "Retain the frame with the visible Currency tab even if a covered frame follows");
                }
                // This goldenrod band is drawn over the tab strip of the frame that already
                // carries the earlier black blocks. Without tracked navigation, the source must
                // then be unreadable.
                using (Graphics g = Graphics.FromImage(frame))
                    g.FillRectangle(Brushes.Goldenrod, 25, 117, 250, 22);
                using (var shifted = Snapshot.Create(frame, layout, Point.Empty))
                    Require(!holder.reader.ReadItemQuantity(shifted, chaos, false, false).HasValue,
                        "Changed tab selection above the tooltip invalidates the source");
            }
        }

        /// <summary>
        /// Builds a synthetic two-frame crafting sequence from the scene. The first frame sets the
        /// cell at 83,601 to a count of 2 drawn with glyph samples. The second frame replaces that
        /// cell's art with a template cell and lowers the inventory stack to 13.
        /// </summary>
        private static void VerifyStashCrafting(ItemLocator reader, Bitmap scene, WindowLayout layout, DigitReader.GlyphSample[] samples) {
            var holder = new GridReaderHolder();
            holder.reader = reader;
            var haulPoint = new Point(83, 601);
            var inventorySource = new Rectangle(47, 565, 73, 71);
            var digitsInSample = new Rectangle(181, 520, 12, 16);
            var stashSource = new Rectangle(1695, 858, 69, 68);
            string root = AppDomain.CurrentDomain.BaseDirectory;
            SpendRun vote;
            using (var sceneBitmap = new Bitmap(scene))
            using (var sample = new Bitmap(Path.Combine(root, "Templates", "template-07.png"))) {
                using (Graphics overlay = Graphics.FromImage(sceneBitmap)) {
                    overlay.FillRectangle(Brushes.MidnightBlue, 53, 571, 34, 20);
                    DrawGlyphText(overlay, 56, 575, samples, "2");
                    // The 12×16 block from 181,520 is pasted at the bottom-right of stashSource,
                    // at 1750,905.
                    overlay.DrawImage(scene, new Rectangle(stashSource.Right - 14, stashSource.Bottom - 21, 12, 16), digitsInSample, GraphicsUnit.Pixel);
                }
                using (var capture = Snapshot.Create(sceneBitmap, layout, Point.Empty)) {
                    var chaos = holder.reader.FindItem(capture, haulPoint);
                    var result = chaos != null ? holder.reader.ReadItemQuantity(capture, chaos, true, false) : null;
                    Require(result == 2 && chaos.Name == "Chaos Orb", "Synthetic stash source ×2, got " + result);
                    // This constructor also gathers reserve stacks from the capture. Three are
                    // expected, since the Greater Chaos stack is excluded from regular Chaos
                    // reserves.
                    vote = new SpendRun(holder.reader, capture, chaos, result);
                    Require(vote.ReserveCount == 3, "Exclude Greater Chaos from regular Chaos rollover, got " + vote.ReserveCount);
                }
                // Single requires exactly one Chaos Orb entry in the slot map and throws
                // otherwise. The template cell it selects is drawn over the 73×71 inventorySource
                // area.
                var version = SlotMap.LoadSlots().Single(IsChaosOrb);
                var sampleSource = SlotMap.CellRectangle(version);
                using (Graphics art = Graphics.FromImage(sceneBitmap)) {
                    art.DrawImage(sample, inventorySource, sampleSource, GraphicsUnit.Pixel);
                    art.FillRectangle(Brushes.MidnightBlue, 1699, 790, 26, 19);
                    // The inventory stack at 1730,822 goes from 14 to 13, one spend. Together with
                    // the stash stack at 2 this accounts for the three clicks booked as a single
                    // total of 3.
                    DrawGlyphText(art, 1702, 794, samples, "13");
                }
                var matcher = new CaptureMatcher();
                matcher.gridReaderHolder = holder;
                matcher.capture = Snapshot.Create(sceneBitmap, layout, Point.Empty);
                using (matcher.capture) {
                    System.Func<ItemLocator.ItemMatch, long?> selector = matcher.MatchCapturedArea;
                    var booked = vote.Spend(selector, 3, 3, false, false);
                    Require(booked.Count == 1 && booked.Values.Single() == 3, "Confirm 2 spent in stash and 1 in inventory");
                    // Spending again with the same capture and click counts must return nothing,
                    // because the clicks are already covered.
                    Require(vote.Spend(selector, 3, 3, false, false).Count == 0, "Cropped confirmation cannot replay");
                }
            }
        }
    }
}
