/*
 * Maps fixed base-space panel rectangles through every scale that
 * Widgets.LayoutScale.ComputeLayouts returns for a client size, merges the results into one
 * bounding region per panel, and answers hit tests against those regions. The constructor fills
 * every field once and the query methods only read them. EnumerateGridCells separately splits one
 * panel into a 12 by 5 grid of cell rectangles.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

using System.Linq;

namespace Automation
{
    sealed class WindowLayout
    {
        static readonly Rectangle StashPanel = new Rectangle(0, 0, 663, 918);
        internal static readonly Rectangle StashItems = new Rectangle(10, 120, 647, 682);
        static readonly Rectangle StashTabList = new Rectangle(663, 78, 195, 660);
        static readonly Rectangle InventoryGrid = new Rectangle(1268, 589, 638, 267);
        internal readonly Size Client;
        internal readonly Rectangle Stash;
        internal readonly Rectangle Inventory;
        internal readonly Rectangle[] InventoryGrids;
        readonly Rectangle stashItems;
        readonly Rectangle tabList;
        internal WindowLayout(Size client)
        {
            Client = client;
            var full = new Rectangle(Point.Empty, client);
            var layout = Widgets.LayoutScale.ComputeLayouts(client);
            // Each region is the union over all scales, clipped to the client area; the item area
            // is clipped to Stash so it never extends past the stash panel.
            Stash = Rectangle.Intersect(full, Bounds(layout.Select(scale => scale.ScaleRect(StashPanel))));
            stashItems = Rectangle.Intersect(Stash, Bounds(layout.Select(scale => scale.ScaleRect(StashItems))));
            tabList = Rectangle.Intersect(full, Bounds(layout.Select(scale => scale.ScaleRect(StashTabList))));
            InventoryGrids = layout.SelectMany(scale =>
            {
                var grid = scale.ScaleRect(InventoryGrid);
                var anchored = grid;
                // The second copy is shifted by the gap between the client's right edge and the
                // scaled 1920 by 1080 reference: if that reference ends at 1920 and the client is
                // 2560 wide, the copy moves 640 right.
                anchored.Offset(client.Width - scale.ScaleRect(new Rectangle(0, 0, 1920, 1080)).Right, 0);
                return new[] { grid, anchored };
            }).Where(full.Contains).Distinct().ToArray();
            Inventory = Bounds(InventoryGrids);
        }
        static Rectangle Bounds(IEnumerable<Rectangle> items)
        {
            // The first rectangle is taken as is, because Union with Empty would stretch the
            // result to the origin; an empty input yields Rectangle.Empty.
            return items.Aggregate(Rectangle.Empty, (total, next) => total.IsEmpty ? next : Rectangle.Union(total, next));
        }
        internal bool ContainsInteractivePoint(Point point)
        {
            return IsInStashItems(point) || InventoryGrids.Any(area => area.Contains(point));
        }
        internal bool IsInStashItems(Point point)
        {
            return stashItems.Contains(point);
        }
        internal bool IsInStashTab(Point point, int tabLimit)
        {
            if (tabList.Contains(point)) return true;
            // Points inside the stash above the item area count as tab hits, or above tabLimit
            // when that is lower.
            return Stash.Contains(point) && point.Y < Math.Max(stashItems.Top, tabLimit);
        }
        internal static IEnumerable<Rectangle> EnumerateGridCells(Rectangle panel, Point origin)
        {
            // Margins scale with the panel: 638 by 267 gives 4 and 2, so content is 630 by 263 and
            // column 0 spans content.X+1 to +51, since Math.Round(52.5) gives 52.
            var width = (int)Math.Round(panel.Width * 4d / 638d);
            var height = (int)Math.Round(panel.Height * 2d / 267d);
            var content = Rectangle.Inflate(panel, -width, -height);
            content.Offset(-origin.X, -origin.Y);
            for (var y = 0; y < 5; y++) for (var x = 0; x < 12; x++) yield return Rectangle.FromLTRB(
                content.X + (int)Math.Round(x * content.Width / 12d) + 1,
                content.Y + (int)Math.Round(y * content.Height / 5d) + 1,
                content.X + (int)Math.Round((x + 1) * content.Width / 12d) - 1,
                content.Y + (int)Math.Round((y + 1) * content.Height / 5d) - 1);
        }
    }
}
