/*
 * Restores saved settings, runs the settings dialog and scans the game for tablet tooltips.
 * SaveStateAsync reads the saved league and valuation, shows cached prices, fetches the league
 * list and starts a refresh. ShowSettingsAsync lets the user pick a league and a valuation
 * currency, saves both and forces a refresh only when the league changed. ScanTablet captures the
 * game frame, reads a tooltip on a worker thread, keeps a short list of recent readings and passes
 * a new one to ShowTablet. ShowTablet draws tier letters and a grade badge into separate layer
 * windows, and OnTabletBadgeTick redraws that badge to animate it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Vision;
using Widgets;

namespace Automation
{
    internal partial class OverlayForm : Form
    {
        private async Task SaveStateAsync()
        {
            settingsButton.Enabled = false;
            refreshButton.Enabled = false;
            // This league is used when the settings file is missing or unreadable, or has an empty
            // first line (ReadAllLines then throws and the catch keeps it).
            string saved = "Forbidden Rites";
            try
            {
                // The file's first line is the league name; an optional second line is the
                // valuation, which is kept only if it is one of the four known names.
                if (File.Exists(SettingsPath)) saved = File.ReadAllLines(SettingsPath)[0].Trim();
                string[] parts = File.Exists(SettingsPath) ? File.ReadAllLines(SettingsPath) : new string[0];
                if (parts.Length > 1 && Array.IndexOf(new[] { "Divine", "Exalted", "Chaos", "Adaptive" }, parts[1]) >= 0) valuation = parts[1];
            }
            catch { }
            try
            {
                // Cached prices for the saved league show before the league list arrives, and only
                // when nothing is loaded yet; passing the current requestVersion keeps the import
                // from counting as stale.
                if (prices == null) await ImportAsync(saved, requestVersion);
                if (closing) return;
                leagues = await MarketData.GetLeaguesAsync();
                if (closing) return;
                // league stays null when the saved name is not in the fetched list, and the
                // finally block then leaves the refresh button disabled.
                league = leagues.Find(x => x.Name == saved);
                if (league == null)
                {
                    SetPriceStatus("LeagueUnavailable");
                    return;
                }
                await RefreshAsync(false);
            }
            catch
            {
                // An exception from the league fetch ends here and reports the list as
                // unavailable.
                if (!closing) SetPriceStatus("LeaguesUnavailable");
            }
            finally
            {
                if (!closing)
                {
                    settingsButton.Enabled = true;
                    refreshButton.Enabled = league != null;
                }
            }
        }
        private async Task ShowSettingsAsync()
        {
            // The dialog is refused while a refresh is running.
            if (loading) return;
            // With no leagues yet, the list is fetched first; if it is still empty, no dialog
            // opens.
            if (leagues.Count == 0)
            {
                await SaveStateAsync();
                if (leagues.Count == 0) return;
            }
            Form dialog = new Form
            {
                Text = "Настройки — лига poe.ninja",
                BackColor = DarkBackground,
                ForeColor = Gold,
                Font = Font,
                Size = new Size(490, 310),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                MaximizeBox = false
            };
            bool unchanged;
            try
            {
                RoundedComboBox combo = new RoundedComboBox
                {
                    Left = 20,
                    Top = 58,
                    Width = 430,
                    DropDownStyle = ComboBoxStyle.DropDownList
                };
                foreach (League value in leagues) combo.Items.Add(value);
                // If the current league is null or not in the list, the first league is
                // preselected.
                combo.SelectedItem = league;
                if (combo.SelectedIndex < 0) combo.SelectedIndex = 0;
                dialog.Controls.Add(new Label
                {
                    Left = 20,
                    Top = 18,
                    Width = 430,
                    Height = 36,
                    Text = "Лига в оценщике соответствует лиге на poe.ninja."
                });
                dialog.Controls.Add(combo);
                RoundedComboBox mode = new RoundedComboBox
                {
                    Left = 20,
                    Top = 140,
                    Width = 430,
                    DropDownStyle = ComboBoxStyle.DropDownList
                };
                mode.Items.AddRange(new object[] { "Divine", "Exalted", "Chaos", "Adaptive" });
                mode.SelectedItem = valuation;
                dialog.Controls.Add(new Label { Left = 20, Top = 108, Width = 430, Text = "Валюта оценки" });
                dialog.Controls.Add(mode);
                Button apply = CreateButton("Применить", delegate { dialog.DialogResult = DialogResult.OK; });
                apply.Location = new Point(20, 190);
                dialog.Controls.Add(apply);
                dialog.AcceptButton = apply;
                // Closing without Apply changes nothing; the finally block still disposes the
                // dialog.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                League selected = (League)combo.SelectedItem;
                // The valuation takes effect at once: totals and the template preview are
                // recomputed before any price reload.
                valuation = Convert.ToString(mode.SelectedItem);
                UpdateTotals();
                RefreshTemplatePreview();
                // unchanged is true only when a league was already chosen and the selection has
                // the same name. When it differs, bumping requestVersion makes a refresh still
                // running for the old league discard its result.
                unchanged = league != null && selected.Name == league.Name;
                league = selected;
                if (!unchanged)
                {
                    requestVersion++;
                    ResetPrices();
                }
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
                    // The file is written in the same two-line layout that SaveStateAsync reads.
                    File.WriteAllLines(SettingsPath, new[] { league.Name, valuation });
                }
                catch (Exception ex)
                {
                    // A write failure is only shown in the status text; the new choice still holds
                    // for this session.
                    status.Text = "Не удалось сохранить настройки: " + ex.Message;
                }
            }
            finally
            {
                if (dialog != null) ((IDisposable)dialog).Dispose();
            }
            // Only a league change reloads prices, and force makes sure the freshness check does
            // not skip the download.
            if (!unchanged) await RefreshAsync(true);
        }

        /// <summary>
        /// Looks for a tablet tooltip while none is shown: at most every 500 ms while the pointer
        /// rests, at once when it moves. One read runs at a time, off the UI thread.
        /// </summary>
        private async void ScanTablet()
        {
            Point pointer = Cursor.Position;
            // tabletReading is set before the await and cleared in finally, so reads never
            // overlap; the 500 ms throttle applies only while the pointer stays put.
            if (tabletReading || pointer == tabletPointer && DateTime.UtcNow < nextTabletScan) return;
            Bitmap frame = CaptureGameFrame(out Rectangle bounds, TabletIdleInterval);
            // No next-scan time is set when capture fails, so the next call tries again at once.
            if (frame == null) return;
            tabletReading = true;
            tabletPointer = pointer;
            nextTabletScan = DateTime.UtcNow.AddMilliseconds(500);
            // The generation is captured so that a reading started before tracking changed is
            // discarded.
            int generation = tabletGeneration;
            // User settings load once and are then reused from ritualGameOptions.
            OverlaySettings options = ritualGameOptions ?? (ritualGameOptions = OverlaySettings.LoadUserSettings());
            // A tooltip language other than "auto" overrides the game's language setting.
            string language = ritualTooltipLanguage != "auto" ? ritualTooltipLanguage : options.Language;
            // The recent readings are copied to an array for the worker thread, so the UI thread
            // can change the list during the read.
            TabletReader.TabletReading[] cache = tabletScanCache.ToArray();
            try
            {
                // For a 1440-pixel-high client and a popup scale of 1.0, the scale passed is 1440
                // / 1080 = 1.33.
                TabletReader.TabletReading reading = await Task.Run(() =>
                {
                    // The reader is created on first use, on the worker thread, from the
                    // application's base directory.
                    if (tabletReader == null) tabletReader = new TabletReader(AppDomain.CurrentDomain.BaseDirectory);
                    // Tooltips scale with the client height (1080 p is 1) and the game's popup scale.
                    return tabletReader.ReadAsync(frame, language, bounds.Height / 1080d * options.PopupScale, cache);
                });
                // The result is dropped if the form is closing, tracking has stopped or changed
                // generation, or a tablet is already shown.
                if (reading == null || closing || !tabletTracking || generation != tabletGeneration || shownTablet != null) return;
                // The list holds up to 8 readings, newest first. A reading with identical pixels
                // replaces its old entry instead of adding a duplicate, and a ninth distinct
                // reading pushes out the oldest.
                tabletScanCache.RemoveAll(known => known.Pixels.SamePixels(reading.Pixels));
                tabletScanCache.Insert(0, reading);
                if (tabletScanCache.Count > 8) tabletScanCache.RemoveAt(8);
                ShowTablet(reading, bounds);
            }
            catch (Exception ex)
            {
                ToolLog.LogError("tablet", ex, new object[0]);
            }
            finally
            {
                // The frame is disposed on every path; the worker task has finished by then.
                frame.Dispose();
                tabletReading = false;
            }
        }

        /// <summary>
        /// Tier letters go right of each tiered row; the grade badge sits in the header.
        /// </summary>
        private void ShowTablet(TabletReader.TabletReading reading, Rectangle client)
        {
            List<TabletReader.TextBlock> tiered = reading.Rows.Where(HasTier).ToList();
            // A reading with neither a grade nor tiered rows shows nothing, so shownTablet stays
            // null and later scans can still show a tablet.
            if (reading.Grade == null && tiered.Count == 0) return;
            if (tiered.Count > 0)
            {
                // The letter column is 36 px wide at scale 1, scaled by the header's scale.
                int width = HeaderLocator.ScaleValue(36, reading.Header.Scale);
                // The column starts at the rightmost tiered row's right edge and spans the body
                // height in client coordinates. Each letter is drawn at its row's height relative
                // to the column top, sized to 90% of the row.
                Rectangle area = Rectangle.FromLTRB(tiered.Max(row => row.Area.Right), reading.Body.Top, tiered.Max(row => row.Area.Right) + width, reading.Body.Bottom);
                using (Bitmap image = new Bitmap(area.Width, area.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb))
                {
                    using (Graphics graphics = Graphics.FromImage(image))
                    using (FontFamily family = new FontFamily("Segoe UI"))
                    {
                        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        foreach (TabletReader.TextBlock row in tiered)
                            using (Brush brush = new SolidBrush(BadgeRenderer.GradeColor(row.Tier)))
                                BadgeRenderer.DrawLabel(graphics, family, row.Tier, brush, new Rectangle(0, row.Area.Top - area.Top, width, row.Area.Height), row.Area.Height * 0.9f);
                    }
                    // Offsetting by the client origin turns client coordinates into screen
                    // coordinates.
                    area.Offset(client.Location);
                    // tabletOverlay is null when the layer cannot be kept out of captures.
                    tabletOverlay = OpenTabletLayer(image, area);
                }
            }
            if (reading.Grade != null)
            {
                Rectangle badge = BadgeRenderer.ComputeBadgeBounds(reading.Header);
                using (Bitmap image = BadgeRenderer.RenderBadge(reading.Grade, badge.Size, 0f))
                {
                    badge.Offset(client.Location);
                    tabletGradeOverlay = OpenTabletLayer(image, badge);
                }
                // The timer drives OnTabletBadgeTick to animate the badge.
                tabletBadgeTimer.Start();
            }
            // Once shownTablet is set, ScanTablet drops new readings, and the tablet timer
            // switches to the interval used while a tablet is visible.
            shownTablet = reading;
            shownTabletBounds = client;
            tabletTimer.Interval = TabletVisibleInterval;
        }

        private global::Widgets.OverlayForm OpenTabletLayer(Bitmap image, Rectangle screen)
        {
            var layer = new global::Widgets.OverlayForm(image, true);
            layer.MoveTo(screen);
            // A layer that cannot be kept out of captures is never shown.
            if (!ApplyWindowAffinity(layer.Handle)) { layer.Dispose(); return null; }
            layer.Show();
            return layer;
        }

        private void OnTabletBadgeTick(object sender, EventArgs e)
        {
            // Ticks do nothing when no badge layer or tablet is shown. The shimmer phase is the
            // UTC time of day in milliseconds, modulo 2400, scaled to 0..1; 3600 ms gives 1200 /
            // 2400 = 0.5.
            if (tabletGradeOverlay == null || shownTablet == null) return;
            // One shimmer wave every 2.4 s.
            using (Bitmap image = BadgeRenderer.RenderBadge(shownTablet.Grade, BadgeRenderer.ComputeBadgeBounds(shownTablet.Header).Size, (float)(DateTime.UtcNow.TimeOfDay.TotalMilliseconds % 2400 / 2400)))
                tabletGradeOverlay.ReplaceImage(image);
        }
    }
}
