/*
 * Checks that stash-layout detection survives window resizing. Each reference capture is first
 * read at native size, then rescaled by BitmapTools.ResizeToFit into each of fifteen client sizes
 * using one or more placement variants. In every case the header anchor must be found, the right
 * layout accepted, its area kept near the rescaled native area, and the HUD bounds kept inside the
 * client. Stash captures must also keep their unique-item counts, and a closed-stash frame must
 * never read as open; any failure throws at once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Widgets;

namespace App.Vision
{
    internal static class ResolutionRegression
    {
        /// <summary>
        /// Returns the accumulated PASS report; the first failing case throws instead, so a
        /// returned string means every case passed.
        /// </summary>
        public static string RunRegression(string captureFolder)
        {
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            StashReader stashReader = new StashReader(Path.Combine(baseDirectory, "Templates"));
            StashLayoutMatcher layoutMatcher = new StashLayoutMatcher(Path.Combine(baseDirectory, "stash-header.png"));
            GridRecognizer recognizer = new GridRecognizer(Path.Combine(baseDirectory, "UniqueModels.json"), null, false);
            StringBuilder report = new StringBuilder();
            int passed = 0;
            // Fifteen sizes span 16:9, 16:10 and ultrawide ratios; the closing summary's "15
            // closed-frame cases" relies on this count.
            Size[] clientSizes = new Size[]
            {
                new Size(1280,720),new Size(1366,768),new Size(1600,900),new Size(1920,1080),new Size(2560,1440),new Size(3840,2160),
                new Size(1280,800),new Size(1680,1050),new Size(1920,1200),new Size(2560,1600),new Size(3840,2400),
                new Size(1680,720),new Size(2560,1080),new Size(3440,1440),new Size(5120,2160)
            };
            using (Bitmap emptyStash = new Bitmap(Path.Combine(captureFolder, "image(20261030-155859).png")))
            using (Bitmap largeStash = new Bitmap(Path.Combine(captureFolder, "image(20261030-155845).png")))
            using (Bitmap compositeStash = BitmapTools.LoadComposite(captureFolder))
            using (Bitmap sanctumCapture = new Bitmap(Path.Combine(captureFolder, "..", "template-check", "fullhd", "image(20261029-144844).png")))
            using (Bitmap closedCapture = new Bitmap(Path.Combine(captureFolder, "..", "template-check", "fullhd", "image(20261029-144738).png")))
            {
                // closedCapture is left out on purpose; it is only used by the closed-stash loop
                // after these cases.
                Bitmap[] captures = new Bitmap[] { emptyStash, largeStash, compositeStash, sanctumCapture };
                string[] expectedNames = new string[] { "stash-12", "stash-24", "stash-12", "Sanctum" };
                for (int index = 0; index < captures.Length; index++)
                {
                    Bitmap capture = captures[index];
                    // The unscaled read must already be correct, because its Area becomes the
                    // reference that every rescaled result is compared against.
                    LayoutMatch nativeMatch = stashReader.ReadStash(capture, false);
                    if (!nativeMatch.Accepted || nativeMatch.Name != expectedNames[index])
                        throw new Exception("Native regression " + expectedNames[index] + ": " + nativeMatch.Name);

                    foreach (Size clientSize in clientSizes)
                    {
                        // Variants depend on aspect ratio: 1920x1080 (about 1.78) gets only
                        // left-height, 2560x1080 (about 2.37) adds center-height, and 1280x800
                        // (1.6) adds left-width and center-width.
                        List<string> variants = new List<string> { "left-height" };
                        double ratio = clientSize.Width / (double)clientSize.Height;
                        if (ratio > 1.85)
                            variants.Add("center-height");
                        if (ratio < 1.7)
                        {
                            variants.Add("left-width");
                            variants.Add("center-width");
                        }

                        foreach (string variant in variants)
                        {
                            Rectangle captureArea;
                            // captureArea receives the rectangle the capture occupies inside the
                            // scaled bitmap, which drives both the expected area and the tolerance
                            // below.
                            using (Bitmap scaled = BitmapTools.ResizeToFit(capture, clientSize, variant, out captureArea))
                            {
                                string caseName = expectedNames[index] + " " + clientSize.Width + "x" + clientSize.Height + " " + variant;
                                LayoutScale stashLayout;
                                if (!layoutMatcher.TryDetect(scaled, out stashLayout))
                                    throw new Exception(caseName + " missing stash anchor");

                                LayoutMatch result = stashReader.ReadStash(scaled, false);
                                if (!result.Accepted || result.Name != expectedNames[index])
                                    throw new Exception(caseName + " wrong layout " + result.Name + " score=" + result.Score);

                                // The native area, passed through ScaleRegion with the original
                                // capture size and captureArea, gives where the guide should
                                // appear after rescaling.
                                Rectangle expectedArea = Widgets.DigitReader.ScaleRegion(nativeMatch.Area, capture.Size, captureArea);
                                // Tolerance grows with the scale factor but never drops below 5
                                // pixels: a 1080-pixel-high capture placed in a 2160-pixel-high
                                // area gives 2160 * 6 / 1080 = 12.
                                int areaTolerance = Math.Max(5, captureArea.Height * 6 / capture.Height);
                                if (Math.Abs(result.Area.X - expectedArea.X) > areaTolerance ||
                                    Math.Abs(result.Area.Y - expectedArea.Y) > areaTolerance ||
                                    Math.Abs(result.Area.Width - expectedArea.Width) > areaTolerance ||
                                    Math.Abs(result.Area.Height - expectedArea.Height) > areaTolerance)
                                {
                                    throw new Exception(caseName + " displaced guide: " + result.Area + " expected " + expectedArea);
                                }
                                Rectangle bounds = new Rectangle(Point.Empty, clientSize);
                                // The HUD rectangle derived from the detected area must lie fully
                                // within the client, not just the area itself.
                                if (!bounds.Contains(LayoutScale.ComputeHudBounds(result.Area, clientSize)))
                                    throw new Exception(caseName + " total outside client");

                                int uniqueCount = -1;
                                // Only the first three captures are stashes, so the Sanctum
                                // capture skips recognition and reports items=-1.
                                if (index < 3)
                                {
                                    List<ItemReading> readings = recognizer.Recognise(scaled, result, new Size(638, index == 1 ? 637 : 638), new List<MarketItem>(), default(CancellationToken));
                                    uniqueCount = readings.Count(reading => reading.SourceCell.Width > 0);
                                    // The empty stash must yield no cell-backed readings, while
                                    // the two filled stashes must yield at least three.
                                    if (index == 0 && uniqueCount != 0)
                                        throw new Exception(caseName + " empty stash false unique");

                                    if (index > 0 && uniqueCount < 3)
                                        throw new Exception(caseName + " lost unique recognition");
                                }

                                report.AppendLine(string.Concat("PASS ", caseName, " ", result.Area, " items=", uniqueCount));
                                // The progress file is rewritten after each passing case, so it
                                // still lists completed cases if a later case throws.
                                File.WriteAllText(Path.Combine(baseDirectory, "resolution-progress.txt"), report.ToString());
                                passed++;
                            }
                        }
                    }
                }
                foreach (Size closedClient in clientSizes)
                {
                    Rectangle closedArea;
                    // Closed frames are tried only with the left-height variant, once per client
                    // size.
                    using (Bitmap closedScaled = BitmapTools.ResizeToFit(closedCapture, closedClient, "left-height", out closedArea))
                    {
                        if (layoutMatcher.IsStashOpen(closedScaled))
                            throw new Exception("Closed stash false positive " + closedClient);
                    }
                }
            }
            report.AppendLine("PASS " + passed + " synthetic geometry cases; 15 closed-frame cases. Real non-Full-HD game captures still required for final validation.");
            return report.ToString();
        }
    }

    internal sealed class LayoutMatch
    {
        public string Name;

        public double Score;

        /// <summary>
        /// Score of the best competing layout; Accepted requires a gap between it and Score.
        /// </summary>
        public double RunnerUp;

        public Rectangle Area;

        /// <summary>
        /// When set, Accepted allows a lower score but demands a wider gap.
        /// </summary>
        public bool HeaderVerified;

        public bool Accepted
        {
            get
            {
                // Two ways to accept: Score 0.80 with RunnerUp 0.65 passes the first rule (gap
                // 0.15). Score 0.70 with RunnerUp 0.45 fails it, but passes the second rule if
                // HeaderVerified is set (gap 0.25).
                return Score >= 0.74 && Score - RunnerUp >= 0.12 || HeaderVerified && Score >= 0.6 && Score - RunnerUp >= 0.2;
            }
        }
    }
}
