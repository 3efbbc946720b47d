/*
 * Reads, overlays and reports on a game window captured as a bitmap, and builds this form's
 * two-tab tracker section. Per-cell readings in slotReadings are enriched by icon matching,
 * located under the cursor, and exported with the last cached stash tooltip. DetectRitualPanel
 * finds a known panel and returns a stencil bitmap. The stencil is shown either in a modal dialog
 * or as a topmost overlay window that pauses watching until previewExpiry fires. UpdateTotalHud
 * renders the priced total into a separate overlay window. Both windows share
 * CloseTemplatePreview, which also tears down the HUD, and both depend on activeLayout, gameBounds
 * and prices.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using App.Vision;
using Widgets;

namespace Automation
{
    internal partial class OverlayForm : Form
    {
        /// <summary>
        /// Fills ItemKey for readings that neither knownKeys nor the digit reader resolved, by
        /// matching the cell's pixels against catalog icons. Cells marked empty, with a count of
        /// exactly zero, or with no items to match against are left alone. A null Count passes the
        /// zero test, because a null long? compared with 0L is false.
        /// </summary>
        private void PlaceCatalogIcons(Bitmap frame, LayoutMatch layout, Size referenceSize, List<MarketItem> items, List<ItemReading> readings, Dictionary<Rectangle, string> knownKeys)
        {
            foreach (ItemReading reading in readings)
            {
                string knownKey;
                knownKeys.TryGetValue(reading.SourceCell, out knownKey);
                if (knownKey != null || reading.Empty) continue;
                if (reading.Count == 0L || items.Count == 0) continue;
                // The matcher model file is loaded lazily on the first cell that needs it and then
                // reused on later calls.
                if (catalogIcons == null)
                {
                    catalogIcons = new IconMatcher(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CatalogIconModels.json"), false, false);
                }
                var source = reading.SourceCell;
                // SourceCell is in reference-frame coordinates, so each edge is scaled by the
                // ratio of layout area size to reference size and shifted to the area origin. For
                // example, reference width 1000, area width 2000 at X=50 and cell X=100 give
                // region X = 50 + 200 = 250. Width and height are clamped to at least 1 so a tiny
                // cell never becomes an empty rectangle.
                var region = new Rectangle(layout.Area.X + (int)Math.Round(source.X * (double)layout.Area.Width / referenceSize.Width), layout.Area.Y + (int)Math.Round(source.Y * (double)layout.Area.Height / referenceSize.Height), Math.Max(1, (int)Math.Round(source.Width * (double)layout.Area.Width / referenceSize.Width)), Math.Max(1, (int)Math.Round(source.Height * (double)layout.Area.Height / referenceSize.Height)));
                // A region reaching past the frame edge is skipped rather than clipped, so Match
                // only sees complete cells.
                if (!new Rectangle(Point.Empty, frame.Size).Contains(region)) continue;
                var match = catalogIcons.Match(frame, region, items, null, false, null);
                if (match == null) continue;
                reading.ItemKey = match.Key;
                // A matched item in a unique category with no read count is counted as one; a
                // count that was read is never overwritten.
                if (!reading.Count.HasValue && MarketData.IsUniqueCategory(match.Category))
                {
                    reading.Count = 1L;
                }
                // The matched name is appended, so the earlier status text stays visible before
                // the separator.
                reading.Status = reading.Status + " | " + match.Name;
            }
        }

        /// <summary>
        /// Clears every piece of stash tooltip tracking state together: the target cell, its
        /// template, the retry time and the attempt counter.
        /// </summary>
        private void ResetStashTooltip()
        {
            stashTooltipCell = Rectangle.Empty;
            stashTooltipTemplate = null;
            retryStashTooltipUtc = DateTime.MinValue;
            stashTooltipAttempts = 0;
        }

        /// <summary>
        /// Returns the reference-space cell under the mouse and its reading. It works only when a
        /// layout, both frames and prices are present, and never for the ritual, gem or stash
        /// layouts.
        /// </summary>
        private bool TryFindHoveredCell(out Rectangle cell, out ItemReading reading)
        {
            cell = Rectangle.Empty;
            reading = null;
            if (activeLayout == null || trackingFrame == null || referenceFrame == null || prices == null) return false;
            var layoutName = activeLayout.Name;
            if (layoutName == "ritual-rewards" || layoutName == "stash-gems" || StashDetector.IsStashName(layoutName)) return false;
            var cursor = Cursor.Position;
            // Cursor.Position is in screen coordinates, while the layout area is relative to the
            // game window, so the game origin is subtracted first.
            cursor.Offset(-gameBounds.X, -gameBounds.Y);
            if (!activeLayout.Area.Contains(cursor)) return false;
            // Each interior cell is scaled into the current layout area the same way the readings
            // were taken. The first cell containing the cursor decides the result. If that cell
            // has no reading, the search stops with false instead of trying later cells.
            foreach (var source in matcher.GetInteriors(layoutName))
            {
                var bounds = Widgets.DigitReader.ScaleRegion(source, referenceFrame.Size, activeLayout.Area);
                if (!bounds.Contains(cursor)) continue;
                reading = slotReadings.FirstOrDefault(candidate => candidate.SourceCell == source);
                if (reading == null) return false;
                cell = source;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Keeps independent 32bpp copies of the tooltip header and cell so they can be saved after
        /// the frame is disposed. The previous copies are disposed first so repeated calls do not
        /// leak GDI+ bitmaps. An empty header rectangle or a null frame leaves the matching copy
        /// null.
        /// </summary>
        private void CacheStashTooltip(ItemSnapshot tooltip, Bitmap frame)
        {
            lastStashTooltipHeader?.Dispose();
            lastStashTooltipCell?.Dispose();
            lastStashTooltipHeader = frame == null || tooltip.Header.IsEmpty ? null : frame.Clone(tooltip.Header, PixelFormat.Format32bppArgb);
            lastStashTooltipCell = frame == null ? null : frame.Clone(tooltip.Cell, PixelFormat.Format32bppArgb);
            lastStashTooltip = tooltip;
        }

        /// <summary>
        /// Writes the cached tooltip images and a JSON report into a Diagnostics folder beside the
        /// ritual language file. It does nothing while closing, in test mode, on the ritual layout,
        /// or before any tooltip has been cached.
        /// </summary>
        public void SaveStashTooltipDiagnostics()
        {
            if (closing || testMode || activeLayout == null || activeLayout.Name == "ritual-rewards" || lastStashTooltip == null) return;
            try
            {
                var directory = Path.Combine(Path.GetDirectoryName(RitualTooltipLanguagePath), "Diagnostics");
                Directory.CreateDirectory(directory);
                // The UTC stamp includes milliseconds, so two saves within one second still get
                // distinct file names.
                var basePath = Path.Combine(directory, "stash-tooltip-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff"));
                lastStashTooltipHeader?.Save(basePath + "-header.png", ImageFormat.Png);
                lastStashTooltipCell?.Save(basePath + "-cell.png", ImageFormat.Png);
                // Reading prices once into a local means league and load time in the report come
                // from the same price book.
                var priceBook = prices;
                var report = new ExportInfo<DateTime, string, string, DateTime?, ItemSnapshot, CellSnapshot<Rectangle, string, long?, long?, string>[]>(DateTime.UtcNow,
                    activeLayout.Name,
                    priceBook?.League,
                    priceBook?.Loaded.ToUniversalTime(),
                    lastStashTooltip,
                    slotReadings.Select(ToPriceRecord)
                        .ToArray());
                File.WriteAllText(basePath + ".json", new JavaScriptSerializer().Serialize(report));
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Tries three detectors in a fixed order and returns a stencil for the first that
        /// succeeds: the ritual reward matcher, then the row panel scanner, then the stash reader.
        /// It returns null, with an empty area and the default caption, when the frame is below
        /// 960x540 or nothing matches. For the first two detectors the bitmap is the size of area;
        /// for a stash it is the reader's rendered template.
        /// </summary>
        internal static Bitmap DetectRitualPanel(Bitmap frame, StashReader reader, StashLayoutMatcher stashMatcher, out Rectangle area, out string caption)
        {
            area = Rectangle.Empty;
            caption = "Панель не распознана";
            if (frame.Width < 960 || frame.Height < 540) return null;
            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var ritual = new RewardMatcher(baseDirectory).Match(frame, null);
            if (ritual.Accepted)
            {
                area = ritual.Area;
                caption = "Ритуал — " + ritual.Score.ToString("P1");
                var cells = new List<Rectangle>();
                // The ritual grid is 12 columns by 10 rows, giving 120 cells. Each reference cell
                // is scaled into the detected area so outlines follow the panel's on-screen size.
                for (int row = 0; row < 10; row++)
                {
                    for (int column = 0; column < 12; column++)
                    {
                        cells.Add(GemRecognizer.ScaleRectangle(OmenScanner.GridCellBounds(column, row), area, RewardMatcher.Reference));
                    }
                }
                return DrawCellOutlines(area, cells);
            }
            // ScanPanelRows reports an empty rectangle when no panel is found, which lets the
            // search fall through to the stash check.
            area = new PanelScanner(null).ScanPanelRows(frame, out var rows);
            if (!area.IsEmpty)
            {
                caption = "Экспедиция — комбинации рун";
                return DrawCellOutlines(area, rows);
            }
            if (!stashMatcher.IsStashOpen(frame))
                return null;
            var stash = reader.ReadStash(frame, true);
            if (!stash.Accepted)
                return null;
            area = stash.Area;
            caption = stash.Name + " — " + stash.Score.ToString("P1");
            return reader.RenderTemplate(stash.Name);
        }

        /// <summary>
        /// Draws a one-pixel gold frame around the area and around each cell onto a bitmap the size
        /// of area. Cells are given in frame coordinates and are shifted by the area origin. Widths
        /// are reduced by one so each outline stays inside its rectangle. For example, cell
        /// (110,220,50,50) in an area at (100,200) is drawn at (10,20) with size 49x49.
        /// </summary>
        private static Bitmap DrawCellOutlines(Rectangle area, IEnumerable<Rectangle> cells)
        {
            Bitmap image = new Bitmap(area.Width, area.Height, PixelFormat.Format32bppArgb);
            using (Graphics graphics = Graphics.FromImage(image))
            {
                using (Pen pen = new Pen(Color.Gold))
                {
                    graphics.DrawRectangle(pen, 0, 0, area.Width - 1, area.Height - 1);
                    foreach (Rectangle cell in cells)
                    {
                        graphics.DrawRectangle(pen, cell.X - area.X, cell.Y - area.Y, cell.Width - 1, cell.Height - 1);
                    }
                }
            }
            return image;
        }

        /// <summary>
        /// Closes the total HUD as well as the stencil window and stops the expiry timer so it
        /// cannot fire for a closed preview. DwmFlush waits for the desktop compositor so the
        /// removed windows are off screen before the next capture. Any failure there is ignored.
        /// </summary>
        private void CloseTemplatePreview()
        {
            CloseTotalHud();
            previewExpiry.Stop();
            if (templatePreview != null)
            {
                templatePreview.Close();
                templatePreview.Dispose();
                templatePreview = null;
            }

            try
            {
                DwmFlush();
            }
            catch { }
        }

        private void RestoreWatchAfterPreview()
        {
            // The flag is read and cleared before closing, so a second call, for example from the
            // timer right after a manual close, does not re-enable watching again.
            var restore = restoreWatchAfterPreview;
            restoreWatchAfterPreview = false;
            CloseTemplatePreview();
            if (restore && !closing) watch.Checked = true;
        }

        private void OnPreviewExpiryTick(object sender, EventArgs e)
        {
            RestoreWatchAfterPreview();
        }

        /// <summary>
        /// Shows a modal dialog with the captured frame and the detected stencil blended on top.
        /// When nothing is detected, the plain frame is shown under the default caption.
        /// </summary>
        private void ShowTemplatePreview(Bitmap frame)
        {
            Rectangle area;
            string caption;
            using (Bitmap overlay = DetectRitualPanel(frame, matcher, stashHeader, out area, out caption))
            using (Bitmap composed = new Bitmap(frame))
            {
                if (overlay != null)
                {
                    using (Graphics graphics = Graphics.FromImage(composed))
                    using (ImageAttributes attributes = new ImageAttributes())
                    {
                        // Matrix33 scales the alpha channel, so the stencil is drawn at 80% of its
                        // own opacity over the frame.
                        ColorMatrix matrix = new ColorMatrix
                        {
                            Matrix33 = 0.8f
                        };
                        attributes.SetColorMatrix(matrix);
                        graphics.DrawImage(overlay, area, 0, 0, overlay.Width, overlay.Height, GraphicsUnit.Pixel, attributes);
                        using (Pen pen = new Pen(Color.Gold, 2f))
                        {
                            graphics.DrawRectangle(pen, area.X, area.Y, area.Width - 1, area.Height - 1);
                        }
                    }
                }
                using (Form dialog = new Form
                {
                    Text = caption,
                    Size = new Size(1200, 760),
                    StartPosition = FormStartPosition.CenterParent,
                    BackColor = Color.FromArgb(17, 17, 14)
                })
                using (PictureBox picture = new PictureBox
                {
                    Dock = DockStyle.Fill,
                    SizeMode = PictureBoxSizeMode.Zoom,
                    Image = composed
                })
                {
                    dialog.Controls.Add(picture);
                    dialog.ShowDialog(this);
                    // The image is detached before the PictureBox and the composed bitmap are
                    // disposed, so the control no longer references a disposed bitmap.
                    picture.Image = null;
                }
            }
        }
        /// <summary>
        /// Adds the delayed frame-capture button to the first FlowLayoutPanel among the watch
        /// checkbox's siblings. If there is no such panel, no button is added.
        /// </summary>
        private void AddSaveFrameButton()
        {
            foreach (Control control in watch.Parent.Controls)
            {
                var panel = control as FlowLayoutPanel;
                if (panel != null)
                {
                    Button button = new Button
                    {
                        Text = "Сохранить кадр (3 сек)",
                        AutoSize = true
                    };
                    button.Click += new EventHandler(this.OnPriceSyncAsync);
                    panel.Controls.Add(button);
                    return;
                }
            }
        }

        /// <summary>
        /// Waits three seconds so the user can switch to the game, then saves one captured frame as
        /// a PNG in the Diagnostics folder. File names use local time to the second, so two saves
        /// in the same second overwrite each other.
        /// </summary>
        private async void OnPriceSyncAsync(object sender, EventArgs e)
        {
            status.Text = "Кадр будет сохранён через 3 секунды.";
            await System.Threading.Tasks.Task.Delay(3000);
            if (closing) return;
            using (Bitmap frame = CaptureGameFrame(out Rectangle bounds))
            {
                if (frame == null) { status.Text = "Ожидание активного окна PoE."; return; }
                string path = Path.Combine(Path.GetDirectoryName(RitualTooltipLanguagePath), "Diagnostics", "frame-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".png");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                frame.Save(path, ImageFormat.Png);
                status.Text = "Кадр сохранён: " + path;
            }
        }

        /// <summary>
        /// Finds a panel in a frame captured three seconds after the click and shows its stencil as
        /// an overlay over the game for 15 seconds. previewBusy rejects re-entry while a scan is
        /// pending; the finally block clears it on every path.
        /// </summary>
        private async void RunMarketScanAsync()
        {
            if (previewBusy) return;
            previewBusy = true;
            try
            {
                // Watching pauses while the found stencil is shown; hiding it or its expiry turns it back on.
                restoreWatchAfterPreview |= watch.Checked;
                watch.Checked = false;
                CloseTemplatePreview();
                status.Text = "Переключитесь в игру: поиск через 3 секунды.";
                await System.Threading.Tasks.Task.Delay(3000);
                if (closing) return;
                using (Bitmap frame = CaptureGameFrame(out Rectangle bounds))
                {
                    if (frame == null) { status.Text = "Ожидание активного окна PoE."; return; }
                    using (Bitmap stencil = DetectRitualPanel(frame, matcher, stashHeader, out Rectangle area, out string caption))
                    {
                        status.Text = caption;
                        if (stencil == null) return;
                        // DetectRitualPanel works in frame coordinates, so the capture bounds are
                        // added to place the overlay at screen position.
                        area.Offset(bounds.Location);
                        templatePreview = new global::Widgets.OverlayForm(stencil, false);
                        templatePreview.MoveTo(area);
                        // If display affinity cannot be applied, the preview is closed instead of
                        // being shown.
                        if (!ApplyWindowAffinity(templatePreview.Handle)) { CloseTemplatePreview(); return; }
                        templatePreview.Show();
                        // When the expiry timer fires, OnPreviewExpiryTick closes the stencil and
                        // restores watching.
                        previewExpiry.Interval = 15000;
                        previewExpiry.Start();
                    }
                }
            }
            catch (Exception ex) { status.Text = "Поиск трафарета: " + ex.Message; }
            finally { previewBusy = false; }
        }

        /// <summary>
        /// Checks the UI and overlay behaviour and throws on the first failure. It verifies that
        /// the watch checkbox is visible inside its parent and that the preview button exists. It
        /// then verifies that an 80x80 overlay shows opaque, without a transparency key, without
        /// auto-scaling, and keeps its exact window size.
        /// </summary>
        public void RunOverlaySelfTest()
        {
            if (!watch.Visible || watch.Parent == null || !watch.Parent.ClientRectangle.IntersectsWith(watch.Bounds))
                throw new Exception("Watcher checkbox missing");
            Button previewButton = null;
            foreach (Control container in watch.Parent.Controls)
            {
                if (container is FlowLayoutPanel)
                {
                    foreach (Control child in container.Controls)
                    {
                        // Buttons are matched by their text prefix, and the last match wins when
                        // several exist.
                        if (child is Button && child.Text.StartsWith("Найти и наложить"))
                        {
                            previewButton = (Button)child;
                        }
                    }
                }
            }

            if (previewButton == null || !previewButton.Visible)
                throw new Exception("Preview button missing");
            using (Bitmap image = new Bitmap(80, 80))
            using (Widgets.OverlayForm overlay = new Widgets.OverlayForm(image, false))
            {
                overlay.Bounds = new Rectangle(50, 50, 80, 80);
                overlay.Show();
                // DoEvents processes the pending show messages so Visible and the window rectangle
                // reflect the shown state.
                Application.DoEvents();
                if (!overlay.Visible || overlay.Opacity != 1.0 || overlay.TransparencyKey != Color.Empty || overlay.AutoScaleMode != AutoScaleMode.None)
                    throw new Exception("Template overlay");
                SetWindowPos(overlay.Handle, new IntPtr(-1), 50, 50, 80, 80, 528u);
                NativeRect rect;
                // GetWindowRect reports the real window rectangle. Any size other than 80x80 after
                // SetWindowPos means the system resized the window, and the message includes the
                // measured bounds.
                if (!GetWindowRect(overlay.Handle, out rect) || rect.Right - rect.Left != 80 || rect.Bottom - rect.Top != 80)
                    throw new Exception("Physical overlay bounds: " + rect.Left + "," + rect.Top + " " + (rect.Right - rect.Left) + "x" + (rect.Bottom - rect.Top));
                overlay.Hide();
            }
        }

        /// <summary>
        /// Clearing totalHudKey as well forces the next UpdateTotalHud to redraw, even with
        /// unchanged inputs.
        /// </summary>
        private void CloseTotalHud()
        {
            if (totalHud != null)
            {
                totalHud.Close();
                totalHud.Dispose();
                totalHud = null;
            }
            totalHudKey = null;
        }

        /// <summary>
        /// Renders the total value as outlined text with currency icons into a topmost overlay near
        /// the game's top-left corner. The ritual layout removes the HUD. A missing layout or
        /// disabled counts leaves the current HUD untouched.
        /// </summary>
        private void UpdateTotalHud(decimal total, int unknownCount)
        {
            if (activeLayout != null && activeLayout.Name == "ritual-rewards")
            {
                CloseTotalHud();
                return;
            }
            if (activeLayout == null || !watchState.CountsEnabled) return;
            // Sizes scale with layout height against a fixed reference height. An area 1274 pixels
            // tall gives scale 2.0, a 36-pixel font and 46-pixel icons.
            double scale = activeLayout.Area.Height / 637.0;
            Rectangle hudBounds = LayoutScale.ComputeHudBounds(activeLayout.Area, gameBounds.Size);
            hudBounds.Offset(gameBounds.Location);
            bool approximate = StashDetector.IsStashName(activeLayout.Name) || unknownCount > 0;
            // The key joins every input that affects the image, including the full price list. A
            // repeat call with an existing HUD and the same key returns without redrawing.
            string key = StashText.Code + ":" + total.ToString(CultureInfo.InvariantCulture) + ":" + unknownCount + ":" + valuation + ":" + approximate + ":" + hudBounds + ":" + (prices == null ? "none" : prices.League + ":" + string.Join(";", prices.Prices));
            if (totalHud != null && key == totalHudKey) return;
            var parts = new List<KeyValuePair<string, string>>();
            if (prices != null)
            {
                // Adaptive mode splits the total into whole divines plus a chaos remainder. For
                // example, total 1250 with divine at 200 and chaos at 1 gives 6 divines and 50
                // chaos. The chaos part is shown when it is positive or when there are no divines,
                // so a total below one divine still shows a chaos amount. Nothing is added unless
                // both prices are positive.
                if (valuation == "Adaptive")
                {
                    if (prices.Prices.TryGetValue("Divine Orb", out var divine) && divine > 0 && prices.Prices.TryGetValue("Chaos Orb", out var chaos) && chaos > 0)
                    {
                        var divines = decimal.Floor(total / divine);
                        if (divines > 0) parts.Add(new KeyValuePair<string, string>(MarketData.FormatCompactPrice(divines), "Divine Orb"));
                        var chaosRest = (total - divines * divine) / chaos;
                        if (chaosRest > 0 || divines == 0) parts.Add(new KeyValuePair<string, string>(MarketData.FormatCompactPrice(chaosRest), "Chaos Orb"));
                    }
                }
                else
                {
                    if (MarketData.TryConvertToCurrency(total, prices, valuation, out var converted, out var unit))
                        parts.Add(new KeyValuePair<string, string>(MarketData.FormatCompactPrice(converted), unit));
                }
            }
            using (var canvas = new Bitmap(hudBounds.Width, hudBounds.Height))
            using (var graphics = Graphics.FromImage(canvas))
            using (var font = new Font("Georgia", (float)(18.0 * scale), FontStyle.Bold, GraphicsUnit.Pixel))
            {
                graphics.Clear(Color.Transparent);
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                totalHudCaption = StashText.Translate("Total");
                // texts and icons are parallel lists: the opening caption segment, then either a
                // lone question mark or one amount per currency with its icon, then the closing
                // bracket.
                var texts = new List<string> { totalHudCaption + " ( " + (approximate ? "≈ " : "") };
                var icons = new List<Image> { null };
                if (parts.Count == 0) { texts.Add("?"); icons.Add(null); }
                foreach (var part in parts) { texts.Add(part.Key); icons.Add(GetCurrencyIcon(part.Value)); }
                texts.Add(" )"); icons.Add(null);
                var iconSize = (float)(23.0 * scale);
                var gap = (float)(5.0 * scale);
                var contentWidth = 0f;
                var widths = new List<float>();
                foreach (var text in texts) { var width = graphics.MeasureString(text, font, 10000, StringFormat.GenericTypographic).Width; widths.Add(width); }
                // Each segment takes its measured text width, plus icon size and gap when it has
                // an icon, plus one trailing gap. The drawing loop below advances x by the same
                // amounts.
                for (int i = 0; i < texts.Count; i++) contentWidth += widths[i] + (icons[i] == null ? 0 : iconSize + gap) + gap;
                totalHudContentWidth = contentWidth;
                // Text is right-aligned within the HUD bounds, but never closer than 3*scale to
                // the left edge.
                var x = Math.Max((float)(3.0 * scale), hudBounds.Width - contentWidth - (float)(3.0 * scale));
                var top = (float)(3.0 * scale);
                for (int i = 0; i < texts.Count; i++)
                {
                    using (var path = new GraphicsPath())
                    using (var outline = new Pen(Color.Black, (float)(2.8 * scale)) { LineJoin = LineJoin.Round })
                    {
                        // Drawing the glyph path with a black stroke before the white fill leaves
                        // a dark outline around white text, which stays readable over any
                        // background.
                        path.AddString(texts[i], font.FontFamily, (int)font.Style, font.Size, new PointF(x, top), StringFormat.GenericTypographic);
                        graphics.DrawPath(outline, path);
                        graphics.FillPath(Brushes.White, path);
                    }
                    x += widths[i];
                    if (icons[i] != null) { graphics.DrawImage(icons[i], new RectangleF(x + gap, top, iconSize, iconSize)); x += iconSize + gap; }
                    x += gap;
                }
                // The canvas is cropped to its drawn pixels, and the window is sized to the crop
                // and placed a scaled margin inside the game's top-left corner. Because of the
                // crop, the earlier right alignment does not affect where the text ends up.
                var opaque = GetOpaqueBounds(canvas);
                using (var hudImage = canvas.Clone(opaque, PixelFormat.Format32bppArgb))
                {
                    var margin = Math.Max(1, (int)Math.Round(10.0 * scale));
                    hudBounds = new Rectangle(gameBounds.Left + margin, gameBounds.Top + margin, hudImage.Width, hudImage.Height);
                    if (totalHud == null)
                    {
                        totalHud = new Widgets.OverlayForm(hudImage, false);
                        var handle = totalHud.Handle;
                        totalHud.Bounds = hudBounds;
                        // If display affinity cannot be applied, the new HUD is closed and the key
                        // stays unset, so the next call tries again.
                        if (!this.ApplyWindowAffinity(handle))
                        {
                            CloseTotalHud();
                            return;
                        }
                        totalHud.Show();
                    }
                    else { totalHud.Bounds = hudBounds; totalHud.ReplaceImage(hudImage); }
                    SetWindowPos(totalHud.Handle, new IntPtr(-1), hudBounds.X, hudBounds.Y, hudBounds.Width, hudBounds.Height, 0x250u);
                }
            }
            // The key is stored only after a successful draw.
            totalHudKey = key;
        }

        /// <summary>
        /// Returns the smallest rectangle covering every pixel with nonzero alpha, with exclusive
        /// right and bottom edges. For example, opaque pixels spanning x 5..9 and y 2..3 give
        /// (5,2,5,2). A fully transparent image yields a 1x1 rectangle at the origin, so the
        /// caller's Clone still gets a valid area.
        /// </summary>
        private static Rectangle GetOpaqueBounds(Bitmap image)
        {
            int left = image.Width;
            int top = image.Height;
            int right = -1;
            int bottom = -1;
            for (int y = 0; y < image.Height; y++)
            {
                for (int x = 0; x < image.Width; x++)
                {
                    if (image.GetPixel(x, y).A > 0)
                    {
                        left = Math.Min(left, x);
                        right = Math.Max(right, x);
                        top = Math.Min(top, y);
                        bottom = Math.Max(bottom, y);
                    }
                }
            }
            if (right >= 0)
            {
                return Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
            }
            return new Rectangle(0, 0, 1, 1);
        }

        public event Action<int, float> IntegratedSectionMotion;
        /// <summary>
        /// The title follows the selected tab; before the tabs exist, stashHourlyTab is null and
        /// the totals title is used.
        /// </summary>
        public string IntegratedSectionTitle => StashText.Translate(stashHourlyTab != null && stashHourlyTab.Checked ? "TrackerHourly" : "TrackerTotals");

        /// <summary>
        /// Builds a 44-pixel tab strip above a pages panel that stacks the totals and hourly pages,
        /// with only one visible at a time. The given content fills the totals page, and
        /// priceStatus takes a 30-pixel band at its bottom.
        /// </summary>
        private void BuildSectionLayout(Control content)
        {
            Panel pages = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = DarkBackground
            };
            stashTotalsPage = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = DarkBackground
            };
            stashHourlyPage = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = DarkBackground,
                Visible = false
            };
            content.Dock = DockStyle.Fill;
            stashTotalsPage.Controls.Add(content);
            priceStatus.Dock = DockStyle.Bottom;
            priceStatus.AutoSize = false;
            priceStatus.Height = 30;
            priceStatus.Padding = new Padding(10, 6, 0, 0);
            priceStatus.ForeColor = Color.FromArgb(159, 157, 138);
            // priceStatus is added after content, so WinForms docks it first, along the bottom,
            // and content fills what remains.
            stashTotalsPage.Controls.Add(priceStatus);
            pages.Controls.Add(stashHourlyPage);
            pages.Controls.Add(stashTotalsPage);
            pages.SizeChanged += this.OnLayoutTick;
            var owner = this;
            var strip = owner.stashSectionStrip = new HighlightPanel
            {
                Dock = DockStyle.Top,
                Height = 44,
                Padding = new Padding(8, 4, 0, 4),
                BackColor = DarkBackground,
                WrapContents = false
            };
            stashTotalsTab = CreateSectionTab();
            stashHourlyTab = CreateSectionTab();
            strip.Controls.Add(stashTotalsTab);
            strip.Controls.Add(stashHourlyTab);
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = DarkBackground,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                ColumnCount = 1,
                RowCount = 2
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            strip.Dock = DockStyle.Fill;
            strip.Margin = Padding.Empty;
            pages.Margin = Padding.Empty;
            layout.Controls.Add(strip, 0, 0);
            layout.Controls.Add(pages, 0, 1);
            Controls.Add(layout);
            // The handlers are attached before the initial check below. sectionReady is still
            // false at that point, and AnimateSectionSwitch switches without motion while it is
            // false.
            stashTotalsTab.CheckedChanged += this.OnTotalsTabChecked;
            stashHourlyTab.CheckedChanged += this.OnHourlyTabChecked;
            BuildLayout();
            stashTotalsTab.Checked = true;
            sectionReady = true;
            ApplyTabLocalization();
            strip.Layout += new LayoutEventHandler(this.OnStripLayout);
            FormClosed += new FormClosedEventHandler(this.DisposeSectionResources);
        }

        /// <summary>
        /// Builds a radio button drawn as a flat pill. Both tabs share the strip as parent, so
        /// checking one unchecks the other.
        /// </summary>
        private RadioButton CreateSectionTab()
        {
            PillRadioButton tab = new PillRadioButton
            {
                Appearance = Appearance.Button,
                AutoSize = true,
                MinimumSize = new Size(190, 34),
                Padding = new Padding(14, 3, 14, 3),
                Margin = new Padding(0, 0, 6, 0),
                FlatStyle = FlatStyle.Flat,
                BackColor = DarkBackground,
                ForeColor = Color.FromArgb(159, 157, 138),
                TextAlign = ContentAlignment.MiddleCenter
            };
            tab.FlatAppearance.BorderSize = 0;
            tab.FlatAppearance.CheckedBackColor = Color.FromArgb(58, 50, 36);
            tab.FlatAppearance.MouseOverBackColor = Color.FromArgb(47, 44, 36);
            return tab;
        }

        private void ApplyTabLocalization()
        {
            // Guards against being called before BuildSectionLayout has created the tabs.
            if (stashTotalsTab == null) return;
            stashTotalsTab.Text = StashText.Translate("TrackerTotals");
            stashHourlyTab.Text = StashText.Translate("TrackerHourly");
        }

        private void StopSectionAnimation()
        {
            // Calls Finish only when an animation is running, so its completion step runs before
            // anything new begins.
            if (sectionAnimation != null && sectionAnimation.Running) sectionAnimation.Finish();
        }

        /// <summary>
        /// Switches between the totals and hourly pages with a crossfade while the strip highlight
        /// slides from its current bounds to the selected tab. Any running animation is finished
        /// first, so only one canvas exists at a time.
        /// </summary>
        private void AnimateSectionSwitch()
        {
            bool hourly = stashHourlyTab.Checked;
            RectangleF from = stashSectionStrip.Highlight, to = stashSectionStrip.GetSlotBounds(hourly ? stashHourlyTab : stashTotalsTab);
            Control pages = stashTotalsPage.Parent;
            StopSectionAnimation();
            // The first check, test runs and an unchanged section switch at once without motion.
            if (!sectionReady || hourly == sectionWasHourly || testMode && !allowSectionMotionForTest || pages.ClientSize.Width < 1)
            {
                ShowSection(hourly);
                stashSectionStrip.SetHighlight(to);
                return;
            }
            if (sectionAnimation == null) sectionAnimation = new Animator();
            // The crossfade canvas snapshots both pages at the pages' client size and covers them.
            // Amount 0 shows totals and 1 shows hourly, so the fade starts from the page being
            // left.
            sectionCanvas = new CrossfadeView(stashTotalsPage, stashHourlyPage, pages.ClientSize) { Amount = hourly ? 0f : 1f };
            pages.Controls.Add(sectionCanvas);
            sectionCanvas.BringToFront();
            sectionAnimation.Start(p =>
            {
                sectionCanvas.Amount = hourly ? p : 1f - p;
                sectionCanvas.Invalidate();
                // With no previous highlight there is nothing to blend from, so the highlight
                // jumps to the target.
                stashSectionStrip.SetHighlight(from.IsEmpty ? to : Animator.BlendRectangle(from, to, p));
            }, () =>
            {
                // On completion the real page becomes visible before the canvas is removed and
                // disposed, which avoids a blank frame.
                ShowSection(hourly);
                pages.Controls.Remove(sectionCanvas);
                sectionCanvas.Dispose();
                sectionCanvas = null;
            });
        }

        /// <summary>
        /// Records the shown section so a repeated switch to the same page is recognized as
        /// unchanged. The overview is refreshed each time the hourly page is shown.
        /// </summary>
        private void ShowSection(bool hourly)
        {
            sectionWasHourly = hourly;
            stashHourlyPage.Visible = hourly;
            stashTotalsPage.Visible = !hourly;
            if (hourly) RefreshOverview();
        }
    }
}
