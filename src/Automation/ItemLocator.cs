/*
 * Finds the currency item under a screen point in captured inventory and stash images, finds every
 * other stack of that item, and later reads each stack's quantity. FindItem tries the inventory
 * grids before the stash. In the stash, a recognised tab template supplies named slot cells;
 * otherwise glyph matching or catalogue artwork matching identifies the item inside a cell.
 * FindAllMatches reuses the same tab detection and skips cells already taken, so one stack is not
 * reported twice. ReadQuantity rechecks a stored match against a fresh image before reading
 * digits, and returns null with a Diagnostic reason when the tab, title, icon or tier no longer
 * agrees. lastTab and lastGeometry are shared by DetectTab and LocateTab to re-verify the previous
 * tab cheaply.
 */
#pragma warning disable 219, 414

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using App.Vision;
using Widgets;
using DigitReader = Widgets.DigitReader;

namespace Automation
{
    internal sealed class ItemLocator
    {
        /// <summary>
        /// Base directory from which the header image, the Templates folder and the ItemGrids
        /// images are loaded.
        /// </summary>
        private readonly string root = AppDomain.CurrentDomain.BaseDirectory;
        private readonly GlyphMatcher icons = new GlyphMatcher();
        private readonly DigitReader quantities = new DigitReader(null);
        /// <summary>
        /// Built on the first non-empty MatchCatalogue call, so the catalogue is not loaded when
        /// every lookup area is empty.
        /// </summary>
        private readonly Lazy<IconMatcher> catalogue = new Lazy<IconMatcher>(() => new IconMatcher(CurrencyCatalog.CatalogueEntries(), true, false));
        private readonly StashLayoutMatcher header;
        /// <summary>
        /// The template reader is created on first use; FindInStash, DetectTab, FindAllMatches,
        /// ReadQuantity and TabStillShown all go through it.
        /// </summary>
        private readonly Lazy<StashReader> stash;
        /// <summary>
        /// Pixels of one cell cut from the stash-12 grid image, used by IsEmptyTile as the look of
        /// an unoccupied tile.
        /// </summary>
        private readonly PixelBuffer emptyTile;
        /// <summary>
        /// lastTab and lastGeometry are always assigned together, so lastGeometry is non-null
        /// whenever lastTab is; DetectTab relies on this when it compares geometries.
        /// </summary>
        private LayoutMatch lastTab;
        private LayoutScale lastGeometry;
        /// <summary>
        /// Optional sink for refusal reasons from Report; when it is null the reasons are dropped.
        /// </summary>
        internal Action<string> Diagnostic;

        internal ItemLocator()
        {
            header = new StashLayoutMatcher(Path.Combine(root, "stash-header.png"));
            stash = new Lazy<StashReader>(() => new StashReader(Path.Combine(root, "Templates")));
            using var grid = new Bitmap(Path.Combine(root, "ItemGrids", "stash-12.png"));
            // The grid bitmap is disposed at the end of the constructor; only emptyTile is kept.
            emptyTile = new PixelBuffer(grid, StashDetector.GetCellBounds(grid.Size, 12, 1, 1, 1, 1));
        }

        /// <summary>
        /// Result of a lookup. Area is in the coordinates of the capture it came from, and InStash
        /// selects which one (stash or inventory) ToScreenArea and ReadItemQuantity use.
        /// </summary>
        internal sealed class ItemMatch
        {
            internal string Name;

            internal Rectangle Area;

            /// <summary>
            /// Cell rectangle in tab template coordinates; set only by FromSlot and passed to
            /// ReadCellCounts when the quantity is read.
            /// </summary>
            internal Rectangle ReferenceCell;

            /// <summary>
            /// Non-null only for slot matches from FromSlot; ReadQuantity uses its presence to
            /// choose template-based digit reading.
            /// </summary>
            internal LayoutMatch Tab;

            /// <summary>
            /// Overlay captured when the match was made, compared with a fresh capture in
            /// ReadQuantity to detect a tab switch.
            /// </summary>
            internal PixelBuffer TabTitle;

            /// <summary>
            /// Set only for template-07 tabs through CaptureTabTop; it enables the TabStillShown
            /// fallback.
            /// </summary>
            internal PixelBuffer TabTop;

            /// <summary>
            /// Strip just above the cell, captured only when TabTop is set; CellTopUnchanged
            /// compares it later.
            /// </summary>
            internal PixelBuffer CellTop;

            /// <summary>
            /// Glyph result for icon matches; it stays at its default for slot and catalogue
            /// matches.
            /// </summary>
            internal GlyphMatcher.MatchResult Icon;

            internal bool InStash;

            /// <summary>
            /// True for matches built by FromCatalogue; ReadQuantity then re-verifies them against
            /// the catalogue instead of the glyph matcher.
            /// </summary>
            internal bool CatalogueArtwork;
        }

