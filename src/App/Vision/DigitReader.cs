using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace App.Vision;

/// <summary>
/// Reads the white stack count in the top-left corner of a cell by matching column-separated glyphs
/// against the binary digit samples.
/// </summary>
internal sealed class DigitReader
{
    internal sealed class GlyphSample
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public string Bits { get; set; }
        public string digit { get; set; }
    }

    readonly List<GlyphSample> samples = new();
    public bool Available { get; }
    /// <summary>Largest spread between the brightest and darkest channel of a text pixel.</summary>
    public int Chroma { get; set; } = 24;
    /// <summary>Height of the text band under the cell top, in reference pixels.</summary>
    public int RegionHeight { get; set; } = 26;
    public bool RoundBaselineTolerance { get; set; }
    public bool FilterWeakWhiteArtwork { get; set; }

    public DigitReader(string samplesJsonPath)
    {
        try { LoadExtraSamples(samplesJsonPath); Available = samples.Count > 0; }
        catch (Exception) { samples.Clear(); }
    }

    public void LoadExtraSamples(string path)
    {
        var loaded = new JavaScriptSerializer { MaxJsonLength = 16000000 }.Deserialize<List<GlyphSample>>(File.ReadAllText(path));
        if (loaded.Any(s => string.IsNullOrEmpty(s.digit) || s.Width <= 0 || s.Height <= 0 || s.Bits == null || s.Bits.Length != s.Width * s.Height))
            throw new InvalidDataException("Invalid digit samples: " + path);
        samples.AddRange(loaded.Select(Trim).Where(s => s != null));
    }

    /// <summary>Cuts a sample to the bounds of its set bits, as glyph boxes are cut from the screen.</summary>
    static GlyphSample Trim(GlyphSample sample)
    {
        int left = sample.Width, top = sample.Height, right = -1, bottom = -1;
        for (int y = 0; y < sample.Height; y++)
            for (int x = 0; x < sample.Width; x++)
                if (sample.Bits[y * sample.Width + x] == '1') { left = Math.Min(left, x); right = Math.Max(right, x); top = Math.Min(top, y); bottom = Math.Max(bottom, y); }
        if (right < 0) return null;
        var bits = new System.Text.StringBuilder();
        for (int y = top; y <= bottom; y++) bits.Append(sample.Bits, y * sample.Width + left, right - left + 1);
        return new GlyphSample { Width = right - left + 1, Height = bottom - top + 1, Bits = bits.ToString(), digit = sample.digit };
    }

    public long? ReadNumber(Bitmap bitmap, Rectangle region, Size baseSize, Rectangle window) => ReadNumberWithOptions(bitmap, region, baseSize, window, 190, null, .84);

    /// <summary>
    /// threshold is the darkest channel a text pixel needs; maxX limits the text to the first maxX reference
    /// pixels of the cell; each glyph must score minScore against its best sample.
    /// </summary>
    public long? ReadNumberWithOptions(Bitmap bitmap, Rectangle region, Size baseSize, Rectangle window, int threshold, int? maxX, double minScore)
    {
        if (!Available) return null;
        Rectangle cell = Widgets.DigitReader.ScaleRegion(region, baseSize, window);
        double scale = cell.Height / (double)region.Height;
        var band = new Rectangle(cell.X, cell.Y, maxX.HasValue ? Math.Min(cell.Width, (int)Math.Round(maxX.Value * scale)) : cell.Width, Math.Min(cell.Height, (int)Math.Round(RegionHeight * scale)));
        band.Intersect(new Rectangle(Point.Empty, bitmap.Size));
        if (band.Width < 3 || band.Height < 3) return null;
        var pixels = new PixelBuffer(bitmap, band);
        var on = new bool[band.Width, band.Height];
        var peak = new int[band.Width];
        for (int y = 0; y < band.Height; y++)
            for (int x = 0; x < band.Width; x++)
            {
                Color color = pixels.GetColor(x, y);
                int low = Math.Min(color.R, Math.Min(color.G, color.B)), high = Math.Max(color.R, Math.Max(color.G, color.B));
                if (low < threshold || high - low > Chroma) continue;
                on[x, y] = true; peak[x] = Math.Max(peak[x], low);
            }
        double minHeight = samples.Min(s => s.Height) * scale * .6;
        string digits = ""; int? baseline = null; int lastRight = -1, lastHeight = 0;
        for (int x = 0; x < band.Width; x++)
        {
            if (!Column(on, x, band.Height)) continue;
            int left = x, top = band.Height, bottom = -1, count = 0, strongest = 0;
            for (; x < band.Width && Column(on, x, band.Height); x++)
                for (int y = 0; y < band.Height; y++)
                    if (on[x, y]) { top = Math.Min(top, y); bottom = Math.Max(bottom, y); count++; strongest = Math.Max(strongest, peak[x]); }
            // Specks shorter than the smallest glyph are noise, not digits.
            if (count < 4 || bottom - top + 1 < minHeight || FilterWeakWhiteArtwork && strongest < 240) continue;
            // A wide gap after the number ends it; anything further right is artwork.
            if (digits.Length > 0 && left - lastRight > lastHeight) break;
            var box = new Rectangle(left, top, x - left, bottom - top + 1);
            var best = samples.Select(s => new { s.digit, Score = Score(on, box, s) }).OrderByDescending(m => m.Score).First();
            if (best.Score < minScore) return null;
            int tolerance = RoundBaselineTolerance ? 1 : 0;
            if (baseline.HasValue && Math.Abs(baseline.Value - box.Bottom) > tolerance) return null;
            baseline ??= box.Bottom;
            digits += best.digit; lastRight = x; lastHeight = box.Height;
        }
        return digits.Length > 0 && digits.Length < 19 && long.TryParse(digits, out long value) ? value : null;
    }

    static bool Column(bool[,] on, int x, int height)
    {
        for (int y = 0; y < height; y++) if (on[x, y]) return true;
        return false;
    }

    /// <summary>
    /// The sample is scaled to the glyph height and laid over the box from its left edge; the score is the
    /// share of agreeing pixels over the wider of the two.
    /// </summary>
    static double Score(bool[,] on, Rectangle box, GlyphSample sample)
    {
        double scale = box.Height / (double)sample.Height;
        int width = Math.Max(1, (int)Math.Round(sample.Width * scale)), span = Math.Max(width, box.Width), agree = 0;
        for (int y = 0; y < box.Height; y++)
            for (int x = 0; x < span; x++)
            {
                bool seen = x < box.Width && on[box.X + x, box.Y + y];
                int sx = (int)(x / scale), sy = (int)(y / scale);
                bool wanted = x < width && sx < sample.Width && sy < sample.Height && sample.Bits[sy * sample.Width + sx] == '1';
                if (seen == wanted) agree++;
            }
        return agree / (double)(span * box.Height);
    }
}
