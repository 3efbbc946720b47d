/*
 * Runs a scripted check of the overlay against screenshots loaded from a given directory. Each
 * scene is fed in through the shared testFrame, testHover and testNavigation fields. After a fixed
 * Task.Delay, the code asserts the Enabled state of watcher1 to watcher3, together with
 * activeLayout and templatePreview. Every step starts from the state the previous step left, so
 * the order of scenes matters, and the first failed check throws a plain Exception that ends the
 * run. The finally block unchecks watch and clears the test inputs whatever the outcome.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Automation
{
    internal partial class OverlayForm : Form
    {
        /// <summary>
        /// All three named screenshots must exist in directory; if one is missing, the Bitmap
        /// constructor throws before watch is checked, and finally still runs.
        /// </summary>
        internal async Task ProcessDirectoryAsync(string directory)
        {
            try
            {
                // These bitmaps stay alive for the whole sequence because testFrame is pointed
                // directly at baseFrame and openFrame at several points.
                using (var baseFrame = new Bitmap(Path.Combine(directory, "image(20261029-144738).png")))
                using (var openFrame = new Bitmap(Path.Combine(directory, "image(20261029-144844).png")))
                using (var unknownLayoutFrame = new Bitmap(Path.Combine(directory, "image(20261029-144716).png")))
                {
                    testFrame = baseFrame;
                    // With watch checked and the base frame shown, only watcher1 may be enabled
                    // after 1300 ms.
                    watch.Checked = true;
                    await Task.Delay(1300);
                    if (!watcher1.Enabled || watcher2.Enabled || watcher3.Enabled)
                        throw new Exception("Closed stash gating");

                    testFrame = openFrame;
                    await Task.Delay(3500);
                    // Within 3500 ms the open frame must enable watcher2 and watcher3, select the
                    // layout named Sanctum, show templatePreview and yield at least one slot
                    // reading.
                    if (watcher1.Enabled || !watcher2.Enabled || !watcher3.Enabled || activeLayout == null || activeLayout.Name != "Sanctum" || templatePreview == null || !templatePreview.Visible || slotReadings.Count == 0)
                        throw new Exception("Positive pipeline: " + status.Text + "; slots=" + slotReadings.Count);

                    // The preview instance and its Handle are kept so the check after 1200 ms of
                    // unchanged input can tell whether the window was reused or recreated.
                    var guideWindow = templatePreview;
                    var guideHandle = guideWindow.Handle;
                    await Task.Delay(1200);
                    if (templatePreview != guideWindow || templatePreview.Handle != guideHandle || !templatePreview.Visible)
                        throw new Exception("Steady polling recreated guide");

                    // Copy of the open frame with a black, gold-bordered 550x470 box at (50,210).
                    // With testHover set, the same guide must stay visible while watcher3 is off
                    // and the layout stays Sanctum.
                    using (var tooltipFrame = new Bitmap(openFrame))
                    {
                        using (var g = Graphics.FromImage(tooltipFrame))
                        {
                            g.FillRectangle(Brushes.Black, 50, 210, 550, 470);
                            g.DrawRectangle(Pens.Gold, 50, 210, 550, 470);
                        }
                        testHover = true;
                        testFrame = tooltipFrame;
                        await Task.Delay(900);
                        if (templatePreview != guideWindow || !templatePreview.Visible || watcher3.Enabled || activeLayout.Name != "Sanctum")
                            throw new Exception("Tooltip must retain guide and suspend OCR: " + status.Text);

                        // Clearing hover while the box is still drawn must keep the guide and keep
                        // watcher3 off.
                        testHover = false;
                        await Task.Delay(900);
                        if (templatePreview != guideWindow || !templatePreview.Visible || watcher3.Enabled)
                            throw new Exception("Context moved off slot must retain guide");

                        // Restoring the clean open frame must re-enable watcher3 within 1100 ms
                        // without replacing the guide.
                        testFrame = openFrame;
                        await Task.Delay(1100);
                        if (!watcher3.Enabled || templatePreview != guideWindow)
                            throw new Exception("Tooltip recovery");
                    }

                    // Base frame with hover on and testNavigation false: within 650 ms the preview
                    // must be null and watcher2 and watcher3 off.
                    testHover = true;
                    testNavigation = false;
                    testFrame = baseFrame;
                    await Task.Delay(650);
                    if (templatePreview != null || watcher2.Enabled || watcher3.Enabled)
                        throw new Exception("Closed stash retained guide without navigation input");

                    // Back to the open frame without hover; the 2000 ms wait lets a new preview
                    // appear.
                    testHover = false;
                    testFrame = openFrame;
                    await Task.Delay(2000);
                    if (templatePreview == null || !templatePreview.Visible)
                        throw new Exception("Reopen after hover-close");

                    guideWindow = templatePreview;
                    guideHandle = guideWindow.Handle;
                    using (var template01Frame = new Bitmap(openFrame))
                    using (var template01Image = new Bitmap(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates", "template-01.png")))
                    {
                        // The template is drawn scaled into the 636x640 rectangle at (14,121), the
                        // same target used for the rune frames below.
                        using (var g = Graphics.FromImage(template01Frame))
                            g.DrawImage(template01Image, new Rectangle(14, 121, 636, 640));
                        testFrame = template01Frame;
                        await Task.Delay(3000);
                        // Within 3000 ms the layout must become template-01 with watcher3 on, and
                        // the preview must still be the recorded window and handle.
                        if (activeLayout == null || activeLayout.Name != "template-01" || !watcher3.Enabled || templatePreview == null || !templatePreview.Visible)
                            throw new Exception("Automatic layout replacement: " + status.Text);
                        if (templatePreview != guideWindow || templatePreview.Handle != guideHandle)
                            throw new Exception("Tab replacement recreated guide window");
                    }

                    using (var runeFrame = new Bitmap(openFrame))
                    using (var template13Image = new Bitmap(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates", "template-13.png")))
                    using (var template14Image = new Bitmap(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates", "template-14.png")))
                    {
                        using (var g = Graphics.FromImage(runeFrame))
                            g.DrawImage(template13Image, new Rectangle(14, 121, 636, 640));
                        testFrame = runeFrame;
                        testHover = true;
                        await Task.Delay(800);
                        if (activeLayout == null || activeLayout.Name != "template-13")
                            throw new Exception("Runes initial switch");

                        // template-14 is drawn over the same runeFrame in place, so testFrame
                        // already shows the new content without reassignment; hover stays on to
                        // prove the switch still happens under hover.
                        using (var g = Graphics.FromImage(runeFrame))
                            g.DrawImage(template14Image, new Rectangle(14, 121, 636, 640));
                        await Task.Delay(800);
                        if (activeLayout == null || activeLayout.Name != "template-14")
                            throw new Exception("Internal rune switch stuck under hover: " + status.Text);
                        testHover = false;
                    }

                    using (var unknownFrame = new Bitmap(unknownLayoutFrame))
                    {
                        // Covers most of the unknown-layout copy with magenta. With hover on and
                        // navigation off, the preview must be gone, watcher3 off and
                        // watchState.CountsEnabled false after 1800 ms.
                        using (var g = Graphics.FromImage(unknownFrame))
                            g.FillRectangle(Brushes.Magenta, 12, 120, 640, 700);
                        testHover = true;
                        testNavigation = false;
                        testFrame = unknownFrame;
                        await Task.Delay(1800);
                        if (templatePreview != null || watcher3.Enabled || watchState.CountsEnabled)
                            throw new Exception("Unknown layout retained overlay");
                    }

                    // This step has no check; it gives the open frame 1800 ms to rebuild the guide
                    // that the context scene below relies on.
                    testHover = false;
                    testFrame = openFrame;
                    await Task.Delay(1800);

                    using (var contextFrame = new Bitmap(openFrame))
                    {
                        // Borderless black box under hover must keep the guide.
                        using (var g = Graphics.FromImage(contextFrame))
                            g.FillRectangle(Brushes.Black, 50, 210, 550, 470);
                        testHover = true;
                        testFrame = contextFrame;
                        await Task.Delay(500);
                        if (templatePreview == null || !templatePreview.Visible)
                            throw new Exception("Context setup lost guide");

                        // Switching straight to the base frame with navigation off must drop the
                        // guide within 650 ms.
                        testFrame = baseFrame;
                        testNavigation = false;
                        await Task.Delay(650);
                        if (templatePreview != null || watcher2.Enabled || watcher3.Enabled)
                            throw new Exception("Closing directly from context retained guide");
                    }

                    testHover = false;
                    // Final step: without hover on the base frame, only watcher1 may be enabled
                    // after 1500 ms.
                    testFrame = baseFrame;
                    await Task.Delay(1500);
                    if (!watcher1.Enabled || watcher2.Enabled || watcher3.Enabled)
                        throw new Exception("Closed stash did not return to watcher 1");
                }
            }
            finally
            {
                // Runs after success or after any throw, leaving watch unchecked and the frame and
                // hover inputs cleared.
                watch.Checked = false;
                testFrame = null;
                testHover = false;
            }
        }

        private async Task WaitUntilAsync(Func<bool> ready, string message)
        {
            // Delegates to the other WaitUntilAsync overload, passing 7500. It then evaluates
            // ready once more and throws with message and the current status.Text if that result
            // is still false.
            await WaitUntilAsync(ready, 7500);
            if (!ready())
                throw new Exception("Background profit: " + message + " (" + status.Text + ")");
        }
    }
}