        /// <summary>
        /// The hotspot is in screen coordinates. Inventory grids are checked first, so an inventory
        /// hit wins over the stash when both contain the point.
        /// </summary>
        internal ItemMatch FindItem(Snapshot snapshot, Point hotspot)
        {
            var layout = snapshot.Layout;
            if (snapshot.Inventory != null)
            {
                var local = Relative(hotspot, layout.Inventory);
                foreach (var grid in layout.InventoryGrids.Where(candidate => candidate.Contains(hotspot)))
                {
                    // FirstOrDefault yields Rectangle.Empty when no cell contains the point;
                    // MatchInCell then skips catalogue matching and relies on glyphs alone.
                    var cell = WindowLayout.EnumerateGridCells(grid, layout.Inventory.Location).FirstOrDefault(candidate => candidate.Contains(local));
                    var found = this.MatchInCell(snapshot.Inventory, local, layout.Client, cell);
                    // Rectangle.Contains(Rectangle) requires full containment, so an icon that
                    // spills out of its grid is rejected and the next grid is tried.
                    if (found != null && grid.Contains(ToScreenArea(found, layout)))
                    {
                        return found;
                    }
                }
            }

            if (snapshot.Stash != null && layout.Stash.Contains(hotspot))
            {
                return this.FindInStash(snapshot.Stash, Relative(hotspot, layout.Stash), layout.Client);
            }

            return null;
        }

        private static Point Relative(Point point, Rectangle origin)
        {
            return new Point(point.X - origin.X, point.Y - origin.Y);
        }

        /// <summary>
        /// Maps an image-relative area back to screen coordinates. For example, Area (10,20) in a
        /// stash at (300,100) becomes (310,120).
        /// </summary>
        internal static Rectangle ToScreenArea(ItemMatch item, WindowLayout layout)
        {
            var area = item.Area;
            var origin = item.InStash ? layout.Stash.Location : layout.Inventory.Location;
            area.Offset(origin);
            return area;
        }

        internal ItemMatch MatchAtPoint(Bitmap image, Point point, Size client)
        {
            var icon = this.MatchIcon(image, point, client);
            // A failed glyph match carries an empty area that contains no point, so a miss yields
            // null.
            return icon.Area.Contains(point) ? FromIcon(icon) : null;
        }

        /// <summary>
        /// Returns null unless a layout geometry is found and the point lies inside the scaled
        /// stash item area. The first template interior containing the point decides the outcome. A
        /// named slot returns a slot match when its name is known and null otherwise. An unnamed
        /// cell that is nearly square becomes freeCell, and any other cell leaves freeCell empty.
        /// </summary>
        private ItemMatch FindInStash(Bitmap image, Point point, Size client)
        {
            LayoutScale geometry;
            var tab = this.LocateTab(image, client, out geometry);
            if (geometry == null || !geometry.ScaleRect(WindowLayout.StashItems).Contains(point))
            {
                return null;
            }

            var freeCell = Rectangle.Empty;
            if (tab != null)
            {
                using var template = this.LoadTemplate(tab);
                foreach (var reference in stash.Value.GetInteriors(tab.Name))
                {
                    // Template interiors are in template pixels and are scaled into the detected
                    // tab area on screen.
                    var cell = DigitReader.ScaleRegion(reference, template.Size, tab.Area);
                    if (cell.Contains(point))
                    {
                        var slot = SlotMap.Find(tab.Name, reference);
                        if (slot != null)
                        {
                            return CurrencyCatalog.IsKnown(slot.Name) ? FromSlot(tab, slot.Name, reference, cell, CaptureTabTitle(image, geometry, tab, false), CaptureTabTop(image, geometry, tab), image) : null;
                        }

                        // The cell counts as square when width and height differ by at most a
                        // quarter of the width. For example, 40x52 differs by 12, which is more
                        // than 10, so it is not used as a free cell.
                        if (Math.Abs(cell.Width - cell.Height) > cell.Width / 4)
                        {
                            break;
                        }

                        freeCell = cell;
                        break;
                    }
                }
            }

            if (tab == null)
            {
                // With no recognised tab, the cell comes from StashDetector's own grid extraction,
                // or Empty when it finds none.
                freeCell = this.EnumerateStashCells(image, geometry).FirstOrDefault(cell => cell.Contains(point));
            }
            else if (tab.Name == "template-07" && freeCell.IsEmpty)
            {
                // For template-07 a point outside every square unnamed cell has no match; other
                // tabs fall through to glyph-only matching on an empty cell.
                return null;
            }

            var found = this.MatchInCell(image, point, client, freeCell);
            // The item must lie wholly inside the scaled stash item area, not just overlap it.
            if (found == null || !geometry.ScaleRect(WindowLayout.StashItems).Contains(found.Area))
            {
                return null;
            }

            found.InStash = true;
            // When tab is null, the title overlay is rendered with Rectangle.Empty as the tab
            // area.
            found.TabTitle = CaptureTabTitle(image, geometry, tab, false);
            return found;
        }

