/*
 * Finds framed square tiles in a screen panel and labels each one from stored templates. The
 * constructor loads a manifest of 22×22 masks plus an optional 14×14 fixed template. FindRunes
 * counts border-coloured pixels in an integral table, scores every tile position by its ring
 * count, and greedily keeps the strongest positions that pass the spacing rules. Each kept tile is
 * tested against the fixed template first, then classified by ReadRune.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace App.Vision {
sealed class RuneReader
{
    const int TileSize = 38;
    const int FrameWidth = 3;
    const int SampleSize = 22;
    const int InscriptionSide = 14;
    const int GlyphWidth = 18;
    const int Padding = 5;
    /// <summary>
    /// RingArea * MinimumCrownShare is 58.8, so a tile needs 59 matching pixels both in total and
    /// in its ring.
    /// </summary>
    const int RingArea = 420;
    const double MinimumCrownShare = 0.14;
    const double MinimumMatch = 0.42;
    const double MinimumLead = 0.06;
    const double MinimumOpulentMatch = 0.65;

    /// <summary>
    /// Match tries 4 sizes × 25 offsets, which is 100 placements per tile. SquareInscription uses
    /// the 25 offsets alone.
    /// </summary>
    static readonly int[] GlyphSizes = { 26, 28, 30, 32 };
    static readonly int[] GlyphOffsets = { 0, -1, 1, -2, 2 };

    readonly RuneModel[] models;
    readonly float[] inscription;

    public RuneReader(string directory)
    {
        var manifest = Path.Combine(directory, "RemnantRunes.json");
        if (!File.Exists(manifest))
        {
            models = new RuneModel[0];
            // With no manifest, models stays empty and FindRunes returns nothing.
            return;
        }
        var descriptors = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<RuneModel[]>(File.ReadAllText(manifest));
        var fixedInscription = Array.Find(descriptors, descriptor => descriptor.id == "FixedInscription");
        if (fixedInscription != null)
        {
            var samples = Convert.FromBase64String(fixedInscription.mask);
            if (samples.Length != InscriptionSide * InscriptionSide) throw new System.IO.InvalidDataException("Invalid expedition inscription descriptor");
            inscription = Array.ConvertAll(samples, sample => (float)sample);
        }
        models = Array.FindAll(descriptors, descriptor => descriptor != fixedInscription);
        foreach (var model in models)
        {
            var samples = Convert.FromBase64String(model.mask);
            if (samples.Length != SampleSize * SampleSize) throw new System.IO.InvalidDataException("Invalid expedition rune descriptor: " + model.id);
            var sharpened = Sharpen(Array.ConvertAll(samples, sample => (float)sample));
            // Glyph keeps 15 rows and FullGlyph keeps 18 rows of the same mask, matching what
            // Match builds for each placement.
            model.Glyph = Downsample(sharpened, GlyphWidth - 3);
            model.FullGlyph = Downsample(sharpened, GlyphWidth);
        }
    }

    public List<RumourRegion> FindRunes(Bitmap image, Rectangle panel)
    {
        var detections = new List<RumourRegion>();
        if (models.Length == 0 || panel.Width < TileSize || panel.Height < TileSize) return detections;

        var screen = new PixelBuffer(image, panel);
        // The extra zero row and column let Sum read every corner without edge cases.
        int width = screen.Width + 1;
        var total = Integral(screen, width);
        var candidates = new List<TileCandidate>();

        // The last full-tile row position is not tried, nor are the top three rows.
        for (int y = FrameWidth; y < screen.Height - TileSize; ++y)
            for (int x = 0; x <= screen.Width - TileSize; ++x)
            {
                int outer = Sum(total, width, x, y, TileSize, TileSize);
                if (outer < RingArea * MinimumCrownShare) continue;
                int inset = TileSize - 2 * FrameWidth;
                int ringCount = outer - Sum(total, width, x + FrameWidth, y + FrameWidth, inset, inset);
                if (ringCount < RingArea * MinimumCrownShare) continue;
                if (!HasFrameEdges(total, width, x, y)) continue;
                candidates.Add(new TileCandidate { Tile = new Rectangle(x, y, TileSize, TileSize), Score = ringCount });
            }

        var placed = new List<Rectangle>();
        // Candidates run strongest first; placed, detections and the stacking test all depend on
        // this order.
        foreach (var candidate in candidates.OrderByDescending(entry => entry.Score))
        {
            var tile = candidate.Tile;
            // placed includes tiles that later got no category, so those still suppress
            // near-duplicates within 2 pixels.
            if (placed.Any(other => Math.Abs(other.X - tile.X) <= 2 && Math.Abs(other.Y - tile.Y) <= 2)) continue;
            // Detections hold image coordinates, hence the panel offset. Any detection within 24
            // pixels on both axes blocks this tile.
            if (detections.Any(detection => Math.Abs(detection.Bounds.X - panel.Left - tile.X) < 25 && Math.Abs(detection.Bounds.Y - panel.Top - tile.Y) < 25)) continue;
            if (detections.Any(detection =>
            {
                int gap = Math.Abs(detection.Bounds.Y - panel.Top - tile.Y);
                // Rejects tiles whose vertical gap to any detection is 7–18 pixels, whatever the
                // horizontal distance.
                return gap > 6 && gap < 2 * FrameWidth + 13;
            })) continue;

            bool stacked = false, separated = false;
            foreach (var other in placed)
            {
                int dx = Math.Abs(other.X - tile.X), dy = Math.Abs(other.Y - tile.Y);
                // A placed tile within 24 pixels horizontally and 37 vertically marks this one as
                // stacked. A vertical gap of 25 or more selects the strict side test.
                if (dx < 25 && dy < TileSize)
                {
                    stacked = true;
                    if (dy >= 25)
                    {
                        separated = true;
                        break;
                    }
                }
            }
            if (stacked && !HasSideFrames(total, width, tile, separated)) continue;

            placed.Add(tile);
            string category = "inscription";
            if (!SquareInscription(screen, tile))
            {
                var rune = ReadRune(screen, tile);
                category = rune == null ? null : rune.category;
            }
            if (category == null) continue;
            // Rectangle is a value type, so only this local copy moves into image coordinates.
            tile.Offset(panel.Location);
            detections.Add(new RumourRegion { Bounds = tile, Category = category });
        }
        return detections;
    }

    static int[] Integral(PixelBuffer image, int width)
    {
        // Each cell counts the matching pixels above and to the left of it.
        var table = new int[width * (image.Height + 1)];
        for (int row = 0; row < image.Height; row++)
        {
            int rowCount = 0, above = row * width, below = above + width;
            for (int column = 0; column < image.Width; column++)
            {
                uint pixel = image.GetArgb(column, row);
                int r = (int)(pixel >> 16) & 255, g = (int)(pixel >> 8) & 255, b = (int)pixel & 255;
                int spread = r - b;
                // Example: r 200, g 150, b 80 counts, since 120·255 ≥ 200·125, 70·5 ≥ 2·120 and
                // 70·15 ≤ 14·120.
                if (r >= 151 && spread * 255 >= r * 125 && (g - b) * 5 >= 2 * spread && (g - b) * 15 <= 14 * spread)
                    rowCount++;
                table[below + column + 1] = table[above + column + 1] + rowCount;
            }
        }
        return table;
    }

    static int Sum(int[] integral, int width, int left, int top, int sideX, int sideY)
    {
        int bottom = (top + sideY) * width + left, topLeft = top * width + left;
        return integral[bottom + sideX] - integral[bottom] - integral[topLeft + sideX] + integral[topLeft];
    }

    static bool HasFrameEdges(int[] total, int width, int left, int top)
    {
        int framedEdges = 0;
        if (Sum(total, width, left, top, TileSize, FrameWidth) >= 8) framedEdges++;
        if (Sum(total, width, left, top + TileSize - FrameWidth, TileSize, FrameWidth) >= 8) framedEdges++;
        if (Sum(total, width, left, top, FrameWidth, TileSize) >= 8) framedEdges++;
        if (Sum(total, width, left + TileSize - FrameWidth, top, FrameWidth, TileSize) >= 8) framedEdges++;
        // At least three of the four 3-pixel edge strips need 8 or more matching pixels.
        return framedEdges >= 3;
    }

    static bool HasSideFrames(int[] total, int width, Rectangle tile, bool strict)
    {
        // Checks 8-row bands starting 5, 15 and 25 rows down. In strict mode each side needs 8;
        // otherwise both sides together need 8.
        for (int offset = 5; offset <= 25; offset += 10)
        {
            int top = tile.Top + offset;
            int left = Sum(total, width, tile.Left, top, FrameWidth, 8);
            int right = Sum(total, width, tile.Right - FrameWidth, top, FrameWidth, 8);
            if (strict ? Math.Min(left, right) < 8 : left + right < 8) return false;
        }
        return true;
    }

    bool SquareInscription(PixelBuffer image, Rectangle tile)
    {
        if (inscription == null) return false;
        foreach (int dy in GlyphOffsets)
            foreach (int dx in GlyphOffsets)
            {
                // Averages 2×2 blocks of r + 2g + b; dividing by 16 keeps the values within 0–255.
                var samples = new float[InscriptionSide * InscriptionSide];
                for (int sy = 0; sy < InscriptionSide; sy++)
                    for (int sx = 0; sx < InscriptionSide; sx++)
                    {
                        int sum = 0;
                        for (int by = 0; by < 2; by++)
                            for (int bx = 0; bx < 2; bx++)
                            {
                                uint pixel = image.GetArgb(tile.Left + Padding + dx + sx * 2 + bx, tile.Top + Padding + dy + sy * 2 + by);
                                sum += ((int)(pixel >> 16) & 255) + 2 * ((int)(pixel >> 8) & 255) + ((int)pixel & 255);
                            }
                        samples[sy * InscriptionSide + sx] = sum / 16f;
                    }
                if (CorrelationMath.PearsonCorrelation(samples, inscription) >= 0.83) return true;
            }
        return false;
    }

    RuneModel ReadRune(PixelBuffer image, Rectangle tile)
    {
        bool crown;
        var response = Response(image, tile, out crown);
        double best, lead, cross;
        var match = Match(response, false, out best, out lead, out cross);
        // First pass on the 15-row glyph. A tile is accepted on a clear lead or, for a violet
        // model in crown mode, on a clear lead over the other violet models only.
        if (best >= MinimumMatch && (lead >= MinimumLead
            || (crown && match.violet && cross >= MinimumLead))) return match;
        // Otherwise only a strong Opulent or Wisdom result earns a full 18-row pass, and that pass
        // accepts Opulent alone.
        if (best < MinimumOpulentMatch || (match.id != "Opulent" && match.id != "Wisdom")) return null;
        match = Match(response, true, out best, out lead, out cross);
        return match.id == "Opulent" && best >= MinimumOpulentMatch && lead >= MinimumLead ? match : null;
    }

    RuneModel Match(float[] response, bool fullGlyph, out double best, out double lead, out double cross)
    {
        var scores = new double[models.Length];
        foreach (int side in GlyphSizes)
            foreach (int dy in GlyphOffsets)
                foreach (int dx in GlyphOffsets)
                {
                    var samples = new float[SampleSize * SampleSize];
                    for (int row = 0; row < SampleSize; row++)
                        for (int column = 0; column < SampleSize; column++)
                        {
                            // Nearest sampling of a square centred in the tile. Side 26 with dx -2
                            // spans columns 4 to 4 + 43 * 26 / 44 = 29, and side 32 with dx 2 ends
                            // at 36, so every placement stays inside the tile.
                            int x = (TileSize - side) / 2 + dx + (2 * column + 1) * side / (2 * SampleSize);
                            int y = (TileSize - side) / 2 + dy + (2 * row + 1) * side / (2 * SampleSize);
                            samples[row * SampleSize + column] = response[y * TileSize + x];
                        }
                    var glyph = Downsample(Sharpen(samples), fullGlyph ? GlyphWidth : GlyphWidth - 3);
                    // Each model keeps its best correlation over all placements. Scores start at
                    // 0, so negative correlations count as 0.
                    for (int i = 0; i < models.Length; ++i)
                        scores[i] = Math.Max(scores[i], CorrelationMath.PearsonCorrelation(glyph, fullGlyph ? models[i].FullGlyph : models[i].Glyph));
                }
        int index = 0;
        best = 0;
        double second = 0;
        for (int i = 0; i < scores.Length; ++i)
        {
            // A tie leaves lead 0. If every score is 0, model 0 is returned with best 0.
            if (scores[i] > best)
            {
                second = best;
                best = scores[i];
                index = i;
            }
            else if (scores[i] > second) second = scores[i];
        }
        lead = best - second;
        cross = best;
        // For a violet winner, cross is its margin over the nearest other violet model; otherwise
        // cross equals best.
        if (models[index].violet)
        {
            for (int i = 0; i < models.Length; ++i)
                if (i != index && models[i].violet) cross = Math.Min(cross, best - scores[i]);
        }
        return models[index];
    }

    static float[] Sharpen(float[] image)
    {
        var output = new float[image.Length];
        // Weighted 3×3 sum with 1-2-1 weights per axis, totalling 16. The untouched 0 border falls
        // outside Downsample's crop.
        for (int y = 1; y + 1 < SampleSize; ++y)
            for (int x = 1; x + 1 < SampleSize; ++x)
            {
                int i = y * SampleSize + x;
                output[i] = 4 * image[i] + 2 * (image[i - 1] + image[i + 1] + image[i - SampleSize] + image[i + SampleSize])
                    + image[i - SampleSize - 1] + image[i - SampleSize + 1] + image[i + SampleSize - 1] + image[i + SampleSize + 1];
            }
        return output;
    }

    static float[] Downsample(float[] image, int rows)
    {
        var reduced = new float[GlyphWidth * rows];
        for (int row = 0; row < rows; ++row)
            Array.Copy(image, (row + 2) * SampleSize + 2, reduced, row * GlyphWidth, GlyphWidth);
        return reduced;
    }

    static float[] Response(PixelBuffer image, Rectangle tile, out bool crown)
    {
        var reds = new int[tile.Width * tile.Height];
        var greens = new int[reds.Length];
        var blues = new int[reds.Length];
        var saturation = new int[reds.Length];
        for (int y = 0; y < tile.Height; ++y)
            for (int x = 0; x < tile.Width; ++x)
            {
                int index = y * tile.Width + x;
                uint pixel = image.GetArgb(tile.X + x, tile.Y + y);
                reds[index] = (int)(pixel >> 16) & 255;
                greens[index] = (int)(pixel >> 8) & 255;
                blues[index] = (int)pixel & 255;
                int brightest = Math.Max(reds[index], Math.Max(greens[index], blues[index]));
                int darkest = Math.Min(reds[index], Math.Min(greens[index], blues[index]));
                saturation[index] = brightest == 0 ? 0 : 255 * (brightest - darkest) / brightest;
            }
        var response = new float[reds.Length];
        int crownPixels = 0;
        for (int i = 0; i < reds.Length; ++i)
        {
            int spread = Math.Min(reds[i], blues[i]) - greens[i];
            // A crown pixel has red and blue both at least 15 above green, with blue at least red.
            // Its response is that margin.
            if (spread >= 15 && blues[i] >= reds[i])
            {
                response[i] = spread;
                ++crownPixels;
            }
        }
        // Needs 1/40 of the tile, which for 1444 pixels is 36.
        crown = crownPixels >= reds.Length / 40;
        if (crown) return response;

        int red = MedianLevel(reds);
        int green = MedianLevel(greens);
        int blue = MedianLevel(blues);
        int medianSaturation = MedianLevel(saturation);
        for (int i = 0; i < reds.Length; ++i)
        {
            int darkness = red + green + blue - reds[i] - greens[i] - blues[i];
            // Otherwise the response is the larger of darkness below the median colour (capped at
            // 380) and three times the saturation above the median, never below 0.
            response[i] = Math.Max(0, Math.Max(Math.Min(380, darkness), 3 * (saturation[i] - medianSaturation)));
        }
        return response;
    }

    static int MedianLevel(int[] channel)
    {
        var histogram = new int[256];
        foreach (var value in channel) ++histogram[value];
        int accumulated = 0;
        for (int level = 0; level < histogram.Length; ++level)
        {
            accumulated += histogram[level];
            // With 1444 values, this returns the level of the 723rd smallest.
            if (accumulated > channel.Length / 2) return level;
        }
        return 0;
    }

    sealed class RuneModel
    {
        /// <summary>
        /// Set by the constructor; the lowercase properties bind to the manifest JSON.
        /// </summary>
        public float[] Glyph;
        public float[] FullGlyph;
        public string id { get; set; }
        public string category { get; set; }
        public string mask { get; set; }
        public bool violet { get; set; }
    }

    struct TileCandidate
    {
        public Rectangle Tile;
        public int Score;
    }
}
}
