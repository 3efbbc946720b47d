/*
 * Runs an end-to-end check of the overlay's unique-item recognition by loading prepared
 * screenshots, building composite frames from them and feeding six frames in turn through
 * testFrame. A fixture PriceBook with known unique items replaces the form's prices, so recognized
 * slots can be matched and priced. After each frame the test polls with WaitUntilAsync and then
 * asserts on activeLayout, slotReadings, the watchers, templatePreview and the HUD, throwing with
 * status text on any mismatch. ValidateUniqueQuantities rechecks stack counts after each
 * recognized frame, and the finally block unchecks watch and clears testFrame even when a check
 * throws.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Vision;

namespace Automation
{
    partial class OverlayForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Expects directory to hold the fixture images; the grid image is read from a sibling
        /// template-check folder reached through "..".
        /// </summary>
        internal async Task RunUniqueGuideTestAsync(string directory)
        {
            // All images load before any form state changes, so a missing file throws here with
            // watch and prices untouched.
            using (Bitmap baseBitmap = new Bitmap(Path.Combine(directory, "image(20261030-155845).png")))
            using (Bitmap overlayBitmap = new Bitmap(Path.Combine(directory, "image(20261030-155859).png")))
            using (Bitmap compositeFrame = new Bitmap(overlayBitmap))
            using (Bitmap headerBitmap = new Bitmap(Path.Combine(directory, "image(20261030-165946).png")))
            using (Bitmap canvasFrame = new Bitmap(overlayBitmap))
            using (Bitmap sourceFrame = new Bitmap(Path.Combine(directory, "image(20261030-155059).png")))
            using (Bitmap gridBitmap = new Bitmap(Path.Combine(directory, "..", "template-check", "fullhd", "image(20261029-144738).png")))
            {
                // canvasFrame starts as a copy of the overlay image; a 631 by 631 block taken at
                // (3,37) in sourceFrame is pasted at (17,162), with source and destination the
                // same size so nothing is scaled.
                using (Graphics graphics = Graphics.FromImage(canvasFrame))
                {
                    graphics.DrawImage(sourceFrame, new Rectangle(17, 162, 631, 631), new Rectangle(3, 37, 631, 631), GraphicsUnit.Pixel);
                }
                // compositeFrame is the overlay with the header image drawn unscaled at (10,78).
                using (Graphics graphics = Graphics.FromImage(compositeFrame))
                {
                    graphics.DrawImageUnscaled(headerBitmap, 10, 78);
                }

                // Prices are fixed so results do not depend on live data: Divine Orb 100, Chaos
                // Orb 10, and the jewel valued at 10.
                PriceBook fixturePrices = new PriceBook();
                fixturePrices.League = "Fixture";
                fixturePrices.PrimaryName = "Divine Orb";
                fixturePrices.SecondaryName = "Chaos Orb";
                prices = fixturePrices;
                prices.Prices["Divine Orb"] = 100m;
                prices.Prices["Chaos Orb"] = 10m;
                MarketItem jewelItem = new MarketItem();
                jewelItem.Category = "UniqueJewels";
                jewelItem.Id = "test-mega";
                jewelItem.Name = "Megalomaniac";
                jewelItem.Value = 10m;
                prices.Items.Add(jewelItem);

                try
                {
                    // The plain overlay frame must be seen as a stash-12 grid with no occupied
                    // slots.
                    testFrame = overlayBitmap;
                    watch.Checked = true;
                    // WaitUntilAsync returns silently on timeout, so the checks after each wait
                    // decide pass or fail.
                    await WaitUntilAsync(IsStash12WatcherActive, 10000);
                    if (activeLayout == null || activeLayout.Name != "stash-12" || !watcher3.Enabled)
                    {
                        throw new Exception("Empty small grid: " + status.Text);
                    }
                    if (slotReadings.Any(IsNotEmpty))
                    {
                        throw new Exception("Empty small false detection");
                    }

                    testFrame = canvasFrame;
                    await WaitUntilAsync(HasStash12FullRow, 10000);
                    if (slotReadings.Count(IsTestJewelEntry) < 5)
                    {
                        throw new Exception("Small unique recognition: " + status.Text);
                    }
                    ValidateUniqueQuantities();
                    // Reading Handle creates the preview's native window if needed; the value is
                    // kept so the stash-24 check can prove the same window survived the layout
                    // switch.
                    IntPtr nativeHandle = templatePreview.Handle;
                    using (Bitmap preview = RenderTemplatePreview())
                    {
                        preview.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "unique-small-guide-test.png"));
                    }

                    testFrame = baseBitmap;
                    await WaitUntilAsync(HasStash24FullRow, 10000);
                    if (activeLayout == null || activeLayout.Name != "stash-24" || templatePreview == null || templatePreview.Handle != nativeHandle || !watcher3.Enabled)
                    {
                        throw new Exception("Quad switch: " + status.Text);
                    }
                    if (slotReadings.Count(IsTestJewelItem) < 3)
                    {
                        // The message lists the row count, how many rows carry an item key, and
                        // every row's status key, to show why fewer than three jewel items
                        // matched.
                        object[] parts = new object[6];
                        parts[0] = "Quad stable identity; rows=";
                        parts[1] = slotReadings.Count;
                        parts[2] = "; priced=";
                        parts[3] = slotReadings.Count(HasItemKey);
                        parts[4] = "; ";
                        parts[5] = string.Join(" | ", slotReadings.Select(BuildStatusKey));
                        throw new Exception(string.Concat(parts));
                    }
                    ValidateUniqueQuantities();
                    // The total label must begin with the translated word for Total followed by "
                    // (".
                    if (!overlayTotal.Text.StartsWith(StashText.Translate("Total") + " ("))
                    {
                        throw new Exception("Unique subtotal");
                    }
                    using (Bitmap preview = RenderTemplatePreview())
                    {
                        preview.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "unique-quad-guide-test.png"));
                    }

                    testFrame = compositeFrame;
                    await WaitUntilAsync(HasStash12FullRowAtTop, 10000);
                    // The area top may drift by at most 2 pixels from 124: a Y of 126 passes, 127
                    // fails.
                    if (activeLayout == null || activeLayout.Name != "stash-12" || Math.Abs(activeLayout.Area.Y - 124) > 2 || !watcher3.Enabled)
                    {
                        throw new Exception("Remove-only grid mistaken for quad: " + status.Text);
                    }
                    if (slotReadings.Count(HasCellWidth) < 10)
                    {
                        throw new Exception("Remove-only empty recognition");
                    }
                    ValidateUniqueQuantities();

                    // Builds a 1920 by 1080 frame with the overlay at the origin and the accessory
                    // image at (17,123).
                    using (Bitmap previewBitmap = new Bitmap(1920, 1080))
                    using (Bitmap ingenuityOverlay = new Bitmap(Path.Combine(directory, "image(20261031-032431).png")))
                    {
                        using (Graphics graphics = Graphics.FromImage(previewBitmap))
                        {
                            graphics.DrawImageUnscaled(overlayBitmap, 0, 0);
                            graphics.DrawImageUnscaled(ingenuityOverlay, 17, 123);
                        }
                        MarketItem ingenuityItem = new MarketItem();
                        ingenuityItem.Category = "UniqueAccessories";
                        ingenuityItem.Id = "fixture-ingenuity";
                        ingenuityItem.Name = "Ingenuity";
                        ingenuityItem.Value = 100m;
                        // Ingenuity is added before the frame is shown so the reading can be
                        // priced as soon as it is recognized.
                        prices.Items.Add(ingenuityItem);
                        testFrame = previewBitmap;
                        await WaitUntilAsync(HasAnySlot, 10000);
                        if (activeLayout == null || activeLayout.Name != "stash-12" || !slotReadings.Any(IsFixtureIngenuity))
                        {
                            throw new Exception("Live native Ingenuity price confirmation");
                        }
                        ValidateUniqueQuantities();
                        // The total HUD must sit exactly at (10,10).
                        if (totalHud == null || totalHud.Left != 10 || totalHud.Top != 10)
                        {
                            throw new Exception("Live left HUD margin");
                        }
                    }

                    testFrame = gridBitmap;
                    // A fixed delay is used here instead of polling, since the expected state is
                    // that the preview and both watchers have shut down.
                    await Task.Delay(800);
                    if (templatePreview != null || watcher2.Enabled || watcher3.Enabled)
                    {
                        throw new Exception("Unique overlay after close");
                    }
                }
                finally
                {
                    watch.Checked = false;
                    testFrame = null;
                }
            }
        }

        /// <summary>
        /// Checks ready at least once, then every 50 ms until it holds or the UTC deadline passes;
        /// a 10000 ms limit allows roughly 200 checks.
        /// </summary>
        private async Task WaitUntilAsync(Func<bool> ready, int milliseconds)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!ready() && DateTime.UtcNow < deadline)
            {
                await Task.Delay(50);
            }
        }

        /// <summary>
        /// The category is the text before the first ':' of ItemKey; a key with no ':' is tested
        /// whole, and readings without a key are skipped.
        /// </summary>
        private void ValidateUniqueQuantities()
        {
            // Uniques never stack, so every slot read as a unique must count exactly one.
            foreach (var reading in slotReadings)
                if (reading.ItemKey != null && MarketData.IsUniqueCategory(reading.ItemKey.Split(':')[0]) && reading.Count != 1L)
                    throw new Exception("Unique quantity " + reading.ItemKey + ": " + reading.Count);
        }

        /// <summary>
        /// Four ints in Left, Top, Right, Bottom order, the field order of the Win32 RECT; a
        /// struct's default sequential layout keeps that order for interop.
        /// </summary>
        private struct NativeRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
