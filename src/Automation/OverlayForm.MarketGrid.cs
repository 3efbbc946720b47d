/*
 * Draws price and rumour overlays over the game window, reads stash items from a captured frame,
 * and runs the market grid's icon cache and layout. Each overlay has its own field holding a
 * Widgets.OverlayForm. The first call creates it and excludes it from screen capture. Later calls
 * move it and swap its image, and it is disposed when there is nothing to draw. Icons live in the
 * images dictionary, ordered by the imageRecency list; StoreImage evicts the oldest unpinned key,
 * while scroll and layout events are merged by ScheduleImageWork into one QueueVisibleImages pass
 * on the UI thread. BuildMarketLayout adds grid columns 4 to 8, which the formatting and refresh
 * handlers index directly, so it must run before those handlers fire.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Controls;
using App.Vision;
using Widgets;

namespace Automation
{
    internal partial class OverlayForm : Form
    {

        /// <summary>
        /// Builds one entry per distinct panel row, then adds the stone's remaining rumours, and
        /// renders them all into one bitmap. Index i advances for null and duplicate ids too, so
        /// each kept entry still takes the bounds of its own panel row.
        /// </summary>
        private void ShowAtlasRumours(Size reference, Rectangle client)
        {
            double size = AtlasDetector.ResolutionScale(reference);
            var rumourIds = new HashSet<string>();
            var rumours = new List<RumourEntry>();
            for (int i = 0; i < atlasRumourIds.Length; i++)
            {
                string id = atlasRumourIds[i];
                // HashSet.Add returns false for an id already seen, so only the first row carrying
                // an id is shown.
                if (id == null || !rumourIds.Add(id)) continue;
                RumourEntry tree = atlasReader.GetRumourInfo(id, atlasLanguage, true);
                // Row bounds are taken in panel coordinates and then multiplied by the resolution
                // scale, like the panel rectangle passed to the renderer.
                tree.SourceBounds = AtlasDetector.ScaleRectangle(AtlasDetector.GetRowBounds(atlasPanel, i), size);
                rumours.Add(tree);
            }
            if (atlasStone != null)
            {
                // Stone rumours already listed on the panel are excluded; these entries are
                // fetched with false as the third argument and get no SourceBounds.
                rumours.AddRange(atlasStone.GetRumoursExcluding(rumourIds).Select(id => atlasReader.GetRumourInfo(id, atlasLanguage, false)));
            }
            Bitmap overlay = RumourOverlayRenderer.RenderOverlay(rumours.ToArray(), AtlasDetector.ScaleRectangle(atlasPanel, size), reference, size, out Rectangle bounds);
            // A null bitmap is allowed in using; it means the renderer found nothing to draw.
            using (overlay)
            {
                if (overlay == null)
                {
                    DisposeAtlasRumourOverlay();
                    return;
                }
                // The renderer's bounds are relative to the client area, so the client's screen
                // location is added to place the window.
                bounds.Offset(client.Location);
                if (atlasRumourOverlay == null)
                {
                    atlasRumourOverlay = new Widgets.OverlayForm(overlay, true);
                    atlasRumourOverlay.MoveTo(bounds);
                    // If the window cannot be excluded from capture it is disposed before Show, so
                    // it never appears; the next call tries to create it again.
                    if (!ApplyWindowAffinity(atlasRumourOverlay.Handle)) { DisposeAtlasRumourOverlay(); return; }
                    atlasRumourOverlay.Show();
                }
                else
                {
                    atlasRumourOverlay.MoveTo(bounds);
                    atlasRumourOverlay.ReplaceImage(overlay);
                }
            }
        }

        /// <summary>
        /// Returns a compact total for quantity times unit value, or "?" with unit null. That
        /// happens for unpriced rows, a quantity below 1, no unique market match, a missing or
        /// non-positive value, a failed conversion or an overflow. Example: value 2.5 and quantity
        /// 4 pass 10 to the converter.
        /// </summary>
        internal static string FormatRowPrice(ItemEntry row, PriceBook book, string currency, out string unit)
        {
            unit = null;
            if (row.Unpriced || row.Quantity < 1) return "?";
            // QuoteName, when set, takes precedence over the display name for the market lookup.
            MarketItem item = PanelScanner.FindUniqueItem(row.QuoteName ?? row.Name, book.Items);
            if (item == null || !item.Value.HasValue || item.Value.Value <= 0m)
                return "?";
            try
            {
                // A decimal product too large to represent throws OverflowException, which is
                // caught below so the row falls back to "?".
                checked
                {
                    if (MarketData.TryConvertToCurrency(item.Value.Value * row.Quantity, book, currency, out decimal amount, out unit))
                        return MarketData.FormatCompactPrice(amount);
                }
            }
            catch (OverflowException) { }
            // The failed conversion may already have set unit, so it is cleared to keep the "?" /
            // null pairing.
            unit = null;
            return "?";
        }

        /// <summary>
        /// Updates the rune outlines first, then places a price column 155·scale wide next to the
        /// panel. It goes right of the panel, or left of it if it would pass the client's right
        /// edge. Example: scale 1.2 gives width 186 and gap 6. If the left placement also leaves
        /// the client, or the book is missing or for another league, only the price overlay is
        /// removed.
        /// </summary>
        private void ShowExpeditionOverlay(OverlayState state, Rectangle client, PriceBook book, string currency)
        {
            ShowExpeditionRunes(state, client);
            double scale = state.UiScale;
            int width = (int)Math.Round(155.0 * scale);
            int height = state.Panel.Height;
            // The gap never drops below 2 px: scale 0.2 rounds 1.0 to 1, which becomes 2.
            int gap = Math.Max(2, (int)Math.Round(5.0 * scale));
            int left = client.X + state.Panel.Right + gap;
            if (left + width > client.Right)
                left = client.X + state.Panel.Left - gap - width;
            // The rune overlay drawn above stays up even when the price overlay is removed here.
            if (book == null || book.League != IntegratedLeagueName || left < client.Left)
            {
                DisposeExpeditionOverlay();
                return;
            }
            using (Bitmap overlay = RenderExpeditionPrices(state, book, currency, scale, width, height))
            {
                if (overlay == null)
                {
                    DisposeExpeditionOverlay();
                    return;
                }
                if (expeditionOverlay == null)
                {
                    expeditionOverlay = new Widgets.OverlayForm(overlay, true);
                    expeditionOverlay.MoveTo(new Rectangle(left, client.Y + state.Panel.Top, width, height));
                    // Unlike the rune and atlas overlays, a failed capture exclusion here resets
                    // the whole expedition presentation and throws, so the caller sees the
                    // failure.
                    if (!ApplyWindowAffinity(expeditionOverlay.Handle)) { ResetExpeditionPresentation(); throw new InvalidOperationException("Не удалось исключить цены из захвата экрана."); }
                    expeditionOverlay.Show();
                }
                else
                {
                    expeditionOverlay.MoveTo(new Rectangle(left, client.Y + state.Panel.Top, width, height));
                    expeditionOverlay.ReplaceImage(overlay);
                }
            }
        }

        /// <summary>
        /// Unknown or null categories fall through to the default grey-blue outline.
        /// </summary>
        private static Color RuneCategoryColor(string category)
        {
            switch (category) { case "loot": return Color.FromArgb(248, 195, 74); case "danger": return Color.FromArgb(255, 97, 96); case "weaker": return Color.FromArgb(88, 213, 147); case "inscription": return Color.FromArgb(224, 224, 224); default: return Color.FromArgb(176, 189, 205); }
        }
        /// <summary>
        /// Draws every rune outline into one bitmap sized to the union of all rune bounds, offset
        /// so the union's corner is the bitmap origin. Example: runes at (100,50,40,40) and
        /// (200,80,40,40) give the union (100,50,140,70), and the second rune is drawn from
        /// (100,30) before the inset.
        /// </summary>
        private void ShowExpeditionRunes(OverlayState state, Rectangle client)
        {
            // Aggregate without a seed throws on an empty sequence, so this early return also
            // guards the union below.
            if (state.Runes.Count == 0) { DisposeExpeditionRuneOverlay(); return; }
            Rectangle overlayBounds = state.Runes.Select(rune => rune.Bounds).Aggregate(Rectangle.Union);
            // The outline is 2 px up to scale 1.25 and grows with scale above that, for example 4
            // px at scale 2.
            int border = Math.Max(2, (int)Math.Round(2.0 * state.UiScale));
            using (Bitmap overlay = new Bitmap(overlayBounds.Width, overlayBounds.Height))
            using (Graphics graphics = Graphics.FromImage(overlay))
            {
                foreach (RumourRegion runeTip in state.Runes)
                {
                    Rectangle rectangle = runeTip.Bounds;
                    rectangle.Offset(-overlayBounds.X, -overlayBounds.Y);
                    // Pens are centred on the path, so insetting by the border keeps half of the
                    // wider shadow pen inside the bitmap: with border 2 the shadow is 4 wide and
                    // reaches exactly to the rune's edge.
                    rectangle.Inflate(-border, -border);
                    using (Pen shadow = new Pen(Color.FromArgb(220, 22, 17, 13), border + 2))
                    using (Pen accent = new Pen(RuneCategoryColor(runeTip.Category), border))
                    {
                        // The shadow goes first so the coloured pen covers its middle, leaving a 1
                        // px dark rim on each side.
                        graphics.DrawRectangle(shadow, rectangle);
                        graphics.DrawRectangle(accent, rectangle);
                    }
                }
                overlayBounds.Offset(client.Location);
                if (expeditionRuneOverlay == null)
                {
                    expeditionRuneOverlay = new Widgets.OverlayForm(overlay, true);
                    expeditionRuneOverlay.MoveTo(overlayBounds);
                    if (!ApplyWindowAffinity(expeditionRuneOverlay.Handle)) { DisposeExpeditionRuneOverlay(); return; }
                    expeditionRuneOverlay.Show();
                }
                else
                {
                    expeditionRuneOverlay.MoveTo(overlayBounds);
                    expeditionRuneOverlay.ReplaceImage(overlay);
                }
            }
        }
        /// <summary>
        /// Draws one dark box per row at that row's height, starting at x 0, and returns null when
        /// no box was drawn; a non-null bitmap belongs to the caller. A priced row shows its amount
        /// with a currency icon or code. A row with no price shows the translated NoPrice text only
        /// if it is verified, not unpriced and has quantity 1 or more; every other row is skipped.
        /// </summary>
        private Bitmap RenderExpeditionPrices(OverlayState state, PriceBook book, string currency, double scale, int width, int height)
        {
            Bitmap bitmap = new Bitmap(width, height);
            int drawn = 0;
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (Font font = new Font("Segoe UI", (float)(15.0 * scale), FontStyle.Bold, GraphicsUnit.Pixel))
            {
                graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                foreach (ItemEntry row in state.Rows)
                {
                    string text = FormatRowPrice(row, book, currency, out string unit);
                    // A formatted amount with a null unit is treated as missing as well, since no
                    // currency could be named.
                    bool missing = text == "?" || unit == null;
                    if (missing && (!row.Verified || row.Unpriced || row.Quantity < 1))
                        continue;
                    if (missing)
                        text = StashText.Translate("NoPrice");
                    // The icon comes from the currency icons first, then from the cached image of
                    // the market item named like the unit; without either, the currency code is
                    // appended to the text.
                    Image icon = missing ? null : GetCurrencyIcon(unit);
                    if (!missing && icon == null)
                    {
                        MarketItem item = book.Items.Find(candidate => candidate.Name == unit);
                        if (item != null && item.Image != null)
                            images.TryGetValue(item.Image, out icon);
                        if (icon == null)
                            text = text + " " + StashText.CurrencyCode(unit);
                    }
                    SizeF textSize = graphics.MeasureString(text, font, PointF.Empty, StringFormat.GenericTypographic);
                    float padding = (float)(4.0 * scale);
                    float spacing = (float)(3.0 * scale);
                    float iconSize = (float)(18.0 * scale);
                    float boxHeight = Math.Max(textSize.Height, iconSize) + padding * 2f;
                    // Example at scale 1: text 30.2 px wide is rounded up to 31, plus icon 18,
                    // spacing 3 and padding 8 on both sides, giving 60.
                    float boxWidth = (float)Math.Ceiling(textSize.Width) + (icon == null ? 0f : iconSize + spacing) + padding * 2f;
                    // The box is raised by the padding so its text lines up with the row's top
                    // edge, then clamped to the bitmap. Example: row top 40 with panel top 0 gives
                    // 36.
                    float top = Math.Max(0f, row.Bounds.Top - state.Panel.Top - padding);
                    using (SolidBrush background = new SolidBrush(Color.FromArgb(210, 15, 13, 11)))
                        graphics.FillRectangle(background, 0f, top, boxWidth, boxHeight);
                    // Text and icon are each centred vertically in the box, which is as tall as
                    // the larger of the two plus padding.
                    graphics.DrawString(text, font, missing ? Brushes.LightGray : Brushes.White, new PointF(padding, top + (boxHeight - textSize.Height) / 2f), StringFormat.GenericTypographic);
                    if (icon != null)
                        graphics.DrawImage(icon, new RectangleF(padding + (float)Math.Ceiling(textSize.Width) + spacing, top + (boxHeight - iconSize) / 2f, iconSize, iconSize));
                    drawn++;
                }
            }
            // Null tells ShowExpeditionOverlay to remove the price window instead of showing an
            // empty one.
            if (drawn == 0) { bitmap.Dispose(); return null; }
            return bitmap;
        }

        /// <summary>
        /// Self-check of the price column in three cases. A priced row at y 40 next to an unpriced
        /// row at y 120 must draw only above y 100, with its rightmost pixel between 20 and 90;
        /// that render is saved as a PNG in the folder. An unpriced row alone must give null. A
        /// verified row without a quote must still produce a bitmap.
        /// </summary>
        private void RunExpeditionPreviewTest(string folder)
        {
            PriceBook book = new PriceBook();
            book.Prices["Divine Orb"] = 100m;
            book.Items.Add(new MarketItem{Category="Currency",Name="Known",Value=100m});
            OverlayState state = new OverlayState{Panel=new Rectangle(0,0,500,250)};
            state.Rows.Add(new ItemEntry{Name="Known",Quantity=1,Bounds=new Rectangle(20,40,50,20)});
            state.Rows.Add(new ItemEntry{Name="Unique Spear",Quantity=1,Unpriced=true,Bounds=new Rectangle(20,120,50,20)});
            using (Bitmap preview = RenderExpeditionPrices(state, book, "Divine", 1.0, 155, 250))
            {
                if (preview == null)
                    throw new Exception("Price guide missing");
                int right = 0;
                for (int y = 0; y < preview.Height; y++)
                    for (int x = 0; x < preview.Width; x++)
                        if (preview.GetPixel(x, y).A > 0)
                        {
                            right = Math.Max(right, x);
                            // The unpriced row's box would start at 116, 120 minus the padding, so
                            // any pixel from 100 down means it was drawn.
                            if (y >= 100)
                                throw new Exception("Unknown expedition reward rendered");
                        }
                // This keeps the box compact: it must end between x 20 and 90, not stretch across
                // the 155 px column.
                if (right > 90 || right < 20)
                    throw new Exception("Price background is not compact");
                preview.Save(Path.Combine(folder, "expedition-compact-preview.png"));
            }
            // Removing the priced row leaves only the unpriced one, which must be skipped.
            state.Rows.RemoveAt(0);
            using (Bitmap unpriced = RenderExpeditionPrices(state, book, "Divine", 1.0, 155, 250))
            {
                if (unpriced != null)
                    throw new Exception("Unpriced-only guide rendered");
            }
            state.Rows.Add(new ItemEntry{Name="Known reward without quote",Quantity=1,Verified=true,Bounds=new Rectangle(20,60,50,20)});
            using (Bitmap verified = RenderExpeditionPrices(state, book, "Divine", 1.0, 155, 250))
            {
                if (verified == null)
                    throw new Exception("Verified reward without quote disappeared");
            }
        }

        /// <summary>
        /// In test mode the stored testHover flag is returned. Otherwise the cursor is made
        /// relative to the game window and checked against each gem cell scaled from a 636×636
        /// reference to the active layout. A cell counts only if more than 8 of its sampled
        /// trackingFrame pixels have a channel above 55.
        /// </summary>
        private bool IsCursorOverGem()
        {
            if (testMode)
                return testHover;
            Point point = Cursor.Position;
            point.Offset(-gameBounds.X, -gameBounds.Y);
            foreach (Rectangle cell in gemHoverCells)
            {
                Rectangle bounds = GemRecognizer.ScaleRectangle(cell, activeLayout.Area, new Size(636, 636));
                if (!bounds.Contains(point))
                    continue;
                int colored = 0;
                // Samples every third pixel inside a 2 px margin. A 40 px cell gives offsets 2, 5,
                // … 35, which is 12 per axis and 144 samples.
                for (int y = bounds.Top + 2; y < bounds.Bottom - 2; y += 3)
                    for (int x = bounds.Left + 2; x < bounds.Right - 2; x += 3)
                        if (x >= 0 && y >= 0 && x < trackingFrame.Width && y < trackingFrame.Height)
                        {
                            Color color = trackingFrame.GetPixel(x, y);
                            if (Math.Max(color.R, Math.Max(color.G, color.B)) > 55)
                                colored++;
                        }
                if (colored > 8)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Runs the gem and unique readers at once, merges their results and then adds lineage
        /// icons. GDI+ bitmaps cannot be read from two threads at once, so the gem reader works on
        /// a clone.
        /// </summary>
        private List<ItemReading> ReadStashItems(Bitmap frame, LayoutMatch layout, Size reference, List<MarketItem> market)
        {
            List<ItemReading> gems = null;
            List<ItemReading> unique = null;
            // Parallel.Invoke returns only after both readers finish, so the clone is no longer in
            // use when it is disposed.
            using (Bitmap gemFrame = (Bitmap)frame.Clone())
            {
                Parallel.Invoke(
                    () => gems = gemReader.ScanGrid(gemFrame, layout, reference),
                    () => unique = uniqueReader.Recognise(frame, layout, reference, market, CancellationToken.None));
            }
            // Unique items win overlaps: a gem touching a unique item's cell or an ignored base
            // cell is dropped.
            gems.RemoveAll(gem => unique.Any(item => item.SourceCell.IntersectsWith(gem.SourceCell)) || uniqueReader.IgnoredBaseCells.Any(skip => skip.IntersectsWith(gem.SourceCell)));
            unique.RemoveAll(item => gems.Any(gem => gem.SourceCell.IntersectsWith(item.SourceCell)));
            unique.AddRange(gems);
            // Lineage matching runs after the merge so it only looks at cells no other reading
            // covers.
            AddLineageIcons(frame, layout, reference, market, unique);
            return unique;
        }

        /// <summary>
        /// Only runs when the market lists lineage support gems; the icon matcher is created once
        /// and then reused. Each free 1×1 cell of the size×size grid is tested for content, and if
        /// it has some the icon is matched; a match adds a reading with count 1.
        /// </summary>
        private void AddLineageIcons(Bitmap frame, LayoutMatch layout, Size reference, List<MarketItem> market, List<ItemReading> readings)
        {
            if (!market.Any(IsLineageSupportGem)) return;
            if (lineageGridIcons == null) lineageGridIcons = new IconMatcher(IconMatcher.FindModelFile(AppDomain.CurrentDomain.BaseDirectory), false, false);
            int size = StashDetector.GetStashSize(layout.Name);
            for (int row = 0; row < size; row++)
            for (int column = 0; column < size; column++)
            {
                // A cell is skipped when any existing reading or ignored base cell intersects it.
                Rectangle cell = StashDetector.GetCellBounds(reference, size, column, row, 1, 1);
                if (readings.Any(item => item.SourceCell.IntersectsWith(cell)) || uniqueReader.IgnoredBaseCells.Any(skip => skip.IntersectsWith(cell)))
                    continue;
                Rectangle source = GemRecognizer.ScaleRectangle(cell, layout.Area, reference);
                int colored = 0;
                for (int y = 1; y <= 3; y++)
                for (int x = 1; x <= 3; x++)
                {
                    // Samples a 3×3 grid at the quarter points of the cell. Example: a cell at x
                    // 100 with width 40 is read at x 110, 120 and 130.
                    Color pixel = frame.GetPixel(source.X + source.Width * x / 4, source.Y + source.Height * y / 4);
                    if (Math.Max(pixel.R, Math.Max(pixel.G, pixel.B)) > 45) colored++;
                }
                // Fewer than two bright samples means the cell is taken as empty, and the costly
                // icon match is skipped.
                if (colored < 2) continue;
                var icon = lineageGridIcons.Match(frame, source, market, "LineageSupportGems", false, null);
                if (icon?.Key != null) readings.Add(new ItemReading { SourceCell = cell, Count = 1, ItemKey = icon.Key, Status = "Lineage: " + icon.Name });
            }
        }

        /// <summary>
        /// Skips when prices or the overview cache are missing, or when the first band is not in
        /// uncut view. Because &amp;&amp; binds tighter than ||, an empty band list still proceeds.
        /// The cache's last covered time for the capture moment is passed to CollectRows as the
        /// version, and a null result means there is nothing to apply.
        /// </summary>
        private void ApplyGemOverview(List<GemScanner.GemBand> bands, DateTime capturedAt)
        {
            if (prices == null || overviewCache == null || bands.Count > 0 && !bands[0].UncutView)
                return;
            long version = overviewCache.GetLastCoveredUtc(prices.League, "stash-gems", capturedAt.ToUniversalTime().Ticks);
            List<ItemReading> gems = gemOverview.CollectRows(prices.League, bands, capturedAt, version, out DateTime modifiedUtc, out bool persisted);
            if (gems != null)
                ApplyOverviewData("stash-gems", gems, capturedAt, modifiedUtc, persisted);
        }
        /// <summary>
        /// A hit moves the key to the tail of imageRecency, so the head always holds the least
        /// recently used key; a null key returns null.
        /// </summary>
        private Image GetCachedImage(string key)
        {
            if (key == null || !images.TryGetValue(key, out Image image))
                return null;
            if (imageNodes.TryGetValue(key, out LinkedListNode<string> node))
            {
                imageRecency.Remove(node);
                imageRecency.AddLast(node);
            }
            return image;
        }

        /// <summary>
        /// Stores an image under its key, disposing any image it replaces, and marks the key most
        /// recent. It then evicts from the oldest end until the unpinned count is within
        /// MarketImageLimit, skipping pinned keys. Example: limit 100 with 3 pinned and 104 stored
        /// evicts one. If only pinned keys remain, eviction stops.
        /// </summary>
        private void StoreImage(string key, Image image)
        {
            if (images.TryGetValue(key, out Image value))
                value.Dispose();
            if (imageNodes.TryGetValue(key, out LinkedListNode<string> node))
                imageRecency.Remove(node);
            images[key] = image;
            imageNodes[key] = imageRecency.AddLast(key);
            while (images.Count - pinnedMarketImages.Count > MarketImageLimit)
            {
                LinkedListNode<string> oldest = imageRecency.First;
                while (oldest != null && pinnedMarketImages.Contains(oldest.Value))
                    oldest = oldest.Next;
                if (oldest == null) return;
                string idle = oldest.Value;
                imageRecency.Remove(oldest);
                imageNodes.Remove(idle);
                images[idle].Dispose();
                images.Remove(idle);
            }
        }

        /// <summary>
        /// The flag keeps at most one QueueVisibleImages call pending, however many scroll or
        /// layout events arrive. BeginInvoke needs a window handle, hence the handle check.
        /// </summary>
        internal void ScheduleImageWork()
        {
            if (imageWorkQueued || closing || IsDisposed || !IsHandleCreated)
                return;
            imageWorkQueued = true;
            BeginInvoke(new Action(QueueVisibleImages));
        }

        /// <summary>
        /// Pinning keeps the row's image out of eviction in StoreImage; a load starts only if the
        /// image is not already cached.
        /// </summary>
        private void RequestRowImage(DataGridViewRow row, MarketItem item)
        {
            if (item == null || string.IsNullOrEmpty(item.Image) || closing)
                return;
            pinnedMarketImages.Add(item.Image);
            if (GetCachedImage(item.Image) == null)
                LoadMarketImage(item.Image);
        }

        /// <summary>
        /// Scales the decoded image to fit a 40×40 bitmap, keeping its aspect ratio and centring
        /// it. Example: 80×40 gives ratio 0.5 and is drawn 40×20 at y 10. If drawing throws, the
        /// new bitmap is disposed before the exception passes on; the caller owns the result.
        /// </summary>
        private static Bitmap DecodeIcon(byte[] data)
        {
            using (MemoryStream stream = new MemoryStream(data))
            using (Image image = Image.FromStream(stream))
            {
                Bitmap bitmap = new Bitmap(40, 40);
                try
                {
                    using (Graphics graphics = Graphics.FromImage(bitmap))
                    {
                        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        float ratio = Math.Min(40f / (float)image.Width, 40f / (float)image.Height);
                        float width = (float)image.Width * ratio;
                        float height = (float)image.Height * ratio;
                        graphics.DrawImage(image, (40f - width) / 2f, (40f - height) / 2f, width, height);
                    }
                    return bitmap;
                }
                catch
                {
                    bitmap.Dispose();
                    throw;
                }
            }
        }
        /// <summary>
        /// Column 4 is the icon column added in BuildMarketLayout. The cell shows only what is
        /// already cached and never starts a load, so an icon appears once QueueVisibleImages has
        /// loaded it and the row is repainted.
        /// </summary>
        private void FormatIconCell(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex >= 0 && e.ColumnIndex == 4)
            {
                MarketItem item = grid.Rows[e.RowIndex].Tag as MarketItem;
                e.Value = item != null ? GetCachedImage(item.Image) : null;
                e.FormattingApplied = true;
            }
        }

        /// <summary>
        /// The flag is cleared first so events raised during this pass can schedule another.
        /// </summary>
        private void QueueVisibleImages()
        {
            imageWorkQueued = false;
            if (closing || IsDisposed) return;
            // Only rows inside the viewport are wanted; loads for rows scrolled away are dropped.
            wantedImages.Clear();
            // FirstDisplayedScrollingRowIndex is -1 when no row is shown, which skips the loop.
            // DisplayedRowCount(true) includes partly visible rows, and hidden rows are not
            // counted against it.
            int first = grid.FirstDisplayedScrollingRowIndex, left = grid.DisplayedRowCount(true);
            for (int index = Math.Max(0, first); first >= 0 && index < grid.Rows.Count && left > 0; index++)
            {
                DataGridViewRow row = grid.Rows[index];
                if (!row.Visible) continue;
                left--;
                if (!(row.Tag is MarketItem item) || string.IsNullOrEmpty(item.Image)) continue;
                wantedImages.Add(item.Image);
                if (GetCachedImage(item.Image) == null) LoadMarketImage(item.Image);
            }
        }

        private void FormatChangeCell(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // Column 5 holds the seven-day change in percent, coloured like the sparkline.
            if (e.RowIndex < 0 || e.ColumnIndex != 5) return;
            if (e.Value is decimal change)
            {
                // Example: 3.24 shows as "+3.2%" in green, -1.5 as "-1.5%" in red, and 0 as "0%"
                // in green without a sign.
                e.Value = (change > 0m ? "+" : "") + change.ToString("0.#", StashText.Culture) + "%";
                e.CellStyle.ForeColor = change >= 0m ? Color.FromArgb(113, 194, 142) : Color.FromArgb(222, 125, 112);
            }
            else e.Value = "—";
            e.FormattingApplied = true;
        }

        /// <summary>
        /// Owner-draws a category entry: a surface background and a 3 px gold bar inset 6 px top
        /// and bottom when selected, and text indented 12 px that is cut with an ellipsis.
        /// </summary>
        private void DrawCategoryItem(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0) return;
            bool selected = (e.State & DrawItemState.Selected) != 0;
            using (SolidBrush back = new SolidBrush(selected ? Theme.Surface : Theme.Panel))
                e.Graphics.FillRectangle(back, e.Bounds);
            if (selected)
                using (SolidBrush mark = new SolidBrush(Gold))
                    e.Graphics.FillRectangle(mark, e.Bounds.Left, e.Bounds.Top + 6, 3, e.Bounds.Height - 12);
            Rectangle text = new Rectangle(e.Bounds.Left + 12, e.Bounds.Top, e.Bounds.Width - 14, e.Bounds.Height);
            TextRenderer.DrawText(e.Graphics, Convert.ToString(categories.Items[e.Index]), categories.Font, text, selected ? Gold : Theme.Text,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }

        private void RefreshCategories(object sender, EventArgs e)
        {
            // RebuildMarketUi reselects the group while changingGroupLanguage is set; that is no switch.
            if (changingGroupLanguage || marketGroup.SelectedIndex < 0) return;
            // The item group starts at category 14.
            categoryOffset = marketGroup.SelectedIndex == 0 ? 0 : 14;
            // The volume column is shown only for the currency group.
            grid.Columns[7].Visible = categoryOffset == 0;
            RebuildMarketUi();
            // Setting index 0 when it is already 0 raises no SelectedIndexChanged, so the rows are
            // refreshed explicitly next.
            categories.SelectedIndex = 0;
            RefreshVisibleRows();
        }

        /// <summary>
        /// Expects the grid to already hold columns 0 to 3 and adds icon (4), change (5), graph
        /// (6), volume (7) and popular (8). It then rehosts the grid in a rounded panel under a
        /// search bar, beside a side panel holding the group selector and category list. Event
        /// handlers are attached only after the initial selections are set.
        /// </summary>
        private void BuildMarketLayout(TableLayoutPanel layout)
        {
            grid.RowTemplate.Height = 46;
            grid.RowHeadersVisible = false;
            grid.AllowUserToDeleteRows = false;
            grid.GridColor = Color.FromArgb(51, 49, 42);
            DataGridViewImageColumn dataGridViewImageColumn = new DataGridViewImageColumn
            {
                Name = "icon",
                HeaderText = "",
                ImageLayout = DataGridViewImageCellLayout.Zoom,
                ReadOnly = true
            };
            dataGridViewImageColumn.DefaultCellStyle.NullValue = null;
            grid.Columns.Add(dataGridViewImageColumn);
            grid.Columns.Add("change", "Last 7 days");
            grid.Columns.Add("graph", "График 7 дней");
            grid.Columns.Add("volume", "Volume / Hour");
            grid.Columns.Add("popular", "Most Popular");
            // Only the added columns are made read-only here; SaveQuantities reads user edits from
            // column 1.
            for (int i = 4; i < 9; i++)
            {
                grid.Columns[i].ReadOnly = true;
            }
            // Displayed order: icon, name, value, change, graph, volume, popular, then columns 1
            // and 3 at the end.
            grid.Columns[4].DisplayIndex = 0;
            grid.Columns[0].DisplayIndex = 1;
            grid.Columns[2].DisplayIndex = 2;
            grid.Columns[5].DisplayIndex = 3;
            grid.Columns[6].DisplayIndex = 4;
            grid.Columns[7].DisplayIndex = 5;
            grid.Columns[8].DisplayIndex = 6;
            grid.Columns[1].DisplayIndex = 7;
            grid.Columns[3].DisplayIndex = 8;
            grid.Columns[0].HeaderText = "Название";
            grid.Columns[2].HeaderText = "Value / 1 шт.";
            grid.Columns[3].HeaderText = "Моя стоимость";
            grid.Columns[4].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            grid.Columns[4].Width = 48;
            grid.Columns[0].FillWeight = 200f;
            grid.Columns[8].FillWeight = 135f;
            grid.Columns[1].FillWeight = 65f;
            grid.Columns[6].SortMode = DataGridViewColumnSortMode.NotSortable;
            grid.Columns[7].ToolTipText = "Объём торгов за час в выбранной валюте оценки.";
            grid.Columns[8].ToolTipText = "Наиболее используемая пара обмена: 1 базовая валюта за указанное число предметов.";
            // Both CellFormatting handlers run for every cell, and each acts only on its own
            // column index.
            grid.CellFormatting += new DataGridViewCellFormattingEventHandler(FormatChangeCell);
            grid.CellPainting += new DataGridViewCellPaintingEventHandler(PaintPriceHistory);
            grid.CellEndEdit += (sender, e) => SaveQuantities();
            grid.CellFormatting += new DataGridViewCellFormattingEventHandler(FormatIconCell);
            // Every event that can change which rows are on screen asks for image loading;
            // ScheduleImageWork merges them into one pass.
            grid.Scroll += (sender, e) => ScheduleImageWork();
            grid.SizeChanged += (sender, e) => ScheduleImageWork();
            grid.VisibleChanged += (sender, e) => ScheduleImageWork();
            grid.Layout += (sender, e) => ScheduleImageWork();
            Panel panel = new Panel
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                Padding = new System.Windows.Forms.Padding(8, 14, 0, 8)
            };
            // The grid leaves its layout cell and is rehosted inside a ScrollSyncPanel, while the
            // new outer panel takes cell (0, 2).
            layout.Controls.Remove(grid);
            layout.Controls.Add(panel, 0, 2);
            RoundedPanel content = new RoundedPanel
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                Padding = new System.Windows.Forms.Padding(14)
            };
            content.Controls.Add(new ScrollSyncPanel(grid));
            Panel panel2 = new Panel
            {
                Dock = System.Windows.Forms.DockStyle.Top,
                Height = 52,
                Padding = new System.Windows.Forms.Padding(0, 0, 0, 12),
                BackColor = Theme.Panel
            };
            RoundedInputBox searchBox = new RoundedInputBox(search)
            {
                Dock = System.Windows.Forms.DockStyle.Fill
            };
            ((PlaceholderTextBox)search).Hint = StashText.Translate("Search");
            panel2.Controls.Add(searchBox);
            content.Controls.Add(panel2);
            panel.Controls.Add(content);
            categories.Dock = DockStyle.Left;
            categories.Width = 205;
            categories.BackColor = Theme.Panel;
            categories.ForeColor = Gold;
            categories.BorderStyle = BorderStyle.None;
            categories.IntegralHeight = false;
            categories.DrawMode = DrawMode.OwnerDrawFixed;
            categories.ItemHeight = 32;
            categories.DrawItem += new DrawItemEventHandler(DrawCategoryItem);
            // Adds the first fourteen categories; RefreshCategories uses offset 14 for the item
            // group.
            for (int k = 0; k < 14; k++)
            {
                categories.Items.Add(StashText.TranslateCategory(MarketData.Categories[k][1]));
            }
            categories.SelectedIndex = 0;
            panel.Controls.Add(categories);
            panel.Controls.SetChildIndex(categories, 1);
            panel.Controls.SetChildIndex(content, 0);
            RoundedPanel sidePanel = new RoundedPanel
            {
                Dock = System.Windows.Forms.DockStyle.Left,
                Width = 218,
                Padding = new System.Windows.Forms.Padding(10)
            };
            panel.Controls.Remove(categories);
            // The list fills the side panel under the group selector docked at its top.
            categories.Dock = System.Windows.Forms.DockStyle.Fill;
            sidePanel.Controls.Add(categories);
            marketGroup.Dock = DockStyle.Top;
            marketGroup.BackColor = Color.FromArgb(35, 34, 29);
            marketGroup.ForeColor = Gold;
            marketGroup.FlatStyle = FlatStyle.Flat;
            marketGroup.DropDownStyle = ComboBoxStyle.DropDownList;
            marketGroup.Items.AddRange(new object[]
            {
                new LabelItem
                {
                    Key = "CurrencyGroup"
                },
                new LabelItem
                {
                    Key = "ItemGroup"
                }
            });
            marketGroup.SelectedIndex = 0;
            sidePanel.Controls.Add(marketGroup);
            panel.Controls.Add(sidePanel);
            panel.Controls.SetChildIndex(sidePanel, 1);
            Panel panel3 = new Panel
            {
                Dock = System.Windows.Forms.DockStyle.Left,
                Width = 14,
                BackColor = DarkBackground
            };
            panel.Controls.Add(panel3);
            // Docking works from the highest child index down, so the side panel at index 2 takes
            // the left edge first. The 14 px spacer at index 1 follows it, and the content at
            // index 0 fills what is left.
            panel.Controls.SetChildIndex(panel3, 1);
            panel.Controls.SetChildIndex(sidePanel, 2);
            GridStyler.ApplyGridTheme(grid);
            grid.Columns[1].MinimumWidth = 74;
            grid.Columns[2].MinimumWidth = 82;
            grid.Columns[3].MinimumWidth = 74;
            // Attached after SelectedIndex was set on both lists, so the initial selections
            // trigger no refresh while the form is being built.
            marketGroup.SelectedIndexChanged += new EventHandler(RefreshCategories);
            search.TextChanged += (sender, e) => RefreshVisibleRows();
            categories.SelectedIndexChanged += (sender, e) => RefreshVisibleRows();
            base.Size = new System.Drawing.Size(1420, 850);
            MinimumSize = new System.Drawing.Size(1100, 760);
            // Cached icons are disposed when the form closes, and the dictionary is emptied so
            // nothing uses them afterwards.
            FormClosed += (sender, e) => { foreach (Image image in images.Values) image.Dispose(); images.Clear(); };
        }

        /// <summary>
        /// Copies the raw column 1 value of every row tagged with a MarketItem into quantities
        /// under the item's key, overwriting older values; untagged rows are skipped.
        /// </summary>
        private void SaveQuantities()
        {
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (row.Tag is MarketItem item)
                    quantities[item.Key] = row.Cells[1].Value;
            }
        }
    }
}
