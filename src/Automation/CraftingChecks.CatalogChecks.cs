/*
 * Self-checks that draw synthetic stash scenes into bitmaps, run the item locator and quantity
 * reader on snapshots of them, and assert the results through Require. Each check starts from a
 * copy of a reference frame or a blank frame. It paints currency artwork and quantity digits built
 * from glyph samples onto that copy. It then snapshots the frame through a WindowLayout and
 * compares the identified names, quantities and spend counts with fixed expectations. Scene
 * bitmaps are changed in place, so each snapshot must be taken after its matching draw and before
 * the next one. Helper objects share state through holder fields and are used via delegates bound
 * to their methods.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using App.Vision;
using ValueModels;

namespace Automation {
    internal sealed partial class CraftingChecks : UserControl {
        /// <summary>
        /// Checks which names the catalog includes and excludes, and that each searchable name has
        /// artwork. Then, for every name with artwork, it draws a badge reading 2, checks the
        /// identity and count, redraws it as 1, and checks that exactly one spend is confirmed.
        /// Per-item failures are collected and reported in a single Require. The summary line is
        /// appended only when that Require passes.
        /// </summary>
        private static void RunSyntheticCurrencyCatalog(ItemLocator reader, Bitmap reference, WindowLayout layout, DigitReader.GlyphSample[] glyphs, StringBuilder result, string artworkDirectory) {
            // The context carries the shared cell geometry, glyphs and artwork folder, and is
            // handed to both the drawer and the capture matcher.
            var context = new BadgeLayout();
            context.reader = reader;
            context.reference = reference;
            context.glyphs = glyphs;
            context.artworkDirectory = artworkDirectory;
            // The click is taken near the cell centre: (1766+33, 788+33) = (1799, 821).
            context.cell = new Rectangle(1766, 788, 68, 68);
            var click = new Point(context.cell.X + 33, context.cell.Y + 33);
            // Two further fixed rectangles are stored on the context for the drawer and matcher to
            // use.
            context.badgeII = new Rectangle(181, 520, 12, 16);
            context.badgeIII = new Rectangle(256, 520, 18, 16);
            // Materialised once so that Contains and Length below all work on the same list.
            var names = CurrencyCatalog.GetSearchNames(new LedgerSnapshot()).ToArray();
            var failures = new List<string>();
            // Each excluded name must be both absent from the search list and unknown to IsKnown;
            // failing either check stops the run.
            foreach (var excluded in new[] { "Scroll of Wisdom", "Cryptic Key", "Chance Shard", "Regal Shard", "Transmutation Shard", "Artificer's Shard", "An Audience with the King", "Breachstone", "Simulacrum", "Expedition Logbook" })
                Require(!names.Contains(excluded) && !CurrencyCatalog.IsKnown(excluded), excluded + " excluded from automatic crafting");
            // The reverse of the exclusion check: each listed name must be searchable and known.
            foreach (var included in new[] { "Lesser Essence of the Mind", "Perfect Essence of the Infinite", "Essence of the Abyss", "Omen of Dextral Crystallisation", "Omen of Corruption", "Refined Tul's Catalyst", "Preserved Vertebrae", "Sovereign Alloy", "Ancient Concentrated Liquid Suffering", "Lesser Stone Rune", "Jiquani's Soul Core of Snares" })
                Require(names.Contains(included) && CurrencyCatalog.IsKnown(included), included + " available for crafting");
            // The tier is stripped before the lookup, so tiered variants are checked against one
            // shared icon. The icon is disposed at once because only its presence is checked.
            foreach (var name in names) {
                using (var icon = CurrencyCatalogue.GetIcon(CurrencyCatalog.StripTier(name)))
                    Require(icon != null, "Shared currency artwork for " + name);
            }

            // Only names with artwork are rendered, so inventory can be shorter than names; the
            // summary reports both counts.
            var inventory = names.Where(context.HasArtwork).ToArray();
            var sceneHolder = new ArtworkSceneHolder();
            // The scene is a copy, so repeated drawing never alters the reference bitmap itself.
            using (sceneHolder.scene = new Bitmap(context.reference)) {
                foreach (var item in inventory) {
                    // A fresh holder per item, because the drawer and the matcher both read the
                    // current name through it.
                    var nameHolder = new NameHolder();
                    nameHolder.name = item;
                    var drawer = new BadgeDrawer();
                    drawer.nameHolder = nameHolder;
                    drawer.sceneHolder = sceneHolder;
                    drawer.layout = context;
                    // The local icon is preferred; when it is null, the PNG named after the
                    // tier-stripped name is loaded from the artwork folder. The constructor throws
                    // if that file is absent. The icon lives through both the 2 and the 1 stages.
                    using (drawer.icon = CurrencyCatalogue.LoadLocalIcon(CurrencyCatalog.StripTier(nameHolder.name)) ?? new Bitmap(Path.Combine(context.artworkDirectory, CurrencyCatalog.StripTier(nameHolder.name) + ".png"))) {
                        Action<string> draw = drawer.DrawBadge;
                        // Paints this item's badge with quantity text "2" into the shared scene.
                        draw("2");
                        ItemLocator.ItemMatch match;
                        long? count;
                        // The capture is disposed before the next draw, so it always reflects the
                        // "2" frame.
                        using (var capture = Snapshot.Create(sceneHolder.scene, layout, Point.Empty)) {
                            match = context.reader.FindItem(capture, click);
                            // The quantity is read only when an item was found, and is left null
                            // otherwise.
                            count = match != null ? context.reader.ReadItemQuantity(capture, match, true, false) : null;
                        }
                        // A null count also fails count != 2. If a different name is found, the
                        // entry reads like "name → other x2". The continue skips the spend stage
                        // for that item.
                        if (match == null || match.Name != nameHolder.name || count != 2) {
                            failures.Add(nameHolder.name + " → " + (match == null ? "missing" : match.Name + " x" + count));
                            continue;
                        }

                        // Overwrites the same badge with "1"; the earlier match and count stay as
                        // the baseline for the spend.
                        draw("1");
                        var matcher = new BadgeCaptureMatcher();
                        matcher.drawer = drawer;
                        matcher.nameHolder = nameHolder;
                        matcher.sceneHolder = sceneHolder;
                        matcher.layout = context;
                        using (matcher.capture = Snapshot.Create(sceneHolder.scene, layout, Point.Empty)) {
                            // The run starts from the "2" match and count. The result must map
                            // this name to exactly 1 for the drop from 2 to 1 to be confirmed.
                            var spent = new SpendRun(match, count).Spend(matcher.MatchBadgeCapture, 1, 0, false, false);
                            if (!spent.ContainsKey(nameHolder.name) || spent[nameHolder.name] != 1)
                                failures.Add(nameHolder.name + " → failed to confirm 2 to 1");
                        }
                    }
                }
            }
            // All items are tried before this single Require, so one message lists every failure.
            Require(failures.Count == 0, "Synthetic currency catalog: " + string.Join("; ", failures));
            result.AppendLine("PASS: " + names.Length + " shared currency entries, " + inventory.Length + " inventory currencies counted from 2 to 1 using original artwork");
        }

        /// <summary>
        /// For two fixed click points, finds the stack and repaints its cell to show 2, 1 and then
        /// 0. Each reading must equal the painted count. The spend checks run on the 1 and 0 steps.
        /// </summary>
        private static void RunDedicatedRareStackCheck(ItemLocator reader, Bitmap scene, WindowLayout layout, DigitReader.GlyphSample[] glyphs) {
            // Drawing goes into a copy; the untouched scene is used to restore the cell on every
            // pass.
            using (var source = new Bitmap(scene)) {
                foreach (var click in new[] { new Point(397, 419), new Point(486, 419) }) {
                    ItemLocator.ItemMatch match;
                    using (var capture = Snapshot.Create(source, layout, Point.Empty)) match = reader.FindItem(capture, click);
                    // The match must carry a Tab, not just a name.
                    Require(match != null && match.Tab != null, "Dedicated rare currency stack");
                    var cell = ItemLocator.ToScreenArea(match, layout);
                    // A balance starting at 2, reused for both spend checks below.
                    var overlay = new Balance(2);
                    using (var icon = CurrencyCatalogue.GetIcon(match.Name)) {
                        Require(icon != null, "Shared currency artwork for " + match.Name);
                        // A colour-adjusted copy of the icon is what gets drawn into the cell, not
                        // the raw artwork.
                        using (var scaled = ApplyColorMatrix(icon, 1.4f, .1f))
                            for (var count = 2; count >= 0; --count) {
                                using (var gfx = Graphics.FromImage(source)) {
                                    // Restoring the cell from the original scene first erases the
                                    // previous digits. For count 0 the cell is left exactly as in
                                    // the scene.
                                    gfx.DrawImage(scene, cell, cell, GraphicsUnit.Pixel);
                                    if (count > 0) {
                                        gfx.DrawImage(scaled, cell);
                                        // Digits are placed 3 px right and 4 px down from the cell
                                        // corner, the same offset DrawCurrencyCell uses.
                                        DrawGlyphText(gfx, cell.X + 3, cell.Y + 4, glyphs, count.ToString());
                                    }
                                }
                                using (var capture = Snapshot.Create(source, layout, Point.Empty)) {
                                    // The third argument is true only on the first reading, when
                                    // the count is 2.
                                    var found = reader.ReadItemQuantity(capture, match, count == 2, false);
                                    Require(found == count, match.Name + " in stash ×" + count + ", got " + found);
                                    // The attempts passed are 2-count, so 1 at count 1 and 2 at
                                    // count 0; both calls must return 1.
                                    if (count < 2) Require(overlay.ApplyAttempts(found, 2 - count, false) == 1, match.Name + " spend in stash");
                                }
                            }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a 1920x1080 frame from a stash grid and two currency icons through
        /// CurrencyRowDrawer. It then drives SpendRun through a sequence of redrawn rows. The
        /// expected published spends cover stack rollover, replay across stacks and reserve
        /// movement, with and without the Shift-style flags.
        /// </summary>
        private static void RunRolloverChecks(ItemLocator reader, string directory, DigitReader.GlyphSample[] glyphs) {
            var areaReader = new AreaReader();
            areaReader.reader = reader;
            areaReader.glyphs = glyphs;
            var size = new Size(1920, 1080);
            // The click used below is near the area centre: (1351+25, 623+24) = (1376, 647).
            areaReader.area = new Rectangle(1351, 623, 53, 53);
            var gridHolder = new GridHolder();
            using (gridHolder.grid = new Bitmap(Path.Combine(directory, "ItemGrids", "stash-12.png"))) {
                var chaosHolder = new ChaosHolder();
                using (chaosHolder.chaos = new Bitmap(Path.Combine(directory, "CurrencyIcons", "chaos.png"))) {
                    var divineHolder = new DivineHolder();
                    using (divineHolder.divine = new Bitmap(Path.Combine(directory, "CurrencyIcons", "divine.png"))) {
                        var drawer = new CurrencyRowDrawer();
                        drawer.divineHolder = divineHolder;
                        drawer.chaosHolder = chaosHolder;
                        drawer.gridHolder = gridHolder;
                        drawer.areaReader = areaReader;
                        using (drawer.frame = new Bitmap(size.Width, size.Height)) {
                            var currencyReader = new CurrencyReader();
                            currencyReader.drawer = drawer;
                            currencyReader.divineHolder = divineHolder;
                            currencyReader.chaosHolder = chaosHolder;
                            currencyReader.gridHolder = gridHolder;
                            currencyReader.areaReader = areaReader;
                            // Each call repaints drawer.frame; every later snapshot and read sees
                            // only the most recent call.
                            Action<int, int, int, int> set = drawer.DrawCurrencyRow;
                            set(2, 20, 6, 9);
                            currencyReader.layout = new WindowLayout(size);
                            ItemLocator.ItemMatch first;
                            using (var initial = Snapshot.Create(drawer.frame, currencyReader.layout, Point.Empty)) {
                                first = areaReader.reader.FindItem(initial, new Point(areaReader.area.X + 25, areaReader.area.Y + 24));
                                // With the starting row, the stack at the area must be identified
                                // by the expected name and read as 2.
                                Require(first != null && first.Name == "Chaos Orb" && areaReader.reader.ReadItemQuantity(initial, first, true, false) == 2, "Initial stack for rollover");
                                // The run's baseline is this first snapshot, with quantity 2.
                                currencyReader.run = new SpendRun(areaReader.reader, initial, first, 2);
                            }
                            // Reads through currencyReader.run, so assigning a new run below
                            // resets the baseline that spends are measured from.
                            Func<int, int, Dictionary<string, int>> read = currencyReader.ReadCurrencies;
                            set(2, 20, 6, 9);
                            // Reading the unchanged starting row must publish nothing.
                            Require(read(1, 1).Count == 0, "Miss before rollover");
                            set(0, 19, 6, 8);
                            // Exactly one entry with 3 is expected, which is the 2 from the first
                            // stack plus 1 from the next.
                            var published = read(5, 5);
                            Require(published.Count == 1 && published["Chaos Orb"] == 3, "First stack exhausted and one orb spent from the next stack in the same burst");
                            // The same frame read again must publish nothing, because spends
                            // already published are not repeated.
                            Require(read(5, 5).Count == 0, "No replay across stacks");
                            set(0, 0, 4, 8);
                            // After the further change, the same run must publish 21 for that
                            // name.
                            published = read(26, 26);
                            Require(published.Count == 1 && published["Chaos Orb"] == 21, "Third stack continuation");
                            set(2, 20, 6, 9);
                            // Resets the baseline: redraw the starting row and build a new run
                            // from a fresh snapshot. The two blocks that follow repeat this reset
                            // so that no earlier published counts carry over.
                            using (var cycle = Snapshot.Create(drawer.frame, currencyReader.layout, Point.Empty))
                                currencyReader.run = new SpendRun(areaReader.reader, cycle, first, 2);
                            set(0, 19, 6, 9);
                            // The second value drops from 20 to 19, yet with these arguments the
                            // read must still publish exactly 2.
                            Require(read(3, 0)["Chaos Orb"] == 2, "Ignore reserve movement without Shift");
                            set(2, 20, 6, 9);
                            using (var cycle = Snapshot.Create(drawer.frame, currencyReader.layout, Point.Empty))
                                currencyReader.run = new SpendRun(areaReader.reader, cycle, first, 2);
                            set(0, 10, 6, 9);
                            // A drop from 20 to 10 is larger than 3 clicks could cause, so only 2
                            // may be published.
                            Require(read(3, 3)["Chaos Orb"] == 2, "Reserve decrease beyond the available click count is ignored");
                            set(2, 20, 6, 9);
                            using (var cycle = Snapshot.Create(drawer.frame, currencyReader.layout, Point.Empty))
                                currencyReader.run = new SpendRun(areaReader.reader, cycle, first, 2);
                            set(1, 19, 6, 9);
                            // The matcher shares the same holders and reader, and is used on a
                            // snapshot of the frame just drawn.
                            var slotMatcher = new CurrencyMatcher();
                            slotMatcher.currencyReader = currencyReader;
                            slotMatcher.drawer = drawer;
                            slotMatcher.divineHolder = divineHolder;
                            slotMatcher.chaosHolder = chaosHolder;
                            slotMatcher.gridHolder = gridHolder;
                            slotMatcher.areaReader = areaReader;
                            // Calls Spend with both trailing flags true; the row it sees has 1
                            // left on the primary stack.
                            using (slotMatcher.capture = Snapshot.Create(drawer.frame, currencyReader.layout, Point.Empty))
                                Require(currencyReader.run.Spend(slotMatcher.MatchSlot, 3, 2, true, true)["Chaos Orb"] == 1, "Publish primary spend when reserve pane is ahead");
                            set(0, 19, 6, 9);
                            // Same pattern with a cell matcher, used on the following frame that
                            // shows 0 on the primary stack.
                            var cellMatcher = new CurrencyAreaMatcher();
                            cellMatcher.currencyReader = currencyReader;
                            cellMatcher.drawer = drawer;
                            cellMatcher.divineHolder = divineHolder;
                            cellMatcher.chaosHolder = chaosHolder;
                            cellMatcher.gridHolder = gridHolder;
                            cellMatcher.areaReader = areaReader;
                            using (cellMatcher.capture = Snapshot.Create(drawer.frame, currencyReader.layout, Point.Empty)) {
                                // The second frame must publish 2 in total and leave no new
                                // attempts for 3, so nothing is counted twice.
                                Require(currencyReader.run.Spend(cellMatcher.MatchCurrencyCell, 3, 2, true, false)["Chaos Orb"] == 2 && !currencyReader.run.HasNewAttempts(3), "Next frame settles primary and Shift reserve without double counting");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draws three tiered names with quantities into their template slots on a 1920x1080 frame.
        /// For each, it checks identity and quantity, a one-step decrease, and that a painted bar
        /// over the tab header region blocks the read.
        /// </summary>
        private static void RunVariantPresentationCheck(ItemLocator reader, string directory, DigitReader.GlyphSample[] glyphs) {
            var nameList = new NameList();
            var size = new Size(1920, 1080);
            // The tab template is scaled into this 636x636 square, and slot rectangles are mapped
            // into it with ScaleRegion.
            var artwork = new Rectangle(14, 124, 636, 636);
            nameList.names = new[] { "Regal Orb", "Greater Regal Orb", "Perfect Regal Orb" };
            var quantities = new[] { "20", "37", "105" };
            // Single below requires exactly one slot per name; zero or two matches throw.
            var slots = SlotMap.LoadSlots();
            using (var tabTemplate = new Bitmap(Path.Combine(directory, "Templates", "template-07.png")))
            using (var header = new Bitmap(Path.Combine(directory, "stash-header.png")))
            using (var icon = new Bitmap(Path.Combine(directory, "CurrencyIcons", "regal.png")))
            using (var frame = new Bitmap(size.Width, size.Height)) {
                using (var gfx = Graphics.FromImage(frame)) {
                    gfx.Clear(Color.Black);
                    // The header occupies x 180..480, y 20..90, clear of the bar painted later at
                    // x 25..135, y 100..114.
                    gfx.DrawImage(header, new Rectangle(180, 20, 300, 70));
                    gfx.DrawImage(tabTemplate, artwork);
                    var matcher = new TemplateNameMatcher();
                    matcher.nameList = nameList;
                    // The loop variable lives on the matcher, so MatchesTemplateName sees the
                    // current index when Single calls it.
                    for (matcher.index = 0; matcher.index < nameList.names.Length; matcher.index++) {
                        var source = SlotMap.CellRectangle(slots.Single(matcher.MatchesTemplateName));
                        // Converts the slot rectangle from template pixels into the 636x636
                        // artwork area.
                        var cell = Widgets.DigitReader.ScaleRegion(source, tabTemplate.Size, artwork);
                        gfx.DrawImage(icon, cell);
                        DrawGlyphText(gfx, cell.X, cell.Y, glyphs, quantities[matcher.index]);
                    }
                }
                var filter = new TemplateNameFilter();
                filter.nameList = nameList;
                // Second pass over the same names, using its own index holder for the same slot
                // lookup.
                for (filter.index = 0; filter.index < nameList.names.Length; filter.index++) {
                    var source = SlotMap.CellRectangle(slots.Single(filter.MatchesNamedTemplate));
                    var image = Widgets.DigitReader.ScaleRegion(source, tabTemplate.Size, artwork);
                    var click = new Point(image.X + image.Width / 2, image.Y + image.Height / 2);
                    var layout = new WindowLayout(size);
                    // The stash must start at the origin and contain the cell, so frame
                    // coordinates and capture coordinates coincide.
                    Require(layout.Stash.Location == Point.Empty && layout.Stash.Contains(image), "Fixed tab capture geometry");
                    ItemLocator.ItemMatch match;
                    using (var capture = Snapshot.Create(frame, layout, Point.Empty)) match = reader.FindItem(capture, click);
                    Require(match != null && match.Name == nameList.names[filter.index], "Fixed identity " + nameList.names[filter.index] + " got " + (match == null ? "none" : match.Name));
                    // Reads straight from the frame; the value must equal the drawn text, for
                    // example 37 for the second name.
                    var value = reader.ReadQuantity(frame, match, size, true, false);
                    Require(value == long.Parse(quantities[filter.index]), "Fixed quantity " + nameList.names[filter.index] + " got " + value + " cell=" + match.Area);
                    Require(reader.ReadQuantity(frame, match, size, false, false) == value, "Unchanged fixed quantity");
                    using (var gfx = Graphics.FromImage(frame)) {
                        // Restores the cell from the template's source region, then redraws the
                        // icon with one less, for example 20 becoming 19.
                        gfx.DrawImage(tabTemplate, image, source, GraphicsUnit.Pixel);
                        gfx.DrawImage(icon, image);
                        DrawGlyphText(gfx, image.X, image.Y, glyphs, (value.Value - 1).ToString());
                    }
                    // A balance starting at the old value, given the new reading and 2 attempts,
                    // must report one spend.
                    var decrease = new Balance(value).ApplyAttempts(reader.ReadQuantity(frame, match, size, false, false), 2, false);
                    Require(decrease == 1, "Fixed stack decrease " + nameList.names[filter.index]);
                    // The bar must make the next read return no value.
                    using (var gfx = Graphics.FromImage(frame)) gfx.FillRectangle(Brushes.Goldenrod, 25, 100, 110, 14);
                    Require(!reader.ReadQuantity(frame, match, size, false, false).HasValue, "Changing to another same-type tab invalidates the source");
                    // Repainting black restores the frame exactly, since that area was only ever
                    // cleared to black.
                    using (var gfx = Graphics.FromImage(frame)) gfx.FillRectangle(Brushes.Black, 25, 100, 110, 14);
                }
            }
            // Final catalog check that the top tier is known and the middle tier carries the " II"
            // suffix.
            Require(CurrencyCatalog.IsKnown("Perfect Regal Orb") && CurrencyCatalog.GetTierSuffix("Greater Regal Orb") == " II", "Variant presentation");
        }

        /// <summary>
        /// Clears the whole bitmap to black and draws the icon's source region into destination.
        /// When overlay is null it stops there, so no overlay or text is drawn.
        /// </summary>
        private static void DrawCurrencyCell(Bitmap bitmap, Bitmap icon, Rectangle source, Bitmap overlay, Rectangle destination, DigitReader.GlyphSample[] glyphs, string text) {
            using (var gfx = Graphics.FromImage(bitmap)) {
                gfx.Clear(Color.Black);
                gfx.DrawImage(icon, destination, source, GraphicsUnit.Pixel);
                if (overlay == null) return;
                gfx.DrawImage(overlay, destination);
                DrawGlyphText(gfx, destination.X + 3, destination.Y + 4, glyphs, text);
            }
        }

        /// <summary>
        /// Plots text one character at a time. Single picks the one glyph whose digit matches, and
        /// throws if there is none or more than one. Bits are read row-major, and each '1' becomes
        /// one white pixel.
        /// </summary>
        private static void DrawGlyphText(Graphics gfx, int x, int y, DigitReader.GlyphSample[] glyphs, string text) {
            foreach (var ch in text) {
                var matcher = new DigitMatcher();
                matcher.digit = ch;
                var glyph = glyphs.Single(matcher.MatchesDigit);
                for (var row = 0; row < glyph.Height; ++row)
                    for (var column = 0; column < glyph.Width; ++column)
                        if (glyph.Bits[row * glyph.Width + column] == '1')
                            gfx.FillRectangle(Brushes.White, x + column, y + row, 1, 1);
                // Advances by the glyph width plus 2 px of spacing; for example, a 7-pixel glyph
                // moves the next one 9 px right.
                x += glyph.Width + 2;
            }
        }

        /// <summary>
        /// Loads two captures and checks ReadCharacter at eight points against an expected name or
        /// null, logging the top candidates for each point. It then repeats one point on copies
        /// scaled to 1080 and 2160, and finally identifies each catalog family icon drawn on a
        /// plain background. It returns the accumulated report.
        /// </summary>
        internal static string RenderCursorChecks(string firstCapture, string secondCapture) {
            StringBuilder result = new StringBuilder();
            var matcher = new GlyphMatcher();
            using (var first = new Bitmap(firstCapture))
            using (var second = new Bitmap(secondCapture)) {
                // Every pair is evaluated before Require, so a failure message contains the line
                // for every point.
                bool regal = true;
                var regalPairs = new[] {
                    new ExpectedImage<Bitmap, Point, string>(first, new Point(50, 63), CurrencyCatalog.ApplyTier("Regal Orb", 0)),
                    new ExpectedImage<Bitmap, Point, string>(second, new Point(110, 97), CurrencyCatalog.ApplyTier("Regal Orb", 0)),
                    new ExpectedImage<Bitmap, Point, string>(second, new Point(23, 45), null),
                    new ExpectedImage<Bitmap, Point, string>(second, new Point(20, 118), null),
                    new ExpectedImage<Bitmap, Point, string>(second, new Point(26, 192), null),
                    new ExpectedImage<Bitmap, Point, string>(second, new Point(78, 159), null),
                    new ExpectedImage<Bitmap, Point, string>(second, new Point(196, 120), null),
                    new ExpectedImage<Bitmap, Point, string>(first, new Point(68, 109), null),
                };
                foreach (var pair in regalPairs) {
                    // 1440 is passed as the scale the captures are measured at.
                    var ranked = matcher.FindCandidates(pair.Image, pair.Click, 1440, false);
                    var best = matcher.ReadCharacter(pair.Image, pair.Click, 1440);
                    // The formatting delegate is cached in a static field on first use.
                    if (ItemNameSelector2 == null) ItemNameSelector2 = FormatCaptureText;
                    result.AppendLine(pair.Click + " " + (best ?? "no match") + " " + string.Join("; ", ranked.Take(3).Select(ItemNameSelector2)));
                    regal &= best == pair.Expected;
                }

                Require(regal, result.ToString());
                foreach (var scale in new[] { 1080, 2160 }) {
                    // For 1080 the factor is 0.75 and the click (110, 97) becomes (82, 72); for
                    // 2160 it is 1.5, giving (165, 145).
                    var factor = scale / 1440d;
                    using (var iconScale = new Bitmap(second, new Size((int)(second.Width * factor), (int)(second.Height * factor)))) {
                        var click = new Point((int)(110d * factor), (int)(97d * factor));
                        // The coarse region can extend past the image, so it is clipped to the
                        // scaled bitmap before Clone.
                        var crop = GlyphMatcher.CoarseRegion(click, new Rectangle(0, 0, iconScale.Width, scale));
                        crop.Intersect(new Rectangle(Point.Empty, iconScale.Size));
                        using (var bitmap = iconScale.Clone(crop, PixelFormat.Format32bppArgb)) {
                            // Moves the click into the cropped bitmap's coordinates.
                            click.Offset(-crop.X, -crop.Y);
                            Require(matcher.ReadCharacter(bitmap, click, scale) == CurrencyCatalog.ApplyTier("Regal Orb", 0), "Scaled cursor reference at " + scale);
                        }
                    }
                }
            }

            // The family filter delegate is cached in a static field on first use.
            if (FamilyFilter == null) FamilyFilter = HasCatalogEntry;
            foreach (var family in CurrencyCatalog.Families.Where(FamilyFilter)) {
                using (var icon = CurrencyCatalogue.GetIcon(family))
                using (var bitmap = new Bitmap(80, 80)) {
                    using (var gfx = Graphics.FromImage(bitmap)) {
                        // The icon is drawn 35x35 at (24, 21), so the click at (40, 40) falls
                        // inside it (x 24..59, y 21..56).
                        gfx.Clear(Color.FromArgb(25, 29, 21));
                        gfx.DrawImage(icon, new Rectangle(24, 21, 35, 35));
                    }
                    var best = matcher.ReadCharacter(bitmap, new Point(40, 40), 1440);
                    // Each family must read as its tier-0 name.
                    Require(best == CurrencyCatalog.ApplyTier(family, 0), "Rendered " + family + " identified as " + best);
                }
            }
            result.AppendLine("PASS: two rescaled cursor crops and shared local icon families on rendered backgrounds");
            return result.ToString();
        }
    }
}