        /// <summary>
        /// Returns the default result when the point is outside the image. Otherwise the search is
        /// limited to FineRegion around the point, clipped to the image. The region is cloned only
        /// when it is smaller than the whole image; the point is translated into the clone and a
        /// found area is shifted back.
        /// </summary>
        private GlyphMatcher.MatchResult MatchIcon(Bitmap image, Point point, Size client)
        {
            var bounds = new Rectangle(Point.Empty, image.Size);
            if (!bounds.Contains(point))
            {
                return default(GlyphMatcher.MatchResult);
            }

            var clientArea = new Rectangle(Point.Empty, client);
            var region = Rectangle.Intersect(bounds, GlyphMatcher.FineRegion(point, clientArea));
            if (region == bounds)
            {
                return icons.FindBestMatch(image, point, client.Height);
            }

            using var part = image.Clone(region, PixelFormat.Format32bppArgb);
            var match = icons.FindBestMatch(part, new Point(point.X - region.X, point.Y - region.Y), client.Height);
            // A null Name marks no match; its area is left unshifted.
            if (match.Name != null)
            {
                match.Area.Offset(region.Location);
            }

            return match;
        }

        private static ItemMatch FromIcon(GlyphMatcher.MatchResult icon)
        {
            // Tier 0 is only a starting value; callers that need the real tier call
            // ApplyTierFromImage afterwards.
            return new ItemMatch { Name = CurrencyCatalog.ApplyTier(icon.Name, 0), Area = icon.Area, Icon = icon };
        }

        private static void ApplyTierFromImage(Bitmap image, ItemMatch item)
        {
            if (CurrencyCatalog.IsTiered(item.Icon.Name))
            {
                // The tier comes from counting character slots inside the item's area in the
                // image.
                item.Name = CurrencyCatalog.ApplyTier(item.Icon.Name, GlyphMatcher.CountCharacterSlots(image, item.Area));
            }
        }

        /// <summary>
        /// Catalogue matching runs first. An unknown catalogue name rejects the cell outright.
        /// Glyph matching is tried when there is no catalogue hit or the hit has a local file, and
        /// its result must carry the same base name as any catalogue hit. Otherwise a catalogue hit
        /// falls back to a catalogue artwork match, and no hit yields null.
        /// </summary>
        private ItemMatch MatchInCell(Bitmap image, Point point, Size client, Rectangle cell)
        {
            var hit = this.MatchCatalogue(image, cell);
            if (hit != null && !CurrencyCatalog.IsKnown(hit.Name))
            {
                return null;
            }

            var baseName = hit == null ? null : CurrencyCatalog.StripTier(hit.Name);
            if (baseName == null || CurrencyCatalogue.GetLocalFile(baseName) != null)
            {
                var found = this.MatchAtPoint(image, point, client);
                if (found != null && (baseName == null || found.Icon.Name == baseName))
                {
                    ApplyTierFromImage(image, found);
                    return found;
                }
            }

            return baseName == null ? null : FromCatalogue(image, cell, baseName);
        }

        private IconMatcher.MatchResult MatchCatalogue(Bitmap image, Rectangle area, string expected = null)
        {
            // An empty area returns null without forcing the lazy catalogue to load.
            return area.IsEmpty ? null : catalogue.Value.Match(image, area, NoQuotes, null, true, expected);
        }

        private ItemMatch MatchCatalogueItem(Bitmap image, Rectangle area, string name)
        {
            // The expected name is tier-stripped, and FromCatalogue recomputes the tier from the
            // image, so callers comparing the result with item.Name also check the tier.
            var hit = this.MatchCatalogue(image, area, CurrencyCatalog.StripTier(name));
            return hit == null || !CurrencyCatalog.IsKnown(hit.Name) ? null : FromCatalogue(image, area, CurrencyCatalog.StripTier(hit.Name));
        }

        private static ItemMatch FromCatalogue(Bitmap image, Rectangle area, string name)
        {
            // Character slots are counted only for tiered names; other names get tier 0.
            var tier = CurrencyCatalog.IsTiered(name) ? GlyphMatcher.CountCharacterSlots(image, area) : 0;
            return new ItemMatch { Name = CurrencyCatalog.ApplyTier(name, tier), Area = area, CatalogueArtwork = true };
        }

        /// <summary>
        /// Empty list passed to every catalogue match call.
        /// </summary>
        private static readonly List<MarketItem> NoQuotes = new List<MarketItem>();

        private static readonly Size DigitReference = new Size(53, 53);

        private static readonly Rectangle DigitCell = new Rectangle(0, 0, 34, 53);

        /// <summary>
        /// Used only as a probe: DetectTab treats two geometries as equal when they scale this
        /// rectangle to the same result.
        /// </summary>
        private static readonly Rectangle DefaultTab = new Rectangle(14, 124, 636, 636);

