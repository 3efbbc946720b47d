/*
 * Recognises ritual items in a stash screenshot by correlating a 16×16 RGB sampling of each
 * candidate grid region against stored reference models. The constructor loads two JSON model
 * lists through a custom converter, decodes each model's base64 pixels and derives its visibility
 * mask. DetectUniqueRituals scans every free, tinted placement for each model size, sampling from
 * canvases drawn at small pixel offsets. It accepts a model only when the model clears a score
 * floor and beats every same-sized rival by a margin. Matches are appended to the shared readings
 * list, which later placements check so that occupied cells are skipped.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Widgets;

namespace App.Vision
{
    internal sealed class RitualMatcher
    {
        /// <summary>
        /// Pixels and Mask are plain fields filled in after deserialisation, while the properties
        /// come from JSON; Width and Height are counted in grid cells.
        /// </summary>
        internal sealed class RitualModel
        {
            public string name { get; set; }
            public string category { get; set; }
            public string ImageUrl { get; set; }
            public string PixelsBase64 { get; set; }
            public string VisibilityMask { get; set; }
            public byte[] Pixels;
            public bool[] Mask;
            public int Width { get; set; }
            public int Height { get; set; }
        }

        /// <summary>
        /// Maps the short JSON keys name, category, url, rgb, mask, w and h onto model properties
        /// and back.
        /// </summary>
        private sealed class RitualModelConverter : JavaScriptConverter
        {
            public override IEnumerable<Type> SupportedTypes
            {
                get { return new[] { typeof(RitualModel) }; }
            }

            /// <summary>
            /// A missing key yields a null string, and Convert.ToInt32 of a missing w or h gives 0,
            /// which the constructor's range check rejects.
            /// </summary>
            public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
            {
                return new RitualModel
                {
                    name = Read(dictionary, "name") as string,
                    category = Read(dictionary, "category") as string,
                    ImageUrl = Read(dictionary, "url") as string,
                    PixelsBase64 = Read(dictionary, "rgb") as string,
                    VisibilityMask = Read(dictionary, "mask") as string,
                    Width = Convert.ToInt32(Read(dictionary, "w")),
                    Height = Convert.ToInt32(Read(dictionary, "h"))
                };
            }

            public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
            {
                var model = (RitualModel)obj;
                return new Dictionary<string, object>
                {
                    { "name", model.name },
                    { "category", model.category },
                    { "url", model.ImageUrl },
                    { "rgb", model.PixelsBase64 },
                    { "mask", model.VisibilityMask },
                    { "w", model.Width },
                    { "h", model.Height }
                };
            }

            /// <summary>
            /// Keys are matched without regard to case; when no key matches, FirstOrDefault returns
            /// the default pair, whose Value is null.
            /// </summary>
            private static object Read(IDictionary<string, object> dictionary, string key)
            {
                return dictionary.FirstOrDefault(pair => string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase)).Value;
            }
        }

        /// <summary>
        /// models are the candidates being searched for, while catalogue entries only act as rivals
        /// in the margin test.
        /// </summary>
        private readonly List<RitualModel> models;
        private readonly List<RitualModel> catalogue;

        public RitualMatcher(string folder)
        {
            // Raises the serializer's length limit so that large base64 payloads can be read.
            var serializer = new JavaScriptSerializer { MaxJsonLength = 4000000 };
            serializer.RegisterConverters(new JavaScriptConverter[] { new RitualModelConverter() });
            models = serializer.Deserialize<List<RitualModel>>(File.ReadAllText(Path.Combine(folder,"Ritual/DimModels.json")));
            catalogue = serializer.Deserialize<List<RitualModel>>(File.ReadAllText(Path.Combine(folder, "UniqueModels.json")));
            foreach (var model in models.Concat(catalogue))
            {
                model.Pixels = Convert.FromBase64String(model.PixelsBase64);
                // 768 bytes is 16×16 cells × 3 channels; sizes are capped at 12 columns by 10 rows
                // so that a model fits the stash grid.
                if (model.Pixels.Length != 768 || model.Width < 1 || model.Height < 1 || model.Width > 12 || model.Height > 10)
                    throw new Exception("Invalid Ritual descriptor");
                // An explicit mask must be exactly 256 characters, each one '0' or '1'.
                if (model.VisibilityMask != null && (model.VisibilityMask.Length != 256 || model.VisibilityMask.Any(ch => ch != '0' && ch != '1')))
                    throw new Exception("Invalid Ritual visibility mask");
                // Without an explicit mask, a cell counts as visible when its stored red is at
                // least 14 and its green at least 12.
                model.Mask = Enumerable.Range(0, 256)
                    .Select(index => model.VisibilityMask != null ? model.VisibilityMask[index] == '1' : model.Pixels[index * 3] >= 14 && model.Pixels[index * 3 + 1] >= 12).ToArray();
            }
        }

        internal static Bitmap ToCanvas(Bitmap source)
        {
            return ToCanvas(source, 0f, 0f);
        }

        /// <summary>
        /// Scales a 634×634 source region starting at (2+offsetX, 2+offsetY) onto a 288×288 canvas,
        /// so each of the 12 grid columns is 24 canvas pixels wide; fractional offsets shift the
        /// sampling window by subpixels.
        /// </summary>
        private static Bitmap ToCanvas(Bitmap source, float offsetX, float offsetY)
        {
            var canvas = new Bitmap(288, 288);
            using (var graphics = Graphics.FromImage(canvas))
            {
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                graphics.DrawImage(source, new Rectangle(0, 0, 288, 288), new RectangleF(2 + offsetX, 2 + offsetY, 634, 634), GraphicsUnit.Pixel);
            }
            return canvas;
        }

        internal static float[] SampleGrid(Bitmap image, int column, int row, int width, int height)
        {
            return SampleGridFromReader(new PixelBuffer(image), column, row, width, height);
        }

        internal static float[] SampleGridFromReader(PixelBuffer pixels, int column, int row, int width, int height)
        {
            var samples = new float[768];
            for (int gridY = 0; gridY < 16; gridY++)
            {
                for (int gridX = 0; gridX < 16; gridX++)
                {
                    // The region of width×height cells starting at (column,row) is cut into 16
                    // slices on each axis by integer division; e.g. width 2 spans 48 pixels, and
                    // slice gridX 5 covers 15 to 18.
                    int left = column * 24 + gridX * width * 24 / 16;
                    int right = column * 24 + (gridX + 1) * width * 24 / 16;
                    int top = row * 24 + gridY * height * 24 / 16;
                    int bottom = row * 24 + (gridY + 1) * height * 24 / 16;
                    int index = ((gridY * 16) + gridX) * 3;
                    for (int y = top; y < bottom; y++)
                    {
                        for (int x = left; x < right; x++)
                        {
                            var color = pixels.GetColor(x, y);
                            samples[index] += color.R;
                            samples[index + 1] += color.G;
                            samples[index + 2] += color.B;
                        }
                    }
                    for (int channel = 0; channel < 3; channel++)
                    {
                        // Turns each channel sum into the mean over the slice's pixel count.
                        samples[index + channel] /= (right - left) * (bottom - top);
                    }
                }
            }
            return samples;
        }

        private static double Correlate(float[] sample, byte[] reference, bool[] mask) => CorrelationMath.MaskedCorrelation(sample, reference, mask, 72);

        public void DetectUniqueRituals(Bitmap image, List<ItemReading> readings, List<MarketItem> market)
        {
            // Ordered nearest first: the centre and its 8 neighbours fill the first 9 entries,
            // then the rings at radius 2 (16 points) and radius 3 (24 points), 49 in all.
            var offsets = new List<Point>();
            foreach (int dy in new[] { 0, -1, 1 })
                foreach (int dx in new[] { 0, -1, 1 })
                    offsets.Add(new Point(dx, dy));
            for (int radius = 2; radius <= 3; radius++)
                for (int dy = -radius; dy <= radius; dy++)
                    for (int dx = -radius; dx <= radius; dx++)
                        if (Math.Max(Math.Abs(dx), Math.Abs(dy)) == radius)
                            offsets.Add(new Point(dx, dy));

            // Each offset's canvas is drawn once per call and reused across every size group and
            // placement.
            var frames = new Dictionary<Point, PixelBuffer>();
            // Models are grouped by size so that one sampling per placement and offset serves
            // every model of that size.
            foreach (var group in models.GroupBy((RitualModel entry) => entry.Width + "," + entry.Height))
            {
                var first = group.First();
                for (int row = 0; row <= 10 - first.Height; row++)
                    for (int column = 0; column <= 12 - first.Width; column++)
                    {
                        var rect = StashDetector.GetCellBounds(image.Size, 12, column, row, first.Width, first.Height);
                        // Skips placements overlapping any reading, including readings added
                        // earlier in this same loop.
                        if (readings.Any((ItemReading reading) => reading.SourceCell.IntersectsWith(rect)))
                            continue;
                        int visible = 0;
                        for (int y = 0; y < first.Height; y++)
                            for (int x = 0; x < first.Width; x++)
                                if (OmenScanner.HasColorTint(image, OmenScanner.GridCellBounds(column + x, row + y))) visible++;
                        // Needs at least half the cells, rounded up, to be tinted, e.g. 3 of 6 for
                        // a 2×3 model, and the top-left cell must be tinted.
                        if (visible < ((first.Width * first.Height) + 1) / 2 || !OmenScanner.HasColorTint(image, OmenScanner.GridCellBounds(column, row)))
                            continue;
                        RitualModel best = null;
                        // A score must reach .97 to be accepted; each acceptance raises the floor
                        // to the accepted score, so a later model must score at least as high to
                        // replace it.
                        double bestEvidence = .97;
                        double topEvidence = 0;
                        for (int i = 0; i < offsets.Count; i++)
                        {
                            // Past the 9 nearest offsets, the wider rings are searched only when
                            // nothing was accepted yet and some score reached .85.
                            if (i == 9 && (best != null || topEvidence < .85))
                                break;
                            var offset = offsets[i];
                            if (!frames.TryGetValue(offset, out var shifted))
                            {
                                using (var frame = ToCanvas(image, offset.X, offset.Y))
                                    shifted = new PixelBuffer(frame);
                                frames.Add(offset, shifted);
                            }
                            var candidate = SampleGridFromReader(shifted, column, row, first.Width, first.Height);
                            foreach (var model in group)
                            {
                                var evidence = Correlate(candidate, model.Pixels, model.Mask);
                                topEvidence = Math.Max(topEvidence, evidence);
                                if (evidence < bestEvidence) continue;
                                double alternative = 0;
                                // Rivals are same-sized models with a different name or category,
                                // taken from the catalogue and this group, and they are scored
                                // under the candidate's mask.
                                foreach (var other in catalogue.Concat(group))
                                    if (other.Width == model.Width && other.Height == model.Height &&
                                        (other.name != model.name || other.category != model.category))
                                        alternative = Math.Max(alternative, Correlate(candidate, other.Pixels, model.Mask));
                                // Accepts only when the candidate leads its best rival by at least
                                // .20.
                                if (evidence - alternative < .20) continue;
                                best = model; bestEvidence = evidence;
                            }
                            // In the wider rings the search stops at the first offset that yields
                            // a match, while all of the first 9 offsets are tried.
                            if (i >= 9 && best != null) break;
                        }
                        if (best != null)
                        {
                            // ItemKey stays null when no market item matches.
                            var metadata = PriceLookup.FindTieredItem(market, best.name, best.category, best.ImageUrl, null);
                            readings.Add(new ItemReading
                            {
                                SourceCell = rect,
                                Count = 1,
                                RitualName = best.name,
                                RitualCategory = best.category,
                                RitualImage = best.ImageUrl,
                                ItemKey = metadata == null ? null : metadata.Key,
                                Status = "Unique: " + best.name + " / Ritual dim " + bestEvidence.ToString("F2")
                            });
                        }
                    }
            }
        }
    }
}
