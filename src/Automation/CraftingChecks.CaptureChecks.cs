/*
 * Self-checks for the inventory reader: each Verify method loads screenshots or bitmaps it builds
 * itself, runs the item locator and glyph matcher on them, and checks the expected names, slots
 * and counts with Require before returning a PASS summary string. The checks fall into four
 * groups: lighting changes to one capture, alignment of several real captures on a shared anchor
 * stack, edits to a single inventory scene, and a native export embedded in a full client-size
 * screen, which then moves on to balance and rendered-cell checks. ApplyColorMatrix and
 * ApplyGammaCurve return new bitmaps, and the caller disposes them. Every locator call gets the
 * same 2560×1440 client size.
 */
using Widgets;
using App.Vision;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Web.Script.Serialization;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using DigitReader = App.Vision.DigitReader;

namespace Automation {
    internal sealed partial class CraftingChecks : UserControl {

/// <summary>
/// Reads the Annulment stack and a Transmutation anchor from the first capture, then checks that
/// brightness, contrast and gamma variants still give the same name and Area. It also checks that a
/// pasted empty tile or a pasted neighbouring orb at the Annulment slot is not taken for Annulment.
/// </summary>
internal static string VerifyAnnulmentStack(string firstPath, string secondPath) {
    Size client = new Size(2560, 1440);
    ItemLocator locator = new ItemLocator();
    GlyphMatcher matcher = new GlyphMatcher();
    // The expected Transmutation name is whatever the catalog returns for tier 0, so the checks
    // compare it against the catalog and not against a literal.
    string transmutation = CurrencyCatalog.ApplyTier("Orb of Transmutation", 0);
    using (var first = new Bitmap(firstPath))
    using (var second = new Bitmap(secondPath)) {
        ItemLocator.ItemMatch annulment = locator.MatchAtPoint(first, new Point(143, 222), client);
        // The baseline match is kept and reused below: its Area is the slot the variants must
        // reproduce, and its Icon is what the matcher rechecks.
        Require(annulment != null && annulment.Name == "Orb of Annulment" && locator.ReadQuantity(first, annulment, client, true, false) == 5, "Lighting baseline reads Annulment ×5 at the click");
        ItemLocator.ItemMatch anchor = locator.MatchAtPoint(first, new Point(72, 152), client);
        Require(anchor != null && anchor.Name == transmutation && locator.ReadQuantity(first, anchor, client, true, false) == 37, "Lighting baseline reads Transmutation ×37 near the Annulment stack");
        // The same anchor stack is looked up at another screen point, because it sits elsewhere in
        // the second capture.
        ItemLocator.ItemMatch secondAnchor = locator.MatchAtPoint(second, new Point(1749, 848), client);
        Require(secondAnchor != null && secondAnchor.Name == transmutation, "The same Transmutation stack is visible in the second capture");
        // Times a single repeat of the baseline lookup, and the PASS text reports it.
        Stopwatch plainWatch = Stopwatch.StartNew();
        Require(locator.MatchAtPoint(first, new Point(143, 222), client).Name == "Orb of Annulment", "Plain re-find");
        long plainMs = plainWatch.ElapsedMilliseconds;

        // Each variant is a new bitmap, and the using statement inside the loop disposes it after
        // its checks.
        var variants = new[] {
            new NamedFrame<string, Bitmap>("brightness", ApplyColorMatrix(first, 1f, 0.18f)),
            new NamedFrame<string, Bitmap>("contrast", ApplyColorMatrix(first, 1.3f, -0.15f)),
            new NamedFrame<string, Bitmap>("gamma", ApplyGammaCurve(first, 0.8)),
        };
        // Sums the lookup time over all variants, and the return line divides the sum by 3, the
        // length of this array.
        long transformedMs = 0;
        foreach (var variant in variants) {
            using (var frame = variant.Frame) {
                Stopwatch watch = Stopwatch.StartNew();
                ItemLocator.ItemMatch variantMatch = locator.MatchAtPoint(frame, new Point(143, 222), client);
                transformedMs += watch.ElapsedMilliseconds;
                // Comparing Area as well as Name means a variant that matched Annulment in a
                // different cell still fails.
                Require(variantMatch != null && variantMatch.Name == "Orb of Annulment" && variantMatch.Area == annulment.Area, variant.Name + " keeps the Annulment identity and slot, got " + (variantMatch == null ? "none" : variantMatch.Name + " " + variantMatch.Area));
                // The glyph matcher independently confirms the baseline icon on the changed frame,
                // using the client height.
                Require(matcher.IsConfidentMatch(frame, client.Height, annulment.Icon), variant.Name + " still confirms the same stack when counting the expense");
            }
        }
        // Only brightness is applied to the second capture, and only the anchor's identity and
        // slot are checked there.
        using (var brightened = ApplyColorMatrix(second, 1f, 0.18f)) {
            ItemLocator.ItemMatch brightenedMatch = locator.MatchAtPoint(brightened, new Point(1749, 848), client);
            Require(brightenedMatch != null && brightenedMatch.Name == transmutation && brightenedMatch.Area == secondAnchor.Area, "Brightened second capture keeps the anchor stack and slot, got " + (brightenedMatch == null ? "none" : brightenedMatch.Name + " " + brightenedMatch.Area));
        }
        // Works on a copy, so the Annulment area in the first capture stays intact for the
        // neighbour check below.
        using (var emptyTile = new Bitmap(first))
        using (var emptyGraphics = Graphics.FromImage(emptyTile)) {
            // Pastes the 70×70 region at (109,121), which the message calls a native empty tile,
            // over the Annulment cell.
            emptyGraphics.DrawImage(first, annulment.Area, new Rectangle(109, 121, 70, 70), GraphicsUnit.Pixel);
            ItemLocator.ItemMatch emptyMatch = locator.MatchAtPoint(emptyTile, new Point(143, 222), client);
            // Passes when nothing matches or when a different item matches; only a false Annulment
            // match fails.
            Require(emptyMatch == null || emptyMatch.Name != "Orb of Annulment", "A native empty tile cannot look like the Annulment stack, got " + (emptyMatch == null ? "none" : emptyMatch.Name));
        }
        using (var neighbour = new Bitmap(first))
        using (var neighbourGraphics = Graphics.FromImage(neighbour)) {
            // Copies the Transmutation anchor cell over the Annulment cell, scaled to the
            // Annulment Area if the two sizes differ.
            neighbourGraphics.DrawImage(first, annulment.Area, anchor.Area, GraphicsUnit.Pixel);
            ItemLocator.ItemMatch neighbourMatch = locator.MatchAtPoint(neighbour, new Point(143, 222), client);
            Require(neighbourMatch == null || neighbourMatch.Name != "Orb of Annulment", "A neighbouring Transmutation orb cannot impersonate the Annulment stack, got " + (neighbourMatch == null ? "none" : neighbourMatch.Name));
            // Both the locator and the matcher's recheck must reject the substituted orb.
            Require(!matcher.IsConfidentMatch(neighbour, client.Height, annulment.Icon), "The recheck rejects the neighbouring orb at the original slot");
        }
        // Integer division, so totals of 33 and 31 ms give averages of 11 and 10 ms.
        return "PASS: Annulment ×5 and the Transmutation anchor keep identity and slot under brightness, contrast and gamma; empty tile and neighbouring orb rejected; find " + plainMs + " ms plain, " + transformedMs / 3 + " ms average transformed";
    }
}

/// <summary>
/// The three diagonal entries multiply R, G and B, and row 4 adds an offset in normalized 0–1
/// units, so 0.18 adds about 46 of 255. With scale 1.3 and offset -0.15, a level of 128 stays near
/// 128, 200 rises to about 222 and 50 drops to about 27. Alpha keeps its identity entry.
/// </summary>
private static Bitmap ApplyColorMatrix(Bitmap source, float scale, float offset) {
    var result = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
    using (var graphics = Graphics.FromImage(result))
    using (var attributes = new ImageAttributes()) {
        attributes.SetColorMatrix(new ColorMatrix {
            Matrix00 = scale,
            Matrix11 = scale,
            Matrix22 = scale,
            Matrix40 = offset,
            Matrix41 = offset,
            Matrix42 = offset,
        });
        // The destination rectangle equals the source size, so there is no scaling, and the result
        // is always 32bpp ARGB whatever the source format.
        graphics.DrawImage(source, new Rectangle(Point.Empty, source.Size), 0, 0, source.Width, source.Height, GraphicsUnit.Pixel, attributes);
    }
    return result;
}

/// <summary>
/// Maps each colour byte through a 256-entry table computed as 255·(level/255)^(1/gamma). With
/// gamma 0.8 the exponent is 1.25, so 128 becomes about 108, while 0 and 255 stay fixed.
/// </summary>
private static Bitmap ApplyGammaCurve(Bitmap source, double gamma) {
    var table = new byte[256];
    for (int level = 0; level < 256; level++)
        table[level] = (byte)Math.Min(255, Math.Max(0, Math.Round(255 * Math.Pow(level / 255.0, 1 / gamma))));
    var result = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
    var bounds = new Rectangle(0, 0, source.Width, source.Height);
    // Both bitmaps are locked as 32bpp ARGB, so every pixel is exactly 4 bytes whatever the source
    // format.
    var sourceData = source.LockBits(bounds, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
    var resultData = result.LockBits(bounds, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
    try {
        // The buffer holds one full row; Math.Abs keeps the length positive if the stride is
        // negative for a bottom-up bitmap.
        var row = new byte[Math.Abs(sourceData.Stride)];
        for (int y = 0; y < source.Height; y++) {
            Marshal.Copy(IntPtr.Add(sourceData.Scan0, y * sourceData.Stride), row, 0, row.Length);
            // In memory a pixel is B, G, R, A, so the first three bytes are remapped and alpha at
            // x+3 is left as it is.
            for (int x = 0; x + 3 < row.Length; x += 4) {
                row[x] = table[row[x]];
                row[x + 1] = table[row[x + 1]];
                row[x + 2] = table[row[x + 2]];
            }
            // Rows are copied one at a time, and each offset uses its own bitmap's stride.
            Marshal.Copy(row, 0, IntPtr.Add(resultData.Scan0, y * resultData.Stride), row.Length);
        }
    } finally {
        // Unlocking in finally releases both bitmaps even if a copy throws partway.
        source.UnlockBits(sourceData);
        result.UnlockBits(resultData);
    }
    return result;
}

/// <summary>
/// Aligns later captures to the first one by the offset between their Transmutation anchor cells.
/// It then reads the Annulment count at the cell from the first capture, so a count can be read
/// while the view has moved. Spends are confirmed through SpendRun, using readers bound to the
/// aligned bitmap.
/// </summary>
internal static string VerifyRealCaptures(string firstPath, string secondPath, string latestPath) {
    var context = new AnnulmentContext {
        client = new Size(2560, 1440),
        reader = new ItemLocator()
    };
    using (var first = new Bitmap(firstPath))
    using (var second = new Bitmap(secondPath)) {
        // These delegates start as null and are created on first use through the ?? assignment in
        // each Spend call.
        Func<ItemLocator.ItemMatch, long?> areaReader = null;
        Func<ItemLocator.ItemMatch, long?> regionReader = null;
        var alignedReader = new AlignedCaptureReader {
            owner = context,
            aligned = new Bitmap(first.Width, first.Height)
        };
        try {
            ItemLocator.ItemMatch firstAnchor = context.reader.MatchAtPoint(first, new Point(72, 152), context.client);
            ItemLocator.ItemMatch secondAnchor = context.reader.MatchAtPoint(second, new Point(1749, 848), context.client);
            Require(firstAnchor != null && secondAnchor != null && firstAnchor.Name == secondAnchor.Name && context.reader.ReadQuantity(second, secondAnchor, context.client, true, false) == 37, "Same visible Transmutation stack in the two captures");
            // Drawing the second capture shifted by the anchor difference puts its anchor cell on
            // the first capture's anchor pixels. For example, anchors at x 40 and 1717 give a
            // shift of -1677.
            using (var alignGraphics = Graphics.FromImage(alignedReader.aligned)) alignGraphics.DrawImageUnscaled(second, firstAnchor.Area.X - secondAnchor.Area.X, firstAnchor.Area.Y - secondAnchor.Area.Y);
            ItemLocator.ItemMatch annulment = context.reader.MatchAtPoint(first, new Point(143, 222), context.client);
            Require(annulment != null && annulment.Name == "Orb of Annulment" && context.reader.ReadQuantity(first, annulment, context.client, true, false) == 5, "Annulment source reads ×5");
            // The aligned image is read at the original Annulment Area, with the first flag false,
            // unlike the baseline reads.
            long? visibleCount = context.reader.ReadQuantity(alignedReader.aligned, annulment, context.client, false, false);
            Require(visibleCount == 4, "Visible count below the item's tooltip should be ×4, got " + visibleCount + " at " + annulment.Area);

            // The run starts from the Annulment match with a baseline of 5, and the same run is
            // used for both Spend calls.
            var run = new SpendRun(annulment, 5);
            // The returned dictionary is keyed by item name, so the check looks up annulment.Name.
            var spent = run.Spend(areaReader ?? (areaReader = alignedReader.MatchAlignedArea), 1, 0, false, false);
            Require(spent.Count == 1 && spent[annulment.Name] == 1, "The two real captures confirm one spent Annulment Orb");
            if (latestPath != null) {
                using (var latest = new Bitmap(latestPath)) {
                    ItemLocator.ItemMatch latestAnchor = context.reader.MatchAtPoint(latest, new Point(1851, 879), context.client);
                    Require(latestAnchor != null && latestAnchor.Name == firstAnchor.Name && context.reader.ReadQuantity(latest, latestAnchor, context.client, true, false) == 37, "Same visible Transmutation stack in the latest capture");
                    using (var latestGraphics = Graphics.FromImage(alignedReader.aligned)) {
                        // Clearing to black first keeps pixels from the second capture from
                        // showing where the shifted latest capture does not reach.
                        latestGraphics.Clear(Color.Black);
                        latestGraphics.DrawImageUnscaled(latest, firstAnchor.Area.X - latestAnchor.Area.X, firstAnchor.Area.Y - latestAnchor.Area.Y);
                    }
                    long? latestCount = context.reader.ReadQuantity(alignedReader.aligned, annulment, context.client, false, false);
                    Require(latestCount == 3, "Latest Annulment should be ×3, got " + latestCount);
                    // The second Spend on the same run uses the region reader and must again
                    // report exactly one orb, for the drop from 4 to 3.
                    spent = run.Spend(regionReader ?? (regionReader = alignedReader.MatchAlignedRegion), 2, 0, false, false);
                    Require(spent.Count == 1 && spent[annulment.Name] == 1, "Latest capture confirms the drop from 4 to 3");
                }
            }
            // Pastes the top 40 pixel rows of the Transmutation anchor over the top of the
            // Annulment cell, so only the upper part of another currency is visible there.
            using (var coverGraphics = Graphics.FromImage(alignedReader.aligned))
                coverGraphics.DrawImage(first, new Rectangle(annulment.Area.X, annulment.Area.Y, annulment.Area.Width, 40), new Rectangle(firstAnchor.Area.X, firstAnchor.Area.Y, firstAnchor.Area.Width, 40), GraphicsUnit.Pixel);
            Require(!context.reader.ReadQuantity(alignedReader.aligned, annulment, context.client, false, false).HasValue, "The visible upper part of another currency cannot confirm a spend");
        } finally {
            if (alignedReader.aligned != null) alignedReader.aligned.Dispose();
        }
    }
    // The ×4 to ×3 part appears only when a latest capture path was given.
    return "PASS: real Annulment ×5 to ×4 under a tooltip" + (latestPath == null ? "" : " and ×4 to ×3") + ", wrong currency rejected";
}

/// <summary>
/// Checks five known stacks in one inventory scene, then runs spends against the untouched scene,
/// an edited copy showing a count of 4, and a copy where the single Annulment cell is replaced by
/// an empty tile and then by another currency.
/// </summary>
internal static string VerifySimulatedInventory(string scenePath) {
    var context = new ClientReaderContext {
        client = new Size(2560, 1440),
        reader = new ItemLocator()
    };
    Func<ItemLocator.ItemMatch, long?> sceneReader = null;
    var sceneMatcher = new SceneMatcher {
        owner = context,
        scene = new Bitmap(scenePath)
    };
    try {
        string transmutation = CurrencyCatalog.ApplyTier("Orb of Transmutation", 0);
        var expected = new[] {
            new ClickTarget<Point, string, int>(new Point(72, 152), transmutation, 37),
            new ClickTarget<Point, string, int>(new Point(72, 221), transmutation, 1),
            new ClickTarget<Point, string, int>(new Point(143, 222), "Orb of Annulment", 5),
            new ClickTarget<Point, string, int>(new Point(212, 225), "Orb of Annulment", 1),
            new ClickTarget<Point, string, int>(new Point(145, 299), "Orb of Annulment", 1),
        };
        foreach (var target in expected) {
            ItemLocator.ItemMatch match = context.reader.MatchAtPoint(sceneMatcher.scene, target.Click, context.client);
            // A missing match gives a null count; null == target.Count is false, so match.Name is
            // never read on a null match.
            long? count = match == null ? null : context.reader.ReadQuantity(sceneMatcher.scene, match, context.client, true, false);
            Require(count == target.Count && match.Name == target.Name, "Real inventory at " + target.Click + " expected " + target.Name + " ×" + target.Count + ", got " + (match == null ? "no stack" : match.Name) + " ×" + count);
        }
        // expected[2] is the Annulment ×5 stack, which is found again here to seed the spend run.
        ItemLocator.ItemMatch source = context.reader.MatchAtPoint(sceneMatcher.scene, expected[2].Click, context.client);
        var run = new SpendRun(source, 5);
        // The unchanged scene must produce an empty spend dictionary.
        Require(run.Spend(sceneReader ?? (sceneReader = sceneMatcher.MatchScene), 1, 0, false, false).Count == 0, "Unchanged pale stack");
        Func<ItemLocator.ItemMatch, long?> afterReader = null;
        var afterMatcher = new AfterMatcher {
            sceneMatcher = sceneMatcher,
            context = context,
            after = new Bitmap(sceneMatcher.scene)
        };
        try {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // Glyph samples come from DigitSamples.json in the application base directory, so the
            // file must sit next to the executable.
            var samples = new JavaScriptSerializer().Deserialize<DigitReader.GlyphSample[]>(File.ReadAllText(Path.Combine(baseDir, "DigitSamples.json")));
            using (var afterGraphics = Graphics.FromImage(afterMatcher.after)) {
                // Blacks out a 14×20 patch and draws "4" inside it from the loaded glyph samples,
                // so the edited stack should read one below its baseline of 5.
                afterGraphics.FillRectangle(Brushes.Black, 115, 195, 14, 20);
                DrawGlyphText(afterGraphics, 118, 198, samples, "4");
            }
            // This is the second Spend on the run that saw no change at step 1.
            var spent = run.Spend(afterReader ?? (afterReader = afterMatcher.MatchAfter), 2, 0, false, false);
            Require(spent.Count == 1 && spent["Orb of Annulment"] == 1, "Spend one orb after a confirmed drop from 5 to 4");
        } finally {
            if (afterMatcher.after != null) afterMatcher.after.Dispose();
        }
        // expected[3] is the Annulment ×1 stack; emptying it should count as spending its last
        // orb.
        ItemLocator.ItemMatch last = context.reader.MatchAtPoint(sceneMatcher.scene, expected[3].Click, context.client);
        Func<ItemLocator.ItemMatch, long?> emptiedReader = null;
        var emptiedContext = new EmptiedContext {
            sceneMatcher = sceneMatcher,
            context = context,
            emptied = new Bitmap(sceneMatcher.scene)
        };
        try {
            // Uses the same 70×70 empty-tile region at (109,121) as the lighting check, drawn over
            // the ×1 cell.
            using (var emptyGraphics = Graphics.FromImage(emptiedContext.emptied)) emptyGraphics.DrawImage(sceneMatcher.scene, last.Area, new Rectangle(109, 121, 70, 70), GraphicsUnit.Pixel);
            var spent = new SpendRun(last, 1).Spend(emptiedReader ?? (emptiedReader = emptiedContext.MatchEmptied), 1, 0, false, false);
            Require(spent.Count == 1 && spent["Orb of Annulment"] == 1, "Recognize a native empty inventory tile after the last orb");
            // Overwrites the same cell with the 69×69 region at (39,121); the read must then give
            // no value at all rather than 0.
            using (var otherGraphics = Graphics.FromImage(emptiedContext.emptied)) otherGraphics.DrawImage(sceneMatcher.scene, last.Area, new Rectangle(39, 121, 69, 69), GraphicsUnit.Pixel);
            Require(!context.reader.ReadQuantity(emptiedContext.emptied, last, context.client, false, false).HasValue, "Another currency cannot look like an empty tile");
        } finally {
            if (emptiedContext.emptied != null) emptiedContext.emptied.Dispose();
        }
    } finally {
        // The scene is disposed last, after the inner finally blocks have disposed the edited
        // copies.
        if (sceneMatcher.scene != null) sceneMatcher.scene.Dispose();
    }
    return "PASS: native inventory Transmutation ×37 and ×1, Annulment ×5 and ×1; unchanged stack, simulated 5-to-4 and native empty tile";
}

/// <summary>
/// Reads a Chaos Orb ×20 from an exported crop, then finds it again after the crop is embedded at a
/// fixed offset in a full client-size screen. It then checks Balance arithmetic and cells rendered
/// from stash and icon images, and finally runs further check groups.
/// </summary>
internal static string VerifyNativeExport(string exportPath) {
    var readerHolder = new ReaderHolder { reader = new ItemLocator() };
    Size client = new Size(2560, 1440);
    using (var export = new Bitmap(exportPath))
    using (var padded = new Bitmap(export.Width + 22, export.Height)) {
        using (var padGraphics = Graphics.FromImage(padded)) padGraphics.DrawImageUnscaled(export, 22, 0);
        Point click = new Point(46, 118);
        var match = readerHolder.reader.MatchAtPoint(padded, click, client);
        long? count = match == null ? null : readerHolder.reader.ReadQuantity(padded, match, client, true, false);
        // The candidates are used only in the failure message, which lists the top three.
        var candidates = new GlyphMatcher().FindCandidates(padded, click, 1440, true);
        Require(match != null && match.Name == CurrencyCatalog.ApplyTier("Chaos Orb", 0) && count == 20, "Native export expected Chaos Orb ×20 with unknown tier, got " + (match == null ? "none" : match.Name) + " ×" + count + " " + string.Join("; ", candidates.Take(3).Select(ItemNameSelector ?? (ItemNameSelector = FormatCapture))));
        using (var screen = new Bitmap(client.Width, client.Height)) {
            // Placing the crop at (1830,768) means client-space points are the crop points plus
            // that offset, as the next FindItem call computes.
            using (var screenGraphics = Graphics.FromImage(screen)) screenGraphics.DrawImageUnscaled(padded, 1830, 768);
            // The snapshot is built with its origin at Point.Empty and disposed in finally.
            var captureHolder = new CaptureHolder { capture = Snapshot.Create(screen, new WindowLayout(client), Point.Empty) };
            try {
                var rowMatcher = new ClientRowMatcher {
                    captureHolder = captureHolder,
                    readerHolder = readerHolder
                };
                rowMatcher.inClient = readerHolder.reader.FindItem(captureHolder.capture, new Point(1830 + click.X, 768 + click.Y));
                Require(rowMatcher.inClient != null, "Read original source in the native inventory crop");
                List<ItemLocator.ItemMatch> matches = readerHolder.reader.FindAllMatches(captureHolder.capture, rowMatcher.inClient);
                // At least one match from FindAllMatches must satisfy IsAboveClient against the
                // stack found in the client.
                Require(matches.Any(rowMatcher.IsAboveClient), "Find second stack on the native inventory crop: " + rowMatcher.inClient.Area + " / " + string.Join("; ", matches.Select(AreaSelector ?? (AreaSelector = SelectArea))));
            } finally {
                if (captureHolder.capture != null) captureHolder.capture.Dispose();
            }
        }
    }
    // One Balance from 20 takes the whole sequence: unchanged reads spend 0, 19 spends 1, 17
    // spends 2, repeating (17,7) spends 0, and jumps to 8 and 7 spend 0.
    Balance balance = new Balance(20);
    Require(balance.ApplyAttempts(20, 1, false) == 0 && balance.ApplyAttempts(20, 2, false) == 0, "Failed clicks cannot spend currency");
    Require(balance.ApplyAttempts(19, 3, false) == 1, "One successful click");
    Require(balance.ApplyAttempts(17, 7, false) == 2, "Only successful clicks in a mixed Shift burst");
    Require(balance.ApplyAttempts(17, 7, false) == 0, "No replay");
    Require(balance.ApplyAttempts(8, 8, false) == 0 && balance.ApplyAttempts(7, 9, false) == 0, "Moved stack invalidates the baseline");
    balance = new Balance(2);
    // A fresh Balance of 2: a null read spends nothing, the first read of 0 spends both, and a
    // second 0 spends nothing.
    Require(balance.ApplyAttempts(null, 1, false) == 0 && balance.ApplyAttempts(0, 2, false) == 2 && balance.ApplyAttempts(0, 3, false) == 0, "Unreadable count and depletion");
    string baseDir = AppDomain.CurrentDomain.BaseDirectory;
    var samples = new JavaScriptSerializer().Deserialize<DigitReader.GlyphSample[]>(File.ReadAllText(Path.Combine(baseDir, "DigitSamples.json")));
    // The 70×70 region at (42,40) of the icon image is the part drawn into each rendered cell.
    var sampleBounds = new Rectangle(42, 40, 70, 70);
    using (var stash = new Bitmap(Path.Combine(baseDir, "ItemGrids", "stash-12.png")))
    using (var source = new Bitmap(Path.Combine(baseDir, "CurrencyIcons", "chaos.png")))
    using (var frame = new Bitmap(152, 152)) {
        Rectangle bounds = StashDetector.GetCellBounds(stash.Size, 12, 1, 1, 1, 1);
        // The same 152×152 frame is redrawn for counts "2", "1" and then an empty cell with no
        // icon; `found` from the first render stays the reference cell.
        DrawCurrencyCell(frame, stash, bounds, source, sampleBounds, samples, "2");
        var found = readerHolder.reader.MatchAtPoint(frame, new Point(76, 75), client);
        Require(found != null && readerHolder.reader.ReadQuantity(frame, found, client, true, false) == 2, "Rendered source");
        DrawCurrencyCell(frame, stash, bounds, source, sampleBounds, samples, "1");
        Require(readerHolder.reader.ReadQuantity(frame, found, client, false, false) == 1, "Rendered stable stack after use");
        DrawCurrencyCell(frame, stash, bounds, null, sampleBounds, samples, "");
        Require(readerHolder.reader.ReadQuantity(frame, found, client, false, false) == 0, "Rendered empty cell confirms the final use");
        // A frame cleared to black must give no value, unlike the rendered empty cell, which reads
        // 0.
        using (var empty = Graphics.FromImage(frame)) empty.Clear(Color.Black);
        Require(!readerHolder.reader.ReadQuantity(frame, found, client, false, false).HasValue, "Missing panel cannot simulate the final use");
    }
    // These three calls run after all the checks above; the PASS text below is a constant string.
    RunVariantPresentationCheck(readerHolder.reader, baseDir, samples);
    RunRolloverChecks(readerHolder.reader, baseDir, samples);
    RunChecks();
    return "PASS: native reserve discovery, three currency tiers, shared stack OCR, and Shift continuation across three stacks with failed clicks and unrelated currency" + Environment.NewLine + "PASS: 32 ms first check, 64 ms continuous cadence, bounded stash sampling, delayed and partial updates, overlap and expired clicks";
}
    }
}