        /// <summary>
        /// Lazy iterator that yields nothing when StashDetector does not accept the stash. The
        /// template size is 638x638 for stash-12 and 638x637 for every other name.
        /// </summary>
        private IEnumerable<Rectangle> EnumerateStashCells(Bitmap image, LayoutScale geometry)
        {
            var tab = StashDetector.ExtractStash(image, geometry);
            if (!tab.Accepted)
            {
                yield break;
            }

            var templateSize = new Size(638, tab.Name == "stash-12" ? 638 : 637);
            foreach (var reference in stash.Value.GetInteriors(tab.Name))
            {
                yield return DigitReader.ScaleRegion(reference, templateSize, tab.Area);
            }
        }

        /// <summary>
        /// A fast path first re-matches only the previous tab's area when the geometry is
        /// unchanged, and keeps the result only if the same tab name is accepted. Otherwise a full
        /// LocateStash runs, followed by MatchBestTemplate if that fails. Only an accepted tab
        /// updates the cache; a failure leaves the previous tab cached.
        /// </summary>
        private LayoutMatch DetectTab(Bitmap image, LayoutScale geometry)
        {
            if (geometry == null)
            {
                return null;
            }

            LayoutMatch tab = null;
            if (lastTab != null && geometry.ScaleRect(DefaultTab) == lastGeometry.ScaleRect(DefaultTab))
            {
                var again = stash.Value.MatchRegion(image, lastTab.Area, 0);
                // HeaderVerified is set on the re-match and on the MatchBestTemplate fallback
                // before Accepted is read below.
                again.HeaderVerified = true;
                if (again.Accepted && again.Name == lastTab.Name)
                {
                    tab = again;
                }
            }

            if (tab == null)
            {
                tab = stash.Value.LocateStash(image, geometry);
                if (!tab.Accepted)
                {
                    tab = stash.Value.MatchBestTemplate(image, geometry);
                    tab.HeaderVerified = true;
                }
            }

            if (!tab.Accepted)
            {
                return null;
            }

            lastTab = tab;
            lastGeometry = geometry;
            return tab;
        }

        /// <summary>
        /// geometry stays null when the image is null or no layout is found. When the header is
        /// detected, geometry is set even if DetectTab then returns no tab. Otherwise each
        /// candidate layout is tried, and only a template-07 match scoring at least 0.82 is
        /// accepted; it also sets geometry and the cache.
        /// </summary>
        private LayoutMatch LocateTab(Bitmap image, Size client, out LayoutScale geometry)
        {
            geometry = null;
            if (image == null)
            {
                return null;
            }

            if (header.TryDetectLayout(image, client, out geometry))
            {
                return this.DetectTab(image, geometry);
            }

            foreach (var candidate in LayoutScale.ComputeLayouts(client))
            {
                var tab = stash.Value.LocateStash(image, candidate);
                if (tab.Name != "template-07" || tab.Score < 0.82)
                {
                    continue;
                }

                lastTab = tab;
                lastGeometry = geometry = candidate;
                return tab;
            }

            return null;
        }

        private static ItemMatch FromSlot(LayoutMatch tab, string name, Rectangle reference, Rectangle cell, PixelBuffer title, PixelBuffer top, Bitmap image)
        {
            // CellTop is captured only when a tab top exists, which CaptureTabTop limits to
            // template-07 tabs.
            return new ItemMatch { Name = name, Area = cell, Tab = tab, ReferenceCell = reference, TabTitle = title, TabTop = top, CellTop = top == null ? null : new PixelBuffer(image, CellTopStrip(cell)), InStash = true };
        }

        /// <summary>
        /// height = max(2, width/10); the strip holds height-1 rows and ends one row above the
        /// cell. For example, width 50 gives height 5: four rows starting 5 above the top, leaving
        /// the row directly above the cell out.
        /// </summary>
        private static Rectangle CellTopStrip(Rectangle cell)
        {
            var height = Math.Max(2, cell.Width / 10);
            return new Rectangle(cell.Left, cell.Top - height, cell.Width, height - 1);
        }

        /// <summary>
        /// Sums absolute RGB differences over the stored strip; the limit averages 12 per pixel
        /// across all three channels. For example, a 50x4 strip allows a total below 2400.
        /// </summary>
        private static bool CellTopUnchanged(Bitmap image, ItemMatch item)
        {
            var before = item.CellTop;
            var now = new PixelBuffer(image, CellTopStrip(item.Area));
            int difference = 0;
            for (int y = 0; y < before.Height; y++)
            {
                for (int x = 0; x < before.Width; x++)
                {
                    var old = before.GetColor(x, y);
                    var current = now.GetColor(x, y);
                    difference += Math.Abs(old.R - current.R) + Math.Abs(old.G - current.G) + Math.Abs(old.B - current.B);
                }
            }

            return difference < 12 * before.Width * before.Height;
        }

