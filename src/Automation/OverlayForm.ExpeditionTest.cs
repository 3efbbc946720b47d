/*
 * Runs an end-to-end self-test of the expedition price overlay and loads market item icons in the
 * background. The test hands ScanExpeditionAsync one screenshot or blank bitmap at a time through
 * the shared testFrame field and checks overlay visibility, read counts, geometry and timing after
 * each scan. The icon loader limits work with imageGate, skips keys that are already pending, and
 * backs off failed keys through imageRetryAfter. The small nested classes each hold captured
 * values, such as a candidate reading or a cell, so that their methods can be passed as predicates
 * to Any or run as delegates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Vision;
using Widgets;

namespace Automation
{
    internal partial class OverlayForm : Form
    {
        /// <summary>
        /// Each failed check throws an Exception whose message names the broken expectation.
        /// Results go to output as PNG previews and expedition-latency.txt, and the named PNG files
        /// must exist under screenshots.
        /// </summary>
        internal async Task RunExpeditionTestAsync(string screenshots, string output)
        {
            Directory.CreateDirectory(output);
            // Every listed currency gets Value 100, so any item the scan recognises has a price to
            // draw.
            PriceBook priceBook = new PriceBook();
            priceBook.League = IntegratedLeagueName;
            priceBook.Prices["Divine Orb"] = 100m;
            priceBook.Prices["Chaos Orb"] = 5m;
            foreach (string name in new string[] { "Aldur's Legacy", "Medved's Boon", "Uhtred's Boon", "Vorana's Boon", "Olroth's Boon", "Divine Orb" })
            {
                priceBook.Items.Add(new MarketItem { Category = "Currency", Name = name, Value = 100m });
            }

            // These are shared form fields that the scans read; the finally block clears prices
            // again even when a check throws.
            prices = priceBook;
            valuation = "Divine";
            testFrame = new Bitmap(Path.Combine(screenshots, "expedition-fhd-02.png"));
            try
            {
                SetExpeditionTracking(true);
                // With the timer stopped, only the explicit scans below run, so the
                // ExpeditionReads counts compare exactly.
                expeditionTimer.Stop();
                Stopwatch timer = Stopwatch.StartNew();
                await ScanExpeditionAsync();
                long firstOpenMs = timer.ElapsedMilliseconds;
                // A second scan of the same frame must not raise ExpeditionReads; an identical
                // scene is expected to be answered from cache.
                int reads = ExpeditionReads;
                timer.Restart();
                await ScanExpeditionAsync();
                if (ExpeditionReads != reads)
                {
                    throw new Exception("Unchanged scene was read again");
                }

                long cachedTickMs = timer.ElapsedMilliseconds;
                if (expeditionOverlay == null || !expeditionOverlay.Visible)
                {
                    throw new Exception("Expedition overlay missing: " + status.Text);
                }

                // The overlay must sit at least 540 px from the left and 140 px from the top of
                // the screen.
                if (expeditionOverlay.Bounds.Left < 540 || expeditionOverlay.Bounds.Top < 140)
                {
                    throw new Exception("Expedition overlay position");
                }

                expeditionOverlay.SaveImage(Path.Combine(output, "expedition-price-preview.png"));
                testFrame.Dispose();
                // A blank 1920x1080 frame stands for a closed panel, and the next scan must remove
                // the overlay.
                testFrame = new Bitmap(1920, 1080);
                timer.Restart();
                await ScanExpeditionAsync();
                long closeMs = timer.ElapsedMilliseconds;
                if (expeditionOverlay != null)
                {
                    throw new Exception("Fast close retained prices");
                }

                // Reopening on the same screenshot must show the overlay again without raising
                // ExpeditionReads, so the scene cache has to survive the close.
                int readsBeforeReopen = ExpeditionReads;
                testFrame.Dispose();
                testFrame = new Bitmap(Path.Combine(screenshots, "expedition-fhd-02.png"));
                timer.Restart();
                await ScanExpeditionAsync();
                long reopenMs = timer.ElapsedMilliseconds;
                if (expeditionOverlay == null || ExpeditionReads != readsBeforeReopen)
                {
                    throw new Exception("Reopen missed scene cache: reads=" + ExpeditionReads + " expected=" + readsBeforeReopen + " shown=" + (expeditionOverlay != null));
                }

                File.WriteAllText(Path.Combine(output, "expedition-latency.txt"), "first_open_ms=" + firstOpenMs + " cached_tick_ms=" + cachedTickMs + " close_ms=" + closeMs + " reopen_ms=" + reopenMs + " timer_ms=" + expeditionTimer.Interval);
                // Bumping the generation must drop the overlay at once, before any further scan.
                BumpExpeditionGeneration();
                if (expeditionOverlay != null)
                {
                    throw new Exception("Old expedition currency retained");
                }

                // The valuation currency changes here, and the test runs two scans before it
                // expects the overlay back.
                valuation = "Chaos";
                await ScanExpeditionAsync();
                await ScanExpeditionAsync();
                if (expeditionOverlay == null)
                {
                    throw new Exception("Updated expedition currency missing");
                }

                testFrame.Dispose();
                testFrame = new Bitmap(Path.Combine(screenshots, "expedition-native-10.png"));
                // The native 4K frame and its currency names are set up after the generation bump
                // and before the scans that must price them.
                BumpExpeditionGeneration();
                foreach (string name in new string[] { "Perfect Orb of Transmutation", "Perfect Orb of Augmentation", "Sovereign Alloy", "Perfect Chaos Orb", "Perfect Exalted Orb", "Chaos Orb" })
                {
                    priceBook.Items.Add(new MarketItem { Category = "Currency", Name = name, Value = 100m });
                }

                await ScanExpeditionAsync();
                await ScanExpeditionAsync();
                if (expeditionOverlay == null)
                {
                    throw new Exception("Native 4K expedition overlay missing: " + status.Text);
                }

                string previewPath = Path.Combine(output, "expedition-4k-price-preview.png");
                expeditionOverlay.SaveImage(previewPath);
                // The saved preview is reloaded to check its real pixel size: it must be at least
                // 300x1000, and the window rect from GetWindowRect must match it exactly.
                using (Bitmap preview = new Bitmap(previewPath))
                {
                    if (preview.Width < 300 || preview.Height < 1000)
                    {
                        throw new Exception("4K price surface has wrong scale");
                    }

                    NativeRect rect;
                    if (!GetWindowRect(expeditionOverlay.Handle, out rect) || rect.Right - rect.Left != preview.Width || rect.Bottom - rect.Top != preview.Height)
                    {
                        throw new Exception("First native price frame was resized");
                    }
                }

                foreach (string name in new string[] { "The Greatwolf's Rune of Willpower", "The Greatwolf's Rune of Claws", "Void Flux" })
                {
                    // Void Flux is filed under "Expedition" and both runes under "Runes".
                    priceBook.Items.Add(new MarketItem { Category = name == "Void Flux" ? "Expedition" : "Runes", Name = name, Value = 100m });
                }

                foreach (string file in new string[] { "expedition-ru-13.png", "expedition-ru-14.png" })
                {
                    testFrame.Dispose();
                    testFrame = new Bitmap(Path.Combine(screenshots, file));
                    BumpExpeditionGeneration();
                    await ScanExpeditionAsync();
                    await ScanExpeditionAsync();
                    if (expeditionOverlay == null)
                    {
                        throw new Exception("Russian expedition overlay missing: " + file);
                    }
                }

                testFrame.Dispose();
                testFrame = new Bitmap(Path.Combine(screenshots, "expedition-native-03.png"));
                BumpExpeditionGeneration();
                // This task is left running, not awaited, and expeditionBusy must already be true
                // when the call returns.
                Task pendingScan = ScanExpeditionAsync();
                if (!expeditionBusy)
                {
                    throw new Exception("Pending OCR test did not start");
                }

                testFrame.Dispose();
                // While that scan is still pending, a blank 2560x1440 frame must close the overlay
                // without waiting for it. After it finishes, its late result must not bring the
                // overlay back.
                testFrame = new Bitmap(2560, 1440);
                timer.Restart();
                await ScanExpeditionAsync();
                long closeDuringOcrMs = timer.ElapsedMilliseconds;
                if (expeditionOverlay != null)
                {
                    throw new Exception("Pending OCR blocked close");
                }

                await pendingScan;
                if (expeditionOverlay != null)
                {
                    throw new Exception("Stale OCR result reappeared");
                }

                File.AppendAllText(Path.Combine(output, "expedition-latency.txt"), " close_during_ocr_ms=" + closeDuringOcrMs);
                // The blank bitmap is sized from the current frame and copied into a fresh
                // testFrame. The using block then disposes the temporary.
                using (Bitmap blank = new Bitmap(testFrame.Width, testFrame.Height))
                {
                    testFrame.Dispose();
                    testFrame = new Bitmap(blank);
                }

                await ScanExpeditionAsync();
                if (expeditionOverlay != null)
                {
                    throw new Exception("Closed panel retained prices");
                }

                // Turning tracking off must also disable expeditionTimer.
                SetExpeditionTracking(false);
                if (expeditionTimer.Enabled)
                {
                    throw new Exception("Expedition stop");
                }
            }
            finally
            {
                // This cleanup runs on success or failure: it stops tracking, disposes the last
                // frame and clears prices. It does not reset valuation.
                SetExpeditionTracking(false);
                if (testFrame != null)
                {
                    testFrame.Dispose();
                    testFrame = null;
                }

                prices = null;
            }
        }

        /// <summary>
        /// The method returns at once while closing, while the key is inside its retry window, or
        /// when pendingImages.Add returns false because the key is already in flight. Work then
        /// waits for a slot on imageGate.
        /// </summary>
        private async void LoadMarketImage(string key)
        {
            DateTime retryAt;
            if (closing || (imageRetryAfter.TryGetValue(key, out retryAt) && DateTime.UtcNow < retryAt) || !pendingImages.Add(key))
            {
                return;
            }

            await imageGate.WaitAsync();
            try
            {
                try
                {
                    ImageBytes imageBytes = new ImageBytes();
                    // && binds tighter than ||, so this returns when closing, or when the key is
                    // neither wanted nor pinned. It re-checks after the semaphore wait because
                    // interest may have gone. Every return inside try still passes through the
                    // finally below.
                    if (closing || !wantedImages.Contains(key) && !pinnedMarketImages.Contains(key))
                    {
                        return;
                    }

                    // An injected marketImageLoader, when set, replaces the network download.
                    imageBytes.data = await (marketImageLoader == null ? MarketData.DownloadImageAsync(key) : marketImageLoader(key));
                    // Downloads over 2,000,000 bytes are dropped without adding a retry entry.
                    if (closing || IsDisposed || imageBytes.data.Length > 2000000)
                    {
                        return;
                    }

                    // Decoding runs on the thread pool. If the form began closing or was disposed
                    // meanwhile, the bitmap is disposed here instead of stored.
                    Bitmap bitmap = await Task.Run<Bitmap>(imageBytes.Decode);
                    if (closing || IsDisposed)
                    {
                        bitmap.Dispose();
                        return;
                    }

                    StoreImage(key, bitmap);
                    imageRetryAfter.Remove(key);
                    // A successful load clears the key's backoff and repaints grid column 4 so the
                    // icon appears.
                    grid.InvalidateColumn(4);
                }
                catch
                {
                    if (!closing)
                    {
                        // Any failure blocks the key for 30 seconds. If the map then holds more
                        // than 512 keys, the excess is removed from the front of its enumeration
                        // order. For example, 515 entries lose 3 keys, leaving 512.
                        imageRetryAfter[key] = DateTime.UtcNow.AddSeconds(30.0);
                        if (imageRetryAfter.Count > 512)
                        {
                            string[] array = imageRetryAfter.Keys.Take(imageRetryAfter.Count - 512).ToArray();
                            foreach (string item in array)
                            {
                                imageRetryAfter.Remove(item);
                            }
                        }
                    }
                }
            }
            finally
            {
                // The key is released, the semaphore slot returned, and ScheduleImageWork called
                // on every path, including early returns and failures.
                pendingImages.Remove(key);
                imageGate.Release();
                ScheduleImageWork();
            }
        }

        /// <summary>
        /// Holds one frame's inputs and recognition results. LoadUniqueItems must fill unique
        /// before OverlapsUniqueOrIgnored is called, and GemLoader must fill gems before
        /// OverlapsGems is called.
        /// </summary>
        private sealed class ItemCollector
        {
            public List<ItemReading> gems;
            public List<ItemReading> unique;
            public OverlayForm form;
            public Bitmap frame;
            public LayoutMatch layout;
            public Size reference;
            public List<MarketItem> market;

            public void LoadUniqueItems()
            {
                unique = form.uniqueReader.Recognise(frame, layout, reference, market, default(CancellationToken));
            }

            public bool OverlapsUniqueOrIgnored(ItemReading reading)
            {
                ItemOverlapFilter filter = new ItemOverlapFilter();
                filter.collector = this;
                filter.candidate = reading;
                // A reading is excluded if its cell touches any ignored base cell from
                // uniqueReader, or if a recognised unique item overlaps it.
                return form.uniqueReader.IgnoredBaseCells.Any(filter.IntersectsCandidate) || unique.Any(filter.OverlapsCandidate);
            }

            public bool OverlapsGems(ItemReading reading)
            {
                GemOverlapFilter filter = new GemOverlapFilter();
                filter.collector = this;
                filter.candidate = reading;
                // A reading with a zero-width cell never counts as overlapping a gem.
                return filter.candidate.SourceCell.Width > 0 && gems.Any(filter.OverlapsItem);
            }

            private sealed class ItemOverlapFilter
            {
                public ItemCollector collector;
                public ItemReading candidate;

                public bool IntersectsCandidate(Rectangle rectangle)
                {
                    return rectangle.IntersectsWith(candidate.SourceCell);
                }

                public bool OverlapsCandidate(ItemReading item)
                {
                    // The unique item must have a cell and a key and must intersect the candidate.
                    // A keyless candidate always loses. A keyed candidate loses only when the
                    // unique cell is more than 1.5 times wider: against a 40 px candidate, a 70 px
                    // unique cell wins (70 > 60) and a 55 px one does not.
                    return item.SourceCell.Width > 0 && item.ItemKey != null && item.SourceCell.IntersectsWith(candidate.SourceCell) && (candidate.ItemKey == null || item.SourceCell.Width > candidate.SourceCell.Width * 1.5);
                }
            }

            private sealed class GemOverlapFilter
            {
                public ItemCollector collector;
                public ItemReading candidate;

                public bool OverlapsItem(ItemReading item)
                {
                    return item.SourceCell.IntersectsWith(candidate.SourceCell);
                }
            }
        }

        private sealed class GemLoader
        {
            public ItemCollector collection;
            public System.Drawing.Bitmap gemFrame;
            public void LoadGems()
            {
                // The gems are scanned from gemFrame, which may be a different bitmap from
                // collection.frame, using the collection's layout and reference size.
                collection.gems = collection.form.gemReader.ScanGrid(gemFrame, collection.layout, collection.reference);
            }
        }

        private sealed class CellIntersectionFilter
        {
            public Rectangle cell3;
            public bool OverlapsCell(ItemReading reading)
            {
                // Readings without a cell (width 0) are never treated as covering cell3. Plain
                // rectangles in IntersectsCell get no such width check.
                return reading.SourceCell.Width > 0 && reading.SourceCell.IntersectsWith(cell3);
            }

            public bool IntersectsCell(Rectangle rectangle)
            {
                return rectangle.IntersectsWith(cell3);
            }
        }

        private sealed class ImageBytes
        {
            public byte[] data;

            /// <summary>
            /// LoadMarketImage calls this through Task.Run, so the icon decode stays off the UI
            /// thread.
            /// </summary>
            public Bitmap Decode() => OverlayForm.DecodeIcon(data);
        }

        private sealed class SlotMatchFilter
        {
            public SlotMap.SlotEntry slot;

            public bool MatchesSlot(MarketItem item)
            {
                // Both name and category must match, so an item with the slot's name in another
                // category is not taken.
                return item.Name == slot.Name && item.Category == slot.category;
            }
        }

        private sealed class RitualLabelChecker
        {
            public Rectangle cell;

            public OverlayForm form;

            /// <summary>
            /// A null expected means nothing may be drawn, so the first non-transparent pixel
            /// fails. Otherwise every visible pixel must lie inside cell. Pixels whose RGB equals
            /// expected exactly are counted, with alpha ignored. If none match, for instance when
            /// every drawn pixel is blended, the check throws.
            /// </summary>
            public void CheckLabelColor(Color? expected)
            {
                using (Bitmap bitmap = form.RenderTemplatePreview())
                {
                    int num = 0;
                    for (int i = 0; i < bitmap.Height; i++)
                    {
                        for (int j = 0; j < bitmap.Width; j++)
                        {
                            Color pixel = bitmap.GetPixel(j, i);
                            if (pixel.A == 0)
                            {
                                continue;
                            }

                            if (!expected.HasValue)
                            {
                                throw new Exception("Unconfirmed price drew a placeholder");
                            }

                            if (!cell.Contains(j, i))
                            {
                                throw new Exception("Ritual label outside cell");
                            }

                            if (pixel.R == expected.Value.R && pixel.G == expected.Value.G && pixel.B == expected.Value.B)
                            {
                                num++;
                            }
                        }
                    }

                    if (expected.HasValue && num == 0)
                    {
                        throw new Exception($"Ritual label color missing: {expected}");
                    }
                }
            }
        }
    }
}
