/*
 * Draws a side panel that lists expedition rumours next to an anchor rectangle, and groups traced
 * route cells into stones that collect rumour names. RenderOverlay picks the side of the anchor
 * with room and sizes the panel. It lines up each current entry with the screen row given by its
 * SourceBounds, then stacks previous entries underneath, shrinking their rows to fit the screen.
 * It returns the bitmap and its screen bounds, or null when there are no entries or no room.
 * RouteStoneTracker matches a route against stored stones by mutual neighbour coverage and adds a
 * new stone only when none matches.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using App.Vision;
using Widgets;

namespace Automation
{
    internal static class RumourOverlayRenderer
    {
        private static readonly Color Ink = Color.FromArgb(242, 245, 248);
        private static readonly Color Muted = Color.FromArgb(177, 190, 204);

        /// <summary>
        /// Returns null with empty bounds when entries is empty, when the chosen side is narrower
        /// than 140 scaled pixels, or when the panel would be taller than the screen. All layout
        /// sizes pass through Scale.
        /// </summary>
        internal static Bitmap RenderOverlay(RumourEntry[] entries, Rectangle anchor, Size screen, double scale, out Rectangle bounds)
        {
            bounds = Rectangle.Empty;
            if (entries.Length == 0) { return null; }
            int gap = Scale(20, scale);
            int spaceLeft = Math.Max(0, anchor.Left - gap);
            int spaceRight = Math.Max(0, screen.Width - anchor.Right - gap);
            // With scale 1, anchor Left 700, anchor Right 1200 and a screen 1920 wide, spaceLeft
            // is 680 and spaceRight is 700. spaceLeft is at least 580, so the panel goes left at
            // width 580. Otherwise it goes left only if neither side fits and the left side is no
            // smaller.
            int maxWidth = Scale(580, scale); bool placeLeft = spaceLeft >= maxWidth || spaceRight < maxWidth && spaceLeft >= spaceRight; int width = Math.Min(maxWidth, placeLeft ? spaceLeft : spaceRight);
            if (width < Scale(140, scale)) { return null; }
            bool compact = width < Scale(430, scale);
            int headerHeight = Scale(37, scale), sectionHeight = Scale(24, scale), padding = Scale(12, scale), previousCount = entries.Count(IsPrevious), rowHeight = Scale(compact ? 37 : 30, scale);
            // The panel top is set so the first current row lines up with its source row, and the
            // previous section starts after the last current row. The rows therefore match only
            // when current entries are in top-to-bottom order. Previous rows split the remaining
            // screen height, kept between minRowHeight and rowHeight. With 568 pixels left and 40
            // entries, 568/40 gives 14, which is raised to 19.
            var current = entries.Where(IsCurrent).ToArray(); int currentHeaderHeight = previousCount > 0 && current.Length > 0 ? sectionHeight : 0, top = current.Length == 0 ? anchor.Top : Math.Max(0, RowTop(current[0], rowHeight) - headerHeight - currentHeaderHeight), previousTop = current.Length == 0 ? headerHeight : RowTop(current[current.Length - 1], rowHeight) - top + rowHeight, previousRowsTop = previousTop + (previousCount == 0 ? 0 : sectionHeight), minRowHeight = Scale(compact ? 29 : 19, scale), previousRowHeight = previousCount == 0 ? 0 : Math.Min(rowHeight, Math.Max(minRowHeight, (screen.Height - top - previousRowsTop - padding) / previousCount)), height = previousRowsTop + previousRowHeight * previousCount + padding;
            if (height > screen.Height) { return null; }
            // The panel is lifted when its bottom would pass the screen edge. The left-side X is
            // anchor.Left - gap - width, so the panel ends one gap short of the anchor.
            bounds = new Rectangle(placeLeft ? spaceLeft - width : anchor.Right + gap, Math.Min(top, screen.Height - height), width, height);
            var bitmap = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
            using (var g = Graphics.FromImage(bitmap)) using (var titleFont = new Font("Segoe UI", (float)(18 * scale), FontStyle.Bold, GraphicsUnit.Pixel)) using (var boldFont = new Font("Segoe UI", (float)(13 * scale), FontStyle.Bold, GraphicsUnit.Pixel)) using (var textFont = new Font("Segoe UI", (float)(12 * scale), FontStyle.Regular, GraphicsUnit.Pixel)) using (var inkBrush = new SolidBrush(Ink)) using (var mutedBrush = new SolidBrush(Muted)) using (var linePen = new Pen(Color.FromArgb(79, 106, 126, 150))) using (var outline = RoundedRectangle(width, height, Scale(8, scale))) using (var backBrush = new SolidBrush(Color.FromArgb(247, 18, 23, 29))) using (var format = new StringFormat(StringFormat.GenericTypographic) { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
            {
                g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit; g.FillPath(backBrush, outline); g.DrawPath(linePen, outline);
                // The title rectangle is narrower than the count's rectangle, which leaves room
                // for the right-aligned count. format is shared, so its alignment is set back to
                // Near after each use.
                g.DrawString(StashText.Translate("ExpeditionRumoursTitle"), titleFont, inkBrush, new RectangleF(padding, 0, width - 3 * padding, headerHeight), format); format.Alignment = StringAlignment.Far; g.DrawString(entries.Length.ToString(), textFont, mutedBrush, new RectangleF(padding, 0, width - 2 * padding, headerHeight), format); format.Alignment = StringAlignment.Near;
                if (currentHeaderHeight > 0) g.DrawString(StashText.Translate("ExpeditionRumoursCurrent"), textFont, mutedBrush, new RectangleF(padding, headerHeight, width - 2 * padding, currentHeaderHeight), format);
                if (previousCount > 0) g.DrawString(StashText.Translate("ExpeditionRumoursPrevious"), textFont, mutedBrush, new RectangleF(padding, previousTop, width - 2 * padding, sectionHeight), format);
                int nextY = previousRowsTop;
                foreach (var entry in entries)
                {
                    // Current rows are placed relative to the panel top at their source position.
                    // Previous rows are stacked one after another from nextY.
                    int rowTop = entry.Current ? RowTop(entry, rowHeight) - top : nextY, rowH = entry.Current ? rowHeight : previousRowHeight;
                    g.DrawLine(linePen, padding, rowTop, width - padding, rowTop);
                    int tierWidth = Scale(30, scale), gutter = Scale(7, scale), textWidth = width - 2 * padding - tierWidth - gutter;
                    // In wide mode the text width is split 36/34/30 percent between rumour, map
                    // and reward. In compact mode the rumour takes the top half of the row, and
                    // the bottom half shows the map, joined to the reward when there is one.
                    RectangleF rumourRect = new RectangleF(padding, rowTop, compact ? textWidth : textWidth * .36f - gutter, rowH), mapRect = compact ? new RectangleF(padding, rowTop + rowH / 2f, textWidth, rowH / 2f) : new RectangleF(padding + textWidth * .36f, rowTop, textWidth * .34f - gutter, rowH), rewardRect = compact ? RectangleF.Empty : new RectangleF(padding + textWidth * .7f, rowTop, textWidth * .3f, rowH);
                    if (compact) rumourRect.Height = rowH / 2f; g.DrawString(entry.Rumour, boldFont, entry.Current ? inkBrush : mutedBrush, rumourRect, format); g.DrawString(compact && !string.IsNullOrEmpty(entry.Reward) ? entry.Map + " · " + entry.Reward : entry.Map, textFont, mutedBrush, mapRect, format); if (!compact && !string.IsNullOrEmpty(entry.Reward)) g.DrawString(entry.Reward, textFont, mutedBrush, rewardRect, format);
                    // The tier is drawn centred in a fixed badge column at the right edge. For
                    // previous entries it is drawn at alpha 184 so it looks faded.
                    if (!string.IsNullOrEmpty(entry.Tier)) { var tierColor = BadgeRenderer.GradeColor(entry.Tier); using (var tierBrush = new SolidBrush(entry.Current ? tierColor : Color.FromArgb(184, tierColor))) { format.Alignment = StringAlignment.Center; g.DrawString(entry.Tier, boldFont, tierBrush, new RectangleF(width - padding - tierWidth, rowTop, tierWidth, rowH), format); format.Alignment = StringAlignment.Near; } }
                    if (!entry.Current) nextY += rowH;
                }
            } return bitmap;
        }
        /// <summary>
        /// Centres a row of rowHeight on the source bounds. For example, Top 400 and Height 40 with
        /// rowHeight 30 gives 405.
        /// </summary>
        private static int RowTop(RumourEntry entry, int rowHeight) { return entry.SourceBounds.Top + (entry.SourceBounds.Height - rowHeight) / 2; }
        /// <summary>
        /// The -1 offsets make the right and bottom arcs end on the last pixel column and row of a
        /// width by height bitmap.
        /// </summary>
        private static GraphicsPath RoundedRectangle(int width, int height, int radius) { var path = new GraphicsPath(); int diameter = 2 * radius; path.AddArc(0, 0, diameter, diameter, 180, 90); path.AddArc(width - diameter - 1, 0, diameter, diameter, 270, 90); path.AddArc(width - diameter - 1, height - diameter - 1, diameter, diameter, 0, 90); path.AddArc(0, height - diameter - 1, diameter, diameter, 90, 90); path.CloseFigure(); return path; }
        /// <summary>
        /// Rounds and never returns less than 1, so 0.4 times 1 still gives 1.
        /// </summary>
        private static int Scale(int value, double factor) { return Math.Max(1, (int)Math.Round(value * factor)); }
        private static bool IsPrevious(RumourEntry entry) { return !entry.Current; }
        private static bool IsCurrent(RumourEntry entry) { return entry.Current; }
    }

    internal sealed class RouteStoneTracker
    {
        private const int MinimumRouteCells = 14;
        /// <summary>
        /// Routes under 14 cells return null. A route that overlaps more than one stone is
        /// ambiguous and also returns null, and no stone is added.
        /// </summary>
        internal RouteStone MatchOrAddStone(HashSet<Point> route) { if (route.Count < MinimumRouteCells) return null; RouteStone match = null; foreach (var stone in stones) if (RoutesOverlap(route, stone.Routes)) { if (match != null) return null; match = stone; } if (match != null) return match; var created = new RouteStone(route); stones.Add(created); return created; }
        /// <summary>
        /// Each set must cover at least 80 percent of the other. For example, 16 of 20 cells that
        /// lie within one cell of the other route gives 0.8, which passes.
        /// </summary>
        internal static bool RoutesOverlap(HashSet<Point> first, HashSet<Point> second) { return Math.Min(first.Count, second.Count) >= MinimumRouteCells && Coverage(first, second) >= .8 && Coverage(second, first) >= .8; }
        /// <summary>
        /// A cell counts as covered when the target holds it or one of its four orthogonal
        /// neighbours. RoutesOverlap only calls this with at least 14 cells, so the division never
        /// has a zero count.
        /// </summary>
        private static double Coverage(HashSet<Point> source, HashSet<Point> target) { int covered = 0; foreach (var cell in source) if (target.Contains(cell) || target.Contains(new Point(cell.X - 1, cell.Y)) || target.Contains(new Point(cell.X + 1, cell.Y)) || target.Contains(new Point(cell.X, cell.Y - 1)) || target.Contains(new Point(cell.X, cell.Y + 1))) covered++; return (double)covered / source.Count; }
        private readonly List<RouteStone> stones = new List<RouteStone>();
        internal sealed class RouteStone
        {
            /// <summary>
            /// Routes keeps the set passed to the constructor, so later changes to the caller's set
            /// also change this stone's matching.
            /// </summary>
            internal readonly HashSet<Point> Routes; private readonly List<string> rumours = new List<string>();
            internal RouteStone(HashSet<Point> routes) { Routes = routes; }
            /// <summary>
            /// Skips null names and names already present, and keeps first-seen order.
            /// </summary>
            internal void AddRumours(IEnumerable<string> names) { foreach (var name in names) if (name != null && !rumours.Contains(name)) rumours.Add(name); }
            /// <summary>
            /// The filter runs lazily, so later changes to rumours or active show up when the
            /// result is enumerated.
            /// </summary>
            internal IEnumerable<string> GetRumoursExcluding(ISet<string> active) { return rumours.Where(name => !active.Contains(name)); }
        }
    }
}
namespace App.Vision
{
    /// <summary>
    /// Current selects whether a row is aligned to SourceBounds or stacked in the previous section.
    /// An empty Reward or Tier skips that column.
    /// </summary>
    internal sealed class RumourEntry { internal string Rumour; internal string Map; internal string Reward; internal string Tier; internal bool Current; internal Rectangle SourceBounds; }
}