        private static PixelBuffer CaptureTabTop(Bitmap image, LayoutScale geometry, LayoutMatch tab)
        {
            // Only template-07 tabs get a tab-top overlay; every other tab, or no tab, gives null.
            return tab != null && tab.Name == "template-07" ? CaptureTabTitle(image, geometry, tab, true) : null;
        }

        private static PixelBuffer CaptureTabTitle(Bitmap image, LayoutScale geometry, LayoutMatch tab, bool top = false)
        {
            using var overlay = StashLayoutMatcher.RenderOverlay(image, geometry, tab == null ? Rectangle.Empty : tab.Area, top);
            return new PixelBuffer(overlay);
        }

        /// <summary>
        /// Returns an empty list for an unknown base name. Stash slots of the detected tab are
        /// collected first: unnamed square cells go to free, named ones to slotted. A slot is added
        /// when its name equals the item's, or its base name matches and the item's tier is
        /// unidentified. The remaining search uses catalogue matching for catalogue artwork items
        /// or names without a local file, and glyph matching otherwise.
        /// </summary>
        internal List<ItemMatch> FindAllMatches(Snapshot snapshot, ItemMatch item)
        {
            var results = new List<ItemMatch>();
            var baseName = CurrencyCatalog.StripTier(item.Name);
            if (!CurrencyCatalog.IsKnown(baseName))
            {
                return results;
            }

            var layout = snapshot.Layout;
            LayoutScale geometry;
            // With no stash image, LocateTab returns null for both tab and geometry, so stash
            // scanning is skipped below.
            var tab = this.LocateTab(snapshot.Stash, layout.Client, out geometry);
            var title = geometry == null ? null : CaptureTabTitle(snapshot.Stash, geometry, tab, false);
            var top = CaptureTabTop(snapshot.Stash, geometry, tab);
            var slotted = new List<Rectangle>();
            var free = new List<Rectangle>();
            if (tab != null)
            {
                using var template = this.LoadTemplate(tab);
                foreach (var reference in stash.Value.GetInteriors(tab.Name))
                {
                    var cell = DigitReader.ScaleRegion(reference, template.Size, tab.Area);
                    var slot = SlotMap.Find(tab.Name, reference);
                    if (slot == null)
                    {
                        if (Math.Abs(cell.Width - cell.Height) <= cell.Width / 4)
                        {
                            free.Add(cell);
                        }

                        continue;
                    }

                    slotted.Add(cell);
                    // The source item's own slot is not reported back as another match.
                    if (item.InStash && GlyphMatcher.AreOverlapping(cell, item.Area))
                    {
                        continue;
                    }

                    if (slot.Name == item.Name || (CurrencyCatalog.HasUnidentifiedTier(item.Name) && CurrencyCatalog.StripTier(slot.Name) == baseName))
                    {
                        results.Add(FromSlot(tab, slot.Name, reference, cell, title, top, snapshot.Stash));
                    }
                }
            }

            if (item.CatalogueArtwork || CurrencyCatalogue.GetLocalFile(baseName) == null)
            {
                if (snapshot.Inventory != null)
                {
                    foreach (var grid in layout.InventoryGrids)
                    {
                        this.AddCatalogueMatches(results, item, snapshot.Inventory, WindowLayout.EnumerateGridCells(grid, layout.Inventory.Location), null);
                    }
                }

                if (geometry != null)
                {
                    // With a tab, only its free cells are scanned, since named slots were already
                    // handled; without one, StashDetector's cells are used.
                    this.AddCatalogueMatches(results, item, snapshot.Stash, tab == null ? this.EnumerateStashCells(snapshot.Stash, geometry) : free, title);
                }

                return results;
            }

            // A non-slot match uses its own width; a slot match uses 0.049 of the client height.
            // For example, 1080 gives 52.92, rounded to 53.
            var iconSize = item.Tab == null ? item.Area.Width : (int)Math.Round(layout.Client.Height * 0.049);
            if (snapshot.Inventory != null)
            {
                foreach (var grid in layout.InventoryGrids)
                {
                    var local = grid;
                    // The grid is in screen coordinates, while the inventory image is relative to
                    // layout.Inventory.
                    local.Offset(-layout.Inventory.X, -layout.Inventory.Y);
                    // Explicit grid cells are passed to the glyph search only when the source item
                    // is a slot match.
                    var cells = item.Tab != null ? WindowLayout.EnumerateGridCells(grid, layout.Inventory.Location) : null;
                    this.AddIconMatches(results, item, snapshot.Inventory, layout.Client, iconSize, local, null, null, cells);
                }
            }

            if (geometry != null)
            {
                var stashItems = geometry.ScaleRect(WindowLayout.StashItems);
                // For template-07 the search is limited to each free cell grown by max(3,
                // iconSize/10) and clipped to the item area. For example, iconSize 53 gives a
                // margin of 5. Other tabs search the whole area, and slotted cells are excluded
                // afterwards.
                if (tab != null && tab.Name == "template-07")
                {
                    var margin = Math.Max(3, iconSize / 10);
                    foreach (var cell in free)
                    {
                        this.AddIconMatches(results, item, snapshot.Stash, layout.Client, iconSize, Rectangle.Intersect(stashItems, Rectangle.Inflate(cell, margin, margin)), title, slotted);
                    }
                }
                else
                {
                    this.AddIconMatches(results, item, snapshot.Stash, layout.Client, iconSize, stashItems, title, slotted);
                }
            }

            return results;
        }

