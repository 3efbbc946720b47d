using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace App.Vision;

/// <summary>Reads the level numeral of a cell from the glyph strips of the gem models.</summary>
internal sealed class ImageSolver
{
    internal sealed class LevelMatch { public int Level; public double Score; public double Margin; }

    readonly List<KeyValuePair<int, float[]>> glyphs = new();

    public ImageSolver(string gemModelsJson)
    {
        foreach (var sample in new JavaScriptSerializer { MaxJsonLength = 2000000 }.Deserialize<List<GemRecognizer.GemSample>>(File.ReadAllText(gemModelsJson)))
        {
            var rgb = Convert.FromBase64String(sample.rgb);
            using var bmp = new Bitmap(48, 48);
            for (int y = 0; y < 48; y++) for (int x = 0; x < 48; x++) { int i = (y * 48 + x) * 3; bmp.SetPixel(x, y, Color.FromArgb(rgb[i], rgb[i + 1], rgb[i + 2])); }
            glyphs.Add(new KeyValuePair<int, float[]>(sample.level, GemRecognizer.Glyph(bmp)));
        }
    }

    /// <summary>Best level needs a glyph score of .79 and a lead of .035 over the next level, as in GemRecognizer.</summary>
    public LevelMatch MatchLevel(Bitmap image, Rectangle rect)
    {
        if (rect.Width < 15 || rect.Height < 15 || !new Rectangle(Point.Empty, image.Size).Contains(rect)) return null;
        float[] glyph;
        using (var crop = new Bitmap(48, 48))
        {
            using (var g = Graphics.FromImage(crop)) { g.InterpolationMode = InterpolationMode.HighQualityBilinear; g.DrawImage(image, new Rectangle(0, 0, 48, 48), rect, GraphicsUnit.Pixel); }
            glyph = GemRecognizer.Glyph(crop);
        }
        var levels = glyphs.GroupBy(v => v.Key).Select(l => new { Level = l.Key, Score = l.Max(v => GemRecognizer.GlyphScore(glyph, v.Value)) }).OrderByDescending(l => l.Score).ToList();
        if (levels.Count == 0) return null;
        double margin = levels[0].Score - (levels.Count > 1 ? levels[1].Score : 0);
        return levels[0].Score >= .79 && margin >= .035 ? new LevelMatch { Level = levels[0].Level, Score = levels[0].Score, Margin = margin } : null;
    }

    public int? RecognizeLevel(Bitmap image, Rectangle rect) => MatchLevel(image, rect)?.Level;
}
