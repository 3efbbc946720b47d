/*
 * Identifies which known layout template a screenshot shows, and where it sits. The constructor
 * turns each PNG in a folder into a masked gradient signature taken at 128×128. The mask hides
 * cell interiors, so only the frame is compared. Reading a screenshot tries several stages in a
 * fixed order: the gem scanner, positions already learned for this screen size, a search over
 * shifted panel positions, and finally the whole-bitmap detector. A candidate region is scored by
 * masked cosine similarity against every entry. Accepted areas are refined by a step search and
 * cached per screen size in learnedAreas, which grows across calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Widgets;

namespace App.Vision
{
    /// <summary>
    /// Находит инвентарь по трафаретам интерьера ячеек.
    /// </summary>
    
    sealed class StashReader
    {
        /// <summary>
        /// Top of the panel in reference units. It also serves as the exclusive end of the 4..123
        /// sampling loops, which gives 120 samples per axis, and as one fixed left coordinate in a
        /// grid below.
        /// </summary>
        internal const int PanelTop = 124;
        /// <summary>
        /// Second panel position. RefineArea picks it when an area's top maps past 141.5, the
        /// midpoint between 124 and 159.
        /// </summary>
        internal const int LowerPanelTop = 159;
        /// <summary>
        /// Both tops are tried, in this order, by LocateStash and MatchBestTemplate.
        /// </summary>
        private static readonly int[] PanelTops = { PanelTop, LowerPanelTop };
        /// <summary>
        /// Null when no header image exists beside the template folder; Geometry then falls back to
        /// size-based layouts.
        /// </summary>
        private readonly StashLayoutMatcher geometryHeader;
        /// <summary>
        /// Uses the header matcher's detected scale when it succeeds; otherwise uses the first
        /// layout that LayoutScale.ComputeLayouts gives for the bitmap size.
        /// </summary>
        private LayoutScale Geometry(Bitmap bitmap)
        {
            LayoutScale pixelGeometry;
            return geometryHeader != null && geometryHeader.TryDetect(bitmap, out pixelGeometry) ? pixelGeometry : LayoutScale.ComputeLayouts(bitmap.Size)[0];
        }
        /// <summary>
        /// Number of templates that loaded without an exception. It is 0 when the folder is
        /// missing.
        /// </summary>
        public int Count { get { return entries.Count; } }

        /// <summary>
        /// Resamples area into a width×height 24bpp bitmap with bilinear filtering, then converts
        /// it to row-major luma in 0..255 using BT.601 weights. Callers pass the full bitmap size
        /// for detection, or 128×128 for feature vectors.
        /// </summary>
        private static float[] Luma(Bitmap bitmap, Rectangle area, int width, int height)
        {
            using (Bitmap normalized = new Bitmap(width, height, PixelFormat.Format24bppRgb))
            {
                using (Graphics g = Graphics.FromImage(normalized))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    g.DrawImage(bitmap, new Rectangle(0, 0, width, height), area, GraphicsUnit.Pixel);
                }
                // Pixels are copied into a managed array and unlocked before the loop, so the
                // conversion never touches locked memory. Stride can exceed width*3 because of row
                // padding, which is why rows are addressed by stride.
                BitmapData data = normalized.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                int stride = data.Stride;
                byte[] pixels = new byte[stride * height];
                Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
                normalized.UnlockBits(data);
                float[] luma = new float[width * height];
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                    {
                        int index = y * stride + x * 3;
                        // 24bpp stores bytes as blue, green, red, so index holds blue and index+2
                        // holds red. For example, a pure red pixel gives 0.299*255 ≈ 76.2.
                        luma[y * width + x] = 0.114f * pixels[index] + 0.587f * pixels[index + 1] + 0.299f * pixels[index + 2];
                    }
                return luma;
            }
        }

        /// <summary>
        /// Находит внутренние прямоугольники обычных ячеек без предварительного знания
        /// версии и разрешения окна.
        /// </summary>
        public static List<Rectangle> FindInteriorRegions(Bitmap bitmap)
        {
            int width = bitmap.Width, height = bitmap.Height;
            // A pixel counts as border only when its whole 3×3 neighbourhood has luma ≤ 30. The
            // outermost rows and columns stay false.
            const int borderThreshold = 30;
            float[] luma = Luma(bitmap, new Rectangle(Point.Empty, bitmap.Size), width, height);

            bool[] isBorder = new bool[width * height];
            for (int y = 1; y < height - 1; y++)
                for (int x = 1; x < width - 1; x++)
                {
                    bool dark = true;
                    // The "&& dark" in the outer condition ends the scan once the inner break has
                    // found a bright pixel.
                    for (int yy = y - 1; yy <= y + 1 && dark; yy++)
                        for (int xx = x - 1; xx <= x + 1; xx++)
                            if (luma[yy * width + xx] > borderThreshold) { dark = false; break; }
                    isBorder[y * width + x] = dark;
                }

            List<Rectangle> boxes = new List<Rectangle>();
            bool[] visited = new bool[width * height];
            // A queue of width*height entries is enough, because visited lets each pixel be
            // enqueued at most once.
            int[] queue = new int[width * height];
            // Every pixel is a possible seed. Visited makes sure each component is measured once.
            for (int start = 0; start < isBorder.Length; start++)
            {
                if (!isBorder[start] || visited[start]) continue;
                int head = 0, tail = 0;
                queue[tail++] = start;
                visited[start] = true;
                // The bounds start inverted, so the first pixel dequeued sets all four of them.
                int minX = width, maxX = 0, minY = height, maxY = 0, area = 0;
                while (head < tail)
                {
                    int index = queue[head++];
                    int x = index % width, y = index / width;
                    area++;
                    minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                    minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
                    for (int i = 0; i < 4; i++)
                    {
                        // Stepping ±1 from an edge pixel can land on the opposite edge of an
                        // adjacent row. Those edge columns are never marked as border, so
                        // components cannot wrap across rows.
                        int next = i == 0 ? index - 1 : i == 1 ? index + 1 : i == 2 ? index - width : index + width;
                        if (next >= 0 && next < isBorder.Length && isBorder[next] && !visited[next])
                        {
                            visited[next] = true;
                            queue[tail++] = next;
                        }
                    }
                }
                // Size filter plus a fill test. A solid 40×40 box needs an area above 800, while a
                // 2 px outline of 40×40 has only 304 pixels and is dropped.
                int componentWidth = maxX - minX + 1, componentHeight = maxY - minY + 1;
                if (componentWidth < 24 || componentHeight < 24 || componentWidth > 230 || componentHeight > 230
                    || area <= componentWidth * componentHeight * 0.5) continue;
                boxes.Add(new Rectangle(minX, minY, componentWidth, componentHeight));
            }
            return boxes;
        }

        /// <summary>
        /// Post-processes detected regions by template name. "template-07" gets two fixed cells
        /// added, four names are snapped to fixed grids, and "template-12" gets a full expected
        /// grid. Every other name keeps the raw detection.
        /// </summary>
        private static List<Rectangle> CandidateAreas(string name, Bitmap bitmap)
        {
            List<Rectangle> areas = FindInteriorRegions(bitmap);
            if (name == "template-07")
            {
                // A fixed rectangle is added only when no detected area has both its left and its
                // top within 12 px of it, so duplicates are avoided.
                Rectangle[] missing = { new Rectangle(145, 166, 53, 53), new Rectangle(259, 166, 54, 53) };
                foreach (Rectangle candidate in missing)
                    if (!areas.Exists(area => Math.Abs(area.Left - candidate.Left) < 12 && Math.Abs(area.Top - candidate.Top) < 12)) areas.Add(candidate);
                return areas;
            }
            if (name == "template-13" || name == "template-14" || name == "template-01" || name == "template-11") return AlignFixedCells(name, areas);
            if (name != "template-12") return areas;

            // Составляем полную сетку, а найденными границами только выравниваем её:
            // не пропускать размытую ячейку и не спутать блик с отдельным прямоугольником.
            List<Rectangle> expected = new List<Rectangle>();
            // Expected cells number 40 + 36 + 6 + 4 = 86, and the result always has exactly 86.
            // For example, row 2, column 1 of the first block is at (90, 150).
            for (int row = 0; row < 10; row++)
                for (int column = 0; column < 4; column++)
                    expected.Add(new Rectangle(36 + 54 * column, 28 + 61 * row, 42, 40));
            for (int row = 0; row < 9; row++)
                for (int column = 0; column < 4; column++)
                    expected.Add(new Rectangle(397 + 54 * column, 28 + 61 * row, 42, 40));
            for (int row = 0; row < 3; row++)
                for (int column = 0; column < 2; column++)
                    expected.Add(new Rectangle(273 + 54 * column, 455 + 61 * row, 42, 40));
            expected.AddRange(new[] { new Rectangle(269, 267, 48, 48), new Rectangle(323, 267, 48, 48), new Rectangle(269, 328, 48, 47), new Rectangle(323, 328, 48, 47) });

            List<Rectangle> result = new List<Rectangle>();
            foreach (Rectangle expectedArea in expected)
            {
                Rectangle aligned = expectedArea;
                // A detected area replaces the expected one when their centres differ by less than
                // 12 px on both axes. The first such area in detection order wins.
                foreach (Rectangle candidate in areas)
                {
                    if (Math.Abs(candidate.Left + candidate.Width / 2 - expectedArea.Left - expectedArea.Width / 2) < 12
                        && Math.Abs(candidate.Top + candidate.Height / 2 - expectedArea.Top - expectedArea.Height / 2) < 12)
                    {
                        aligned = candidate;
                        break;
                    }
                }
                result.Add(aligned);
            }
            return result;
        }

        /// <summary>
        /// Each left becomes one cell inset 5 px on every side. For example, top 80, left 23 at
        /// 55×55 gives (28, 85, 45, 45).
        /// </summary>
        private static void AddGridCells(List<Rectangle> areas, int top, int[] lefts, int width, int height)
        {
            foreach (int left in lefts)
                areas.Add(new Rectangle(left + 5, top + 5, width - 10, height - 10));
        }

        /// <summary>
        /// Builds the hardcoded cell list for one of four names; the final branch serves every name
        /// except the first three. Each expected cell is then replaced by the first detected
        /// rectangle that is close enough.
        /// </summary>
        private static List<Rectangle> AlignFixedCells(string name, List<Rectangle> detected)
        {
            List<Rectangle> expected = new List<Rectangle>();
            if (name == "template-13")
            {
                foreach (int top in new[] { 80, 148, 216, 284, 352 })
                    AddGridCells(expected, top, new[] { 23, 84, 145, 233, 294, 355, 441, 502, 563 }, 55, 55);
                AddGridCells(expected, 432, new[] { 23, 90, 157, 224, 430, 497, 564 }, 55, 55);
                foreach (int top in new[] { 500, 568 })
                    AddGridCells(expected, top, new[] { 23, 90, 157, 224, 291, 358, 425, 492, 559 }, 55, 55);
            }
            else if (name == "template-14")
            {
                foreach (int top in new[] { 80, 148 })
                    AddGridCells(expected, top, new[] { PanelTop, 192, 260, 328, 396, 464 }, 54, 54);
                AddGridCells(expected, 216, new[] { 158, 226, 294, 362, 430 }, 54, 54);
                foreach (int top in new[] { 288, 424 })
                    AddGridCells(expected, top, new[] { 24, 92, 160, 228, 296, 364, 432, 500, 568 }, 54, 54);
                AddGridCells(expected, 356, new[] { 24, 92, 160, 228, 364, 432, 500, 568 }, 54, 54);
                AddGridCells(expected, 496, new[] { 92, 160, 228, 296, 364, 432, 500 }, 54, 54);
                AddGridCells(expected, 564, new[] { 24, 92, 160, 228, 296, 364, 432, 568 }, 54, 54);
            }
            else if (name == "template-01")
            {
                foreach (int top in new[] { 88, 244 })
                    AddGridCells(expected, top, new[] { 57, 125, 193, 261, 329, 397, 465, 533 }, 54, 54);
                foreach (int top in new[] { 156, 312, 400 })
                    AddGridCells(expected, top, new[] { 91, LowerPanelTop, 227, 295, 363, 431, 499 }, 54, 54);
                AddGridCells(expected, 468, new[] { 125, 193, 261, 329, 397, 465 }, 54, 54);
                AddGridCells(expected, 556, new[] { 193, 261, 329, 397 }, 54, 54);
            }
            else
            {
                AddGridCells(expected, 112, new[] { 232, 292, 352 }, 52, 52);
                AddGridCells(expected, 200, new[] { 72, 140, 292 }, 52, 52);
                // The 100-px cells here are added directly, without the 5 px inset.
                expected.Add(new Rectangle(456, 148, 100, 100));
                foreach (int left in new[] { 80, 268, 456 }) expected.Add(new Rectangle(left, 270, 100, 100));
                AddGridCells(expected, 420, new[] { 44, 232, 320, 388, 456, 544 }, 52, 52);
                expected.Add(new Rectangle(112, 424, 100, 44));
                AddGridCells(expected, 524, new[] { 232, 292, 352 }, 52, 52);
            }

            // Matching needs left and top within 10 px, and width and height within 14. The count
            // and order of expected cells never change; detection only nudges their positions.
            for (int i = 0; i < expected.Count; i++)
                foreach (Rectangle candidate in detected)
                    if (Math.Abs(candidate.Left - expected[i].Left) < 10 && Math.Abs(candidate.Top - expected[i].Top) < 10
                        && Math.Abs(candidate.Width - expected[i].Width) < 14 && Math.Abs(candidate.Height - expected[i].Height) < 14)
                    {
                        expected[i] = candidate;
                        break;
                    }
            return expected;
        }

        /// <summary>
        /// Interiors are in the template's own pixel coordinates. Features and Mask both hold 28800
        /// values (120×120 samples × 2 gradients), indexed identically.
        /// </summary>
        sealed class TemplateEntry
        {
            public string Name;
            public Size Size;
            public List<Rectangle> Interiors;
            public float[] Features;
            public bool[] Mask;
        }

        readonly List<TemplateEntry> entries = new List<TemplateEntry>();
        /// <summary>
        /// Keys look like "1920x1080:template-07". The value is the area already refined for that
        /// screen size and template.
        /// </summary>
        readonly Dictionary<string, Rectangle> learnedAreas = new Dictionary<string, Rectangle>();

        /// <summary>
        /// Builds one entry per readable PNG in templateFolder. Interiors, features and mask are
        /// all computed from that image.
        /// </summary>
        public StashReader(string templateFolder)
        {
            string headerPath = Path.Combine(Path.GetDirectoryName(templateFolder), "stash-header.png");
            // The header is looked up beside templateFolder, while templates are listed inside it.
            // If that directory does not exist, the reader ends with no entries and Count is 0.
            if (File.Exists(headerPath)) geometryHeader = new StashLayoutMatcher(headerPath);
            // Загружаем как маленькие изображения, чтобы не держать сетки трафаретов
            // постоянно в памяти. При распознавании по одному сравнивается 128×128.
            if (!Directory.Exists(templateFolder)) return;
            foreach (string file in Directory.GetFiles(templateFolder, "*.png"))
            {
                try
                {
                    // These two names are never loaded as entries.
                    if (Path.GetFileNameWithoutExtension(file) == "template-10"
                        || Path.GetFileNameWithoutExtension(file) == "stash-gems") continue;
                    using (Bitmap bitmap = new Bitmap(file))
                    {
                        TemplateEntry entry = new TemplateEntry
                        {
                            Name = Path.GetFileNameWithoutExtension(file),
                            Size = bitmap.Size,
                            Interiors = CandidateAreas(Path.GetFileNameWithoutExtension(file), bitmap),
                            Features = Gradients(bitmap, new Rectangle(Point.Empty, bitmap.Size)),
                            Mask = new bool[120 * 120 * 2],
                        };
                        // Each sample (x, y) in 4..123 maps to the centre of its 1/128 cell in the
                        // template. For example, x=4 on a 636-wide image gives (int)(4.5*636/128)
                        // = 22. The sample is open only when it lies outside every interior
                        // inflated by 8 px, and both gradient slots share the flag. As a result,
                        // Match compares frame pixels and ignores cell contents.
                        int index = 0;
                        for (int y = 4; y < PanelTop; y++)
                            for (int x = 4; x < PanelTop; x++)
                            {
                                Point point = new Point((int)((x + 0.5) * bitmap.Width / 128), (int)((y + 0.5) * bitmap.Height / 128));
                                bool open = true;
                                foreach (Rectangle interior in entry.Interiors)
                                    if (Rectangle.Inflate(interior, 8, 8).Contains(point)) { open = false; break; }
                                entry.Mask[index++] = open;
                                entry.Mask[index++] = open;
                            }
                        entries.Add(entry);
                    }
                }
                catch
                {
                    // Пропускаем повреждённый трафарет, чтобы один плохой файл не
                    // отключал распознавание всего остального архива.
                }
            }
        }

        /// <summary>
        /// Resamples area to 128×128 luma and takes central differences for x and y over 4..123.
        /// The 4 px margin keeps the ±1 and ±128 offsets in range. Values are clamped to ±12, so
        /// neighbours of 50 and 90 give 12 rather than 40.
        /// </summary>
        static float[] Gradients(Bitmap bitmap, Rectangle area)
        {
            float[] luma = Luma(bitmap, area, 128, 128);
            float[] features = new float[120 * 120 * 2];
            int index = 0;
            for (int y = 4; y < PanelTop; y++)
                for (int x = 4; x < PanelTop; x++)
                {
                    int offset = y * 128 + x;
                    features[index++] = Math.Max(-12, Math.Min(12, luma[offset + 1] - luma[offset - 1]));
                    features[index++] = Math.Max(-12, Math.Min(12, luma[offset + 128] - luma[offset - 128]));
                }
            return features;
        }

        /// <summary>
        /// Masked cosine similarity, clamped to 0..1; negative correlation scores 0, and so does an
        /// empty vector on either side. skipPreviewRows is an element offset, not a row count:
        /// MatchRegion passes rows*240.
        /// </summary>
        static double Match(float[] image, TemplateEntry entry, int skipPreviewRows = 0)
        {
            double numerator = 0, imageLength = 0, modelLength = 0;
            for (int index = skipPreviewRows; index < image.Length; index++)
            {
                if (!entry.Mask[index]) continue;
                numerator += image[index] * entry.Features[index];
                imageLength += image[index] * image[index];
                modelLength += entry.Features[index] * entry.Features[index];
            }
            return imageLength > 0 && modelLength > 0
                ? Math.Max(0, Math.Min(1, numerator / Math.Sqrt(imageLength * modelLength)))
                : 0;
        }

        /// <summary>
        /// Dimension 0 moves X, 1 moves Y, 2 changes Width, and any other value changes Height.
        /// Rectangle is a struct, so the caller's copy stays unchanged.
        /// </summary>
        static Rectangle Shifted(Rectangle area, int dimension, int amount)
        {
            if (dimension == 0) area.X += amount;
            else if (dimension == 1) area.Y += amount;
            else if (dimension == 2) area.Width += amount;
            else area.Height += amount;
            return area;
        }

        /// <summary>
        /// Coordinate search over X, Y, Width and Height at steps 8, 4, 2 and 1. Each step gets up
        /// to two passes. A move is kept when the new score beats the current one by more than
        /// 0.00005. A kept move applies at once, so later edges in the same pass start from it.
        /// Every try recomputes Gradients. Area and score are updated through ref.
        /// </summary>
        void RefineArea(Bitmap bitmap, int index, ref Rectangle area, ref double score,
            double scaleX, double scaleY, int originX, int originY)
        {
            Rectangle full = new Rectangle(Point.Empty, bitmap.Size);
            // For example, with scaleY 1.5 and originY 0, area.Y 240 maps to 160 > 141.5, so the
            // lower top 159 is used.
            int expectedTop = (area.Y - originY) / scaleY > 141.5 ? LowerPanelTop : PanelTop;
            foreach (int step in new[] { 8, 4, 2, 1 })
                for (int pass = 0; pass < 2; pass++)
                {
                    bool improved = false;
                    for (int edge = 0; edge < 4; edge++)
                        foreach (int sign in new[] { -1, 1 })
                        {
                            Rectangle candidate = Shifted(area, edge, step * sign);
                            // Candidates must stay inside the bitmap. The left must be within 40
                            // reference units of 14, the top within 40 of expectedTop, and both
                            // sides between 570 and 710 reference units after scaling.
                            if (!full.Contains(candidate)
                                || Math.Abs((candidate.X - originX) / scaleX - 14) > 40
                                || Math.Abs((candidate.Y - originY) / scaleY - expectedTop) > 40
                                || candidate.Width < 570 * scaleX || candidate.Width > 710 * scaleX
                                || candidate.Height < 570 * scaleY || candidate.Height > 710 * scaleY) continue;
                            double candidateScore = Match(Gradients(bitmap, candidate), entries[index]);
                            if (candidateScore > score + 0.00005)
                            {
                                area = candidate;
                                score = candidateScore;
                                improved = true;
                            }
                        }
                    // A pass without improvement ends this step size, so the second pass runs only
                    // after the first one has improved.
                    if (!improved) break;
                }
        }

        /// <summary>
        /// Scores fixed candidate rectangles at both panel tops, plus areas learned for this bitmap
        /// size, and keeps the best. On the first acceptance for a size and name key, the area is
        /// refined; later calls reuse the stored area as a candidate.
        /// </summary>
        internal LayoutMatch LocateStash(Bitmap bitmap, LayoutScale pixelGeometry)
        {
            LayoutMatch result = new LayoutMatch();
            double scaleX = pixelGeometry.XScale, scaleY = pixelGeometry.YScale;
            int originX = pixelGeometry.OffsetX, originY = pixelGeometry.OffsetY;
            List<Rectangle> candidates = new List<Rectangle>();
            foreach (int top in PanelTops)
            {
                // At top 124, these are (14, 121, 636, 640) and (14, 124, 636, 636) in reference
                // units.
                candidates.Add(pixelGeometry.ScaleRect(new Rectangle(14, top - 3, 636, 640)));
                candidates.Add(pixelGeometry.ScaleRect(new Rectangle(14, top, 636, 636)));
            }
            // Положения, уже найденные для этого размера экрана, проверяем тоже.
            foreach (KeyValuePair<string, Rectangle> learned in learnedAreas)
                if (learned.Key.StartsWith(bitmap.Width + "x" + bitmap.Height + ":") && !candidates.Contains(learned.Value))
                    candidates.Add(learned.Value);
            foreach (Rectangle candidate in candidates)
            {
                LayoutMatch match = MatchRegion(bitmap, candidate, 0);
                if (match.Score > result.Score) result = match;
            }
            // Acceptance needs both an absolute score and a margin. For example, 0.80 against 0.66
            // passes, while 0.80 against 0.70 fails.
            if (result.Score >= 0.74 && result.Score - result.RunnerUp >= 0.12)
            {
                string key = bitmap.Width + "x" + bitmap.Height + ":" + result.Name;
                Rectangle learnedArea;
                if (!learnedAreas.TryGetValue(key, out learnedArea))
                {
                    // MatchRegion sets Name only from a real entry with a positive score, and the
                    // score here is at least 0.74, so FindIndex finds that entry.
                    int index = entries.FindIndex(entry => entry.Name == result.Name);
                    Rectangle area = result.Area;
                    double score = result.Score;
                    RefineArea(bitmap, index, ref area, ref score, scaleX, scaleY, originX, originY);
                    result.Area = area;
                    result.Score = score;
                }
                // Stored whether or not refinement ran, so an existing key always holds an area
                // that was refined once.
                learnedAreas[key] = result.Area;
                return result;
            }
            // Any rejection returns an empty match and discards the best score.
            return new LayoutMatch();
        }

        /// <summary>
        /// For names StashDetector recognises, builds gridSize² cells on a 638×637 canvas (638×638
        /// for "stash-12"). Otherwise it returns a copy of the template's interiors, or an empty
        /// list for an unknown name.
        /// </summary>
        public IList<Rectangle> GetInteriors(string name)
        {
            if (StashDetector.IsStashName(name))
            {
                int gridSize = StashDetector.GetStashSize(name);
                List<Rectangle> areas = new List<Rectangle>();
                for (int row = 0; row < gridSize; row++)
                    for (int column = 0; column < gridSize; column++)
                        areas.Add(StashDetector.GetCellBounds(new Size(638, name == "stash-12" ? 638 : 637), gridSize, column, row, 1, 1));
                return areas;
            }
            TemplateEntry entry = entries.Find(candidate => candidate.Name == name);
            return entry == null ? new List<Rectangle>() : new List<Rectangle>(entry.Interiors);
        }

        /// <summary>
        /// Tries the gem scanner on the region first, then the supplied candidate or a fresh
        /// MatchRegion. The detector runs on the whole bitmap only when that match is not accepted.
        /// A passed-in indexCandidate has its HeaderVerified overwritten.
        /// </summary>
        public LayoutMatch ReadRegion(Bitmap bitmap, Rectangle region, bool headerVerified = false, LayoutMatch indexCandidate = null)
        {
            LayoutMatch gemMatch = GemScanner.Instance.DetectAt(bitmap, region);
            if (gemMatch.Accepted) return gemMatch;
            LayoutMatch fromIndex = indexCandidate ?? MatchRegion(bitmap, region, 0);
            fromIndex.HeaderVerified = headerVerified;
            if (!fromIndex.Accepted)
            {
                LayoutMatch detectorMatch = StashDetector.DetectStash(bitmap);
                if (detectorMatch.Accepted) return detectorMatch;
            }
            return fromIndex;
        }

        /// <summary>
        /// Images smaller than 960×540 return an empty match. Later stages run only when earlier
        /// ones are not accepted. If the detector also fails, the unaccepted template result is
        /// returned.
        /// </summary>
        public LayoutMatch ReadStash(Bitmap bitmap, bool headerVerified = false)
        {
            if (bitmap.Width < 960 || bitmap.Height < 540) return new LayoutMatch();
            LayoutScale pixelGeometry = Geometry(bitmap);
            LayoutMatch gemMatch = GemScanner.Instance.DetectBest(bitmap, pixelGeometry);
            if (gemMatch.Accepted) return gemMatch;
            LayoutMatch geometryFirst = LocateStash(bitmap, pixelGeometry);
            if (geometryFirst.Accepted) return geometryFirst;
            LayoutMatch result = MatchBestTemplate(bitmap, pixelGeometry);
            result.HeaderVerified = headerVerified;
            if (result.Accepted) return result;

            LayoutMatch detectorMatch = StashDetector.DetectStash(bitmap);
            if (!detectorMatch.Accepted) return result;
            // The detector's area is rescored against the templates. A template match that is
            // accepted there wins and is marked header-verified.
            LayoutMatch verified = MatchRegion(bitmap, detectorMatch.Area, 0);
            verified.HeaderVerified = true;
            return verified.Accepted ? verified : detectorMatch;
        }

        /// <summary>
        /// Tries 2 tops × 9 offsets of ±3 reference units. Each position that fits in the bitmap
        /// gets one Gradients call, scored against every entry. Each entry keeps its own best score
        /// and area.
        /// </summary>
        internal LayoutMatch MatchBestTemplate(Bitmap bitmap, LayoutScale pixelGeometry)
        {
            LayoutMatch result = new LayoutMatch();
            if (entries.Count == 0) return result;
            double scaleX = pixelGeometry.XScale, scaleY = pixelGeometry.YScale;
            int originX = pixelGeometry.OffsetX, originY = pixelGeometry.OffsetY;
            double[] scores = new double[entries.Count];
            Rectangle[] rectangles = new Rectangle[entries.Count];

            foreach (int top in PanelTops)
                foreach (int horizontal in new[] { -3, 0, 3 })
                    foreach (int vertical in new[] { -3, 0, 3 })
                    {
                        Rectangle area = pixelGeometry.ScaleRect(new Rectangle(
                            14 + horizontal, top + vertical, 636, 636));
                        if (!new Rectangle(Point.Empty, bitmap.Size).Contains(area)) continue;
                        float[] features = Gradients(bitmap, area);
                        for (int i = 0; i < entries.Count; i++)
                        {
                            double score = Match(features, entries[i]);
                            if (score > scores[i]) { scores[i] = score; rectangles[i] = area; }
                        }
                    }

            // A single pass finds the best and second indices. With only one entry, second stays
            // -1.
            int best = -1, second = -1;
            for (int i = 0; i < entries.Count; i++)
            {
                // When a new best appears, the previous best becomes second.
                if (best < 0 || scores[i] > scores[best]) { second = best; best = i; }
                else if (second < 0 || scores[i] > scores[second]) second = i;
            }
            // Only the top two are refined. Refinement can only raise scores, so their order may
            // swap, and the other entries keep unrefined scores.
            if (best >= 0) RefineArea(bitmap, best, ref rectangles[best], ref scores[best], scaleX, scaleY, originX, originY);
            if (second >= 0) RefineArea(bitmap, second, ref rectangles[second], ref scores[second], scaleX, scaleY, originX, originY);
            // Score and RunnerUp are rebuilt from all entries after refinement.
            for (int i = 0; i < entries.Count; i++)
            {
                if (scores[i] > result.Score)
                {
                    result.RunnerUp = result.Score;
                    result.Score = scores[i];
                    result.Name = entries[i].Name;
                    result.Area = rectangles[i];
                }
                else if (scores[i] > result.RunnerUp) result.RunnerUp = scores[i];
            }
            return result;
        }

        /// <summary>
        /// An empty area, or one outside the bitmap, returns a match with that Area and zero score.
        /// skipPreviewRows is in bitmap pixels and is converted to feature rows.
        /// </summary>
        internal LayoutMatch MatchRegion(Bitmap bitmap, Rectangle area, int skipPreviewRows = 0)
        {
            LayoutMatch result = new LayoutMatch { Area = area };
            if (area.IsEmpty || !new Rectangle(Point.Empty, bitmap.Size).Contains(area)) return result;
            float[] features = Gradients(bitmap, area);
            // Пропускаем только ту часть, что принадлежит предыдущей превью-картинке.
            int rows = skipPreviewRows <= area.Top ? 0 : Math.Max(0, Math.Min(120, (int)Math.Ceiling((skipPreviewRows - area.Top) * 128.0 / area.Height) - 3));
            foreach (TemplateEntry entry in entries)
            {
                double score = Match(features, entry, rows * 120 * 2);
                if (score > result.Score)
                {
                    result.RunnerUp = result.Score;
                    result.Score = score;
                    result.Name = entry.Name;
                }
                else if (score > result.RunnerUp) result.RunnerUp = score;
            }
            return result;
        }

        /// <summary>
        /// Returns a new bitmap that the caller owns and must dispose. "stash-gems" gives a blank
        /// transparent image, stash names give a gold grid, and templates get their interiors
        /// outlined. An unknown name throws.
        /// </summary>
        public Bitmap RenderTemplate(string name)
        {
            if (name == "stash-gems") return new Bitmap(636, 636, PixelFormat.Format32bppArgb);
            if (StashDetector.IsStashName(name))
            {
                int gridSize = StashDetector.GetStashSize(name);
                Bitmap generated = new Bitmap(638, name == "stash-12" ? 638 : 637, PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(generated))
                using (Pen pen = new Pen(Color.Gold, 1))
                {
                    // gridSize+1 lines per axis include the outer border. Horizontal spacing uses
                    // a 634 px span, while vertical spacing uses the height minus 4, which is 633
                    // for 637.
                    for (int i = 0; i <= gridSize; i++)
                    {
                        // Lines sit at 2 + round(i * 634 / gridSize); with gridSize 12, the first inner
                        // line is at 2 + round(52.83) = 55.
                        int x = 2 + (int)Math.Round(i * 634.0 / gridSize), y = 2 + (int)Math.Round(i * (generated.Height - 4.0) / gridSize);
                        g.DrawLine(pen, x, 2, x, generated.Height - 2);
                        g.DrawLine(pen, 2, y, 636, y);
                    }
                }
                return generated;
            }
            TemplateEntry entry = entries.Find(candidate => candidate.Name == name);
            // Any name that is not a stash name and not loaded ends here.
            if (entry == null) throw new Exception("Трафарет не найден.");
            Bitmap bitmap = new Bitmap(entry.Size.Width, entry.Size.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bitmap))
            using (Pen pen = new Pen(Color.FromArgb(255, 230, 180), 1.5f))
            {
                // Each interior is drawn 2 px outside its bounds, so the outline does not cover
                // the cell itself.
                foreach (Rectangle interior in entry.Interiors) g.DrawRectangle(pen, Rectangle.Inflate(interior, 2, 2));
                // DrawRectangle outlines one pixel past the given width. A width of Width-5
                // therefore ends at Width-3, 2 px from the right edge, matching the left inset.
                if (entry.Interiors.Count == 0) g.DrawRectangle(pen, 2, 2, bitmap.Width - 5, bitmap.Height - 5);
            }
            return bitmap;
        }
    }
}