        /// <summary>
        /// inStash is inferred from title, so inventory callers pass null and stash callers pass
        /// the captured title. A cell is skipped when it overlaps the source item in the same
        /// image, or any earlier result from the same image. Only an exact name match, including
        /// tier, is added.
        /// </summary>
        private void AddCatalogueMatches(List<ItemMatch> results, ItemMatch item, Bitmap image, IEnumerable<Rectangle> cells, PixelBuffer title)
        {
            var inStash = title != null;
            foreach (var cell in cells)
            {
                // && binds tighter than ||, so the first condition needs both the same image and
                // overlap with the source item.
                if (item.InStash == inStash && GlyphMatcher.AreOverlapping(cell, item.Area) || results.Exists(other => other.InStash == inStash && GlyphMatcher.AreOverlapping(other.Area, cell)))
                {
                    continue;
                }

                var found = this.MatchCatalogueItem(image, cell, item.Name);
                if (found != null && found.Name == item.Name)
                {
                    found.InStash = inStash;
                    found.TabTitle = title;
                    results.Add(found);
                }
            }
        }

        /// <summary>
        /// Same skipping rules as AddCatalogueMatches, plus icons overlapping a named slot cell, so
        /// slot results found earlier are not duplicated. An item with an unidentified tier accepts
        /// any tier of the same base icon.
        /// </summary>
        private void AddIconMatches(List<ItemMatch> results, ItemMatch item, Bitmap image, Size client, int iconSize, Rectangle area, PixelBuffer title, List<Rectangle> slotted, IEnumerable<Rectangle> cells = null)
        {
            var inStash = title != null;
            foreach (var icon in this.icons.FindAllMatches(image, client, CurrencyCatalog.StripTier(item.Name), iconSize, area, cells))
            {
                if (item.InStash == inStash && GlyphMatcher.AreOverlapping(icon.Area, item.Area) || results.Exists(other => other.InStash == inStash && GlyphMatcher.AreOverlapping(other.Area, icon.Area)) || slotted != null && slotted.Exists(slot => GlyphMatcher.AreOverlapping(slot, icon.Area)))
                {
                    continue;
                }

                var found = FromIcon(icon);
                ApplyTierFromImage(image, found);
                if (CurrencyCatalog.HasUnidentifiedTier(item.Name) || found.Name == item.Name)
                {
                    found.InStash = inStash;
                    found.TabTitle = title;
                    results.Add(found);
                }
            }
        }

        private Bitmap LoadTemplate(LayoutMatch tab)
        {
            // Returns a new bitmap that the caller must dispose; callers wrap it in a using
            // declaration.
            return new Bitmap(Path.Combine(root, "Templates", tab.Name + ".png"));
        }

        /// <summary>
        /// When an item is given, its name, size and position are appended, for example
        /// "digits-unreadable [name 40x40@10,20]".
        /// </summary>
        private void Report(string failure, ItemMatch item = null)
        {
            var sink = Diagnostic;
            sink?.Invoke(item == null ? failure : failure + " [" + item.Name + " " + item.Area.Width + "x" + item.Area.Height + "@" + item.Area.X + "," + item.Area.Y + "]");
        }

        /// <summary>
        /// Rechecks the stored match against a fresh image, then reads the count. Slot matches read
        /// through the tab template. Other matches are re-verified as catalogue artwork or glyphs,
        /// and report 0 when the tile now looks empty. Every refusal returns null after a Report
        /// call.
        /// </summary>
        internal long? ReadQuantity(Bitmap image, ItemMatch item, Size client, bool trusted, bool recheck = false)
        {
            LayoutScale geometry = null;
            var stripMatches = true;
            // On a recheck with a stored tab top, the header and title comparison below is
            // skipped.
            var trustTop = recheck && item.TabTop != null;
            if (!trusted && item.TabTitle != null && !trustTop)
            {
                if (!header.TryDetectLayout(image, client, out geometry))
                {
                    this.Report("header-missing", item);
                    return default(long?);
                }

                // The fresh title uses the stored tab, or a re-detected one for non-slot matches,
                // so the overlay is rendered at the same place as the stored one.
                stripMatches = StashLayoutMatcher.ImagesMatch(item.TabTitle, CaptureTabTitle(image, geometry, item.Tab ?? this.DetectTab(image, geometry), false), true);
            }

            // A changed title is fatal only when there is no tab top to fall back on through
            // TabStillShown.
            if (!stripMatches && item.TabTop == null)
            {
                this.Report("tab-strip-changed", item);
                return default(long?);
            }

            if (item.Tab != null)
            {
                if (!trusted)
                {
                    var check = stash.Value.MatchRegion(image, item.Tab.Area, 0);
                    var accepted = check.Accepted;
                    check.HeaderVerified = true;
                    var otherTab = check.Accepted && check.Name != item.Tab.Name;
                    // A different accepted tab always refuses. A failed re-match or changed title
                    // refuses unless accepted, read before HeaderVerified was set, was false and
                    // TabStillShown confirms the tab.
                    if ((!check.Accepted || otherTab || !stripMatches) && (otherTab || accepted || !this.TabStillShown(image, item, geometry, trustTop)))
                    {
                        this.Report(stripMatches ? "tab-mismatch:" + check.Name + "/" + check.Score.ToString("F3", CultureInfo.InvariantCulture) : "tab-strip-changed", item);
                        return default(long?);
                    }
                }

                using var template = this.LoadTemplate(item.Tab);
                // Blocks until the asynchronous read finishes, and takes the count for the single
                // reference cell passed in.
                var count = quantities.ReadCellCounts(image, item.Tab, template, new[] { item.ReferenceCell }, true, null).GetAwaiter().GetResult()[0].Count;
                if (!count.HasValue)
                {
                    this.Report("digits-unreadable", item);
                }

                return count;
            }

            // With the trusted flag set, no identity check is made and the digits are read
            // directly.
            if (trusted)
            {
                return this.ReadDigits(image, item.Area);
            }

            if (item.CatalogueArtwork)
            {
                var again = this.MatchCatalogueItem(image, item.Area, item.Name);
                if (again != null)
                {
                    // A catalogue re-match under a different name (for example another tier)
                    // refuses instead of reading digits.
                    return again.Name != item.Name ? default(long?) : this.ReadDigits(image, item.Area);
                }

                if (this.IsEmptyTile(image, item.Area))
                {
                    return 0;
                }

                this.Report("catalogue-icon-mismatch-and-tile-not-empty", item);
                return default(long?);
            }

            if (icons.IsConfidentMatch(image, client.Height, item.Icon))
            {
                // The tier is rechecked only when the item's tier was identified; a changed slot
                // count refuses the read.
                if (CurrencyCatalog.IsTiered(item.Icon.Name) && !CurrencyCatalog.HasUnidentifiedTier(item.Name) && item.Name != CurrencyCatalog.ApplyTier(item.Icon.Name, GlyphMatcher.CountCharacterSlots(image, item.Area)))
                {
                    this.Report("tier-mismatch", item);
                    return default(long?);
                }

                return this.ReadDigits(image, item.Area);
            }

            if (this.IsEmptyTile(image, item.Area))
            {
                return 0;
            }

            this.Report("icon-mismatch-and-tile-not-empty", item);
            return default(long?);
        }

        /// <summary>
        /// Requires a stored tab top and an unchanged cell-top strip. Unless trustTop is set, the
        /// fresh tab top must also match. Finally, the tab area is re-matched with area.Top + 5/8
        /// of its height as the third argument; for example, top 100 and height 640 give 500.
        /// </summary>
        private bool TabStillShown(Bitmap image, ItemMatch item, LayoutScale geometry, bool trustTop)
        {
            if (item.TabTop == null || !CellTopUnchanged(image, item))
            {
                return false;
            }

            if (!trustTop && !StashLayoutMatcher.ImagesMatch(item.TabTop, CaptureTabTop(image, geometry, item.Tab), true))
            {
                return false;
            }

            var area = item.Tab.Area;
            var check = stash.Value.MatchRegion(image, area, area.Top + area.Height * 5 / 8);
            return check.Accepted && check.Name == item.Tab.Name;
        }

        internal long? ReadItemQuantity(Snapshot snapshot, ItemMatch item, bool trusted, bool recheck = false)
        {
            // The capture is chosen by InStash, matching the coordinates that Area is stored in.
            return this.ReadQuantity(item.InStash ? snapshot.Stash : snapshot.Inventory, item, snapshot.Layout.Client, trusted, recheck);
        }

        /// <summary>
        /// Reads the digits at nine positions: the area shifted by -shift, 0 and +shift on each
        /// axis, where shift = max(2, width/15), so width 53 gives 3. Any two successful reads that
        /// disagree return null. A missing or zero value also returns null, so the result is always
        /// positive or null.
        /// </summary>
        private long? ReadDigits(Bitmap image, Rectangle area)
        {
            var shift = Math.Max(2, area.Width / 15);
            long? value = null;
            int attempts = 0;
            int reads = 0;
            foreach (var top in new[] { area.Top, area.Top - shift, area.Top + shift })
            {
                foreach (var left in new[] { area.Left, area.Left - shift, area.Left + shift })
                {
                    var probe = new Rectangle(left, top, area.Width, area.Height);
                    attempts++;
                    var read = quantities.ReadCurrency(image, DigitCell, DigitReference, probe, true);
                    if (!read.HasValue)
                    {
                        continue;
                    }

                    reads++;
                    if (value.HasValue && value != read)
                    {
                        this.Report("digits-disagree:" + value + "!=" + read);
                        return null;
                    }

                    value = read;
                }
            }

            // !(value > 0) is also true when value is null, so a failed read is reported too.
            if (!(value > 0))
            {
                this.Report("digits-none:" + reads + "/" + attempts);
            }

            return value.GetValueOrDefault() > 0 ? value : default(long?);
        }

        /// <summary>
        /// Compares the area with the empty reference tile at scales 1.0 and 0.9, and at offsets up
        /// to ±reach in steps of shiftStep. For example, width 53 gives step 3, shiftStep 1 and
        /// reach 3, so 49 offsets per scale. Pixels are read once from the area grown by reach and
        /// clipped to the image; offsets leaving the image are skipped. The first offset passing
        /// every test returns true.
        /// </summary>
        private bool IsEmptyTile(Bitmap image, Rectangle area)
        {
            var bounds = new Rectangle(Point.Empty, image.Size);
            var step = Math.Max(2, area.Width / 17);
            var shiftStep = Math.Max(1, step / 2);
            var reach = 3 * shiftStep;
            var window = Rectangle.Inflate(area, reach, reach);
            window.Intersect(bounds);
            var pixels = new PixelBuffer(image, window);
            foreach (var scale in new[] { 1.0, 0.9 })
            {
                for (int dy = -reach; dy <= reach; dy += shiftStep)
                {
                    for (int dx = -reach; dx <= reach; dx += shiftStep)
                    {
                        var probe = area;
                        probe.Offset(dx, dy);
                        if (!bounds.Contains(probe))
                        {
                            continue;
                        }

                        int difference = 0;
                        int bright = 0;
                        int samples = 0;
                        int sum = 0;
                        int referenceSum = 0;
                        int sumSquares = 0;
                        int referenceSquares = 0;
                        int cross = 0;
                        // Only the inner three quarters of the area is sampled, every step pixels
                        // in both directions.
                        for (int y = area.Height / 8; y < area.Height * 7 / 8; y += step)
                        {
                            for (int x = area.Width / 8; x < area.Width * 7 / 8; x += step)
                            {
                                var pixel = pixels.GetColor(probe.X - window.X + x, probe.Y - window.Y + y);
                                // Sample positions are mapped into the tile around its centre. For
                                // example, at scale 0.9 the fraction 0.125 maps to 0.5 +
                                // (0.125-0.5)*0.9 = 0.1625 of the tile width.
                                var tileX = (int)(emptyTile.Width * (0.5 + ((double)x / area.Width - 0.5) * scale));
                                var tileY = (int)(emptyTile.Height * (0.5 + ((double)y / area.Height - 0.5) * scale));
                                var tilePixel = emptyTile.GetColor(tileX, tileY);
                                difference += Math.Abs(pixel.R - tilePixel.R) + Math.Abs(pixel.G - tilePixel.G) + Math.Abs(pixel.B - tilePixel.B);
                                if (Math.Max(pixel.R, Math.Max(pixel.G, pixel.B)) > 68)
                                {
                                    bright++;
                                }

                                // Green is weighted twice, and the sum is divided by 4, so
                                // luminance stays within 0–255.
                                var luminance = (pixel.R + 2 * pixel.G + pixel.B) / 4;
                                var referenceLuminance = (tilePixel.R + 2 * tilePixel.G + tilePixel.B) / 4;
                                sum += luminance;
                                referenceSum += referenceLuminance;
                                sumSquares += luminance * luminance;
                                referenceSquares += referenceLuminance * referenceLuminance;
                                cross += luminance * referenceLuminance;
                                samples++;
                            }
                        }

                        // These are sample-count multiples of variance and covariance; the common
                        // factor cancels in the correlation test below.
                        var variance = sumSquares - sum * ((double)sum / samples);
                        var referenceVariance = referenceSquares - referenceSum * ((double)referenceSum / samples);
                        var covariance = cross - sum * ((double)referenceSum / samples);
                        // The tile counts as empty when at most 1/30 of samples have a channel
                        // above 68, mean luminance is below 34, mean RGB difference is below 45
                        // per sample, per-sample variance exceeds 1, and the correlation with the
                        // reference tile exceeds 0.6.
                        if (bright <= samples / 30 && sum < 34 * samples && difference < 45 * samples && variance > samples && covariance > 0.6 * Math.Sqrt(variance * referenceVariance))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }
    }
}
