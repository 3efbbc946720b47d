/*
 * Draws animated grade badges. RenderBadge picks a frame style from the grade's first letter and
 * draws it in a fixed 45×32 design space, scaled to the requested size. It then lays the outlined
 * label over the frame. A wave phase from 0 to 1 drives two effects: the cosine glow used by the
 * A, B and default frames, and the sweeping highlight of the S shimmer brush. A trailing plus or
 * minus thickens or thins strokes. ComputeBadgeBounds places the badge inside a header rectangle
 * found by HeaderLocator, using the same scale rounding.
 */
namespace Widgets
{
    using System;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Drawing.Imaging;

    static class BadgeRenderer
    {
        /// <summary>
        /// Only the first character decides the colour, and anything other than S, A or B falls to
        /// the green default. An empty string throws IndexOutOfRangeException at value[0].
        /// </summary>
        internal static Color GradeColor(string value)
        {
            switch (value[0])
            {
                case 'S': return Color.FromArgb(245, 193, 78);
                case 'A': return Color.FromArgb(255, 103, 96);
                case 'B': return Color.FromArgb(255, 219, 88);
                default: return Color.FromArgb(114, 210, 118);
            }
        }
        internal static string UseMinusSign(string number)
        {
            // Swaps each ASCII hyphen for the Unicode minus sign, so DrawLabel renders grades such
            // as B- with a typographic minus.
            return number.Replace('-', '−');
        }
        internal static Rectangle ComputeBadgeBounds(ScanCandidate result)
        {
            // At scale 1 with Area at 100,50 sized 300×40, this gives gap 45, height 32 and width
            // 37. The badge is therefore 45×32 at X 400−37−45 = 318 and Y 50+(40−32)/2 = 54,
            // vertically centred and ending 37 pixels short of the right edge.
            int gap = HeaderLocator.ScaleValue(45, result.Scale), height = HeaderLocator.ScaleValue(32, result.Scale), width = HeaderLocator.ScaleValue(37, result.Scale);
            return new Rectangle(result.Area.Right - width - gap, result.Area.Top + (result.Area.Height - height) / 2, gap, height);
        }
        internal static Bitmap RenderBadge(string value, Size size, float wave)
        {
            var bitmap = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppPArgb);
            using (var graphics = Graphics.FromImage(bitmap))
            using (var font = new FontFamily("Segoe UI"))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Frame coordinates are written for BadgeArea, so scaling by size over 45×32 fits
                // them to any output; a 90×64 bitmap doubles every point and pen width.
                graphics.ScaleTransform((float)size.Width / BadgeArea.Width, (float)size.Height / BadgeArea.Height);
                var color = GradeColor(value);
                // A trailing '+' gives 1 and a trailing '-' gives -1; each frame adds a small
                // multiple of this to its stroke widths and diamond sizes.
                int sign = value.EndsWith("+", StringComparison.Ordinal) ? 1 : value.EndsWith("-", StringComparison.Ordinal) ? -1 : 0;
                // The glow follows a raised cosine of the wave: 0 at wave 0 and 1, 0.5 at wave
                // 0.25, and 1 at wave 0.5.
                float glow = (1f - (float)Math.Cos(wave * 2f * Math.PI)) / 2f;
                // S grades use the moving gradient brush for both the frame and the label; the
                // brush is disposed only after both have drawn.
                using (Brush solid = value[0] != 'S' ? (Brush)new SolidBrush(color) : CreateShimmerBrush(wave))
                {
                    switch (value[0])
                    {
                        case 'S': DrawCrownFrame(graphics, solid, sign); break;
                        case 'A': DrawGemFrame(graphics, color, glow, sign); break;
                        case 'B': DrawChaseFrame(graphics, color, wave, glow, sign); break;
                        default: DrawCornerFrame(graphics, color, glow, sign); break;
                    }
                    // The label is drawn last, at 18 design units, so it sits above whichever
                    // frame was drawn.
                    DrawLabel(graphics, font, value, solid, BadgeArea, 18f);
                }
            }
            return bitmap;
        }
        internal static void DrawLabel(Graphics graphics, FontFamily family, string text, Brush brush, Rectangle area, float em)
        {
            using (var path = new GraphicsPath())
            using (var shadow = new Pen(Color.FromArgb(235, 12, 10, 9), em * 0.14f) { LineJoin = LineJoin.Round })
            using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                path.AddString(UseMinusSign(text), family, 1, em, area, format);
                // The text becomes a bold path (style 1), so one shape can be stroked and then
                // filled. The dark stroke, 0.14 em wide (2.52 at 18), goes first; the fill then
                // covers its inner half and leaves a dark rim.
                graphics.DrawPath(shadow, path);
                graphics.FillPath(brush, path);
            }
        }
        static void DrawCrownFrame(Graphics graphics, Brush signal, int sign)
        {
            using (var path = new GraphicsPath())
            using (var outline = new Pen(Color.FromArgb(195, 245, 193, 78), 0.85f))
            using (var glow = new Pen(Color.FromArgb(110, 247, 169, 32), 3.6f))
            using (var pen = new Pen(signal, 1.65f + 0.2f * sign))
            {
                path.AddPolygon(new[] { new Point(9,3), new Point(19,3), new Point(22,1), new Point(26,3), new Point(36,3), new Point(43,10), new Point(43,22), new Point(36,29), new Point(26,29), new Point(22,31), new Point(19,29), new Point(9,29), new Point(2,22), new Point(2,10) });
                // The wide translucent glow is drawn first so the outlined border lies on top of
                // it.
                graphics.DrawPath(glow, path);
                DrawOutlined(graphics, pen, path);
                graphics.DrawPolygon(outline, new[] { new Point(10,6), new Point(35,6), new Point(40,11), new Point(40,21), new Point(35,26), new Point(10,26), new Point(5,21), new Point(5,11) });
                // Diamonds sit near the crown's left and right tips at mid height; their
                // half-diagonal grows with a plus and shrinks with a minus.
                FillDiamond(graphics, signal, 4.5f, 16f, 2.1f + 0.35f * sign);
                FillDiamond(graphics, signal, 40.5f, 16f, 2.1f + 0.35f * sign);
            }
        }
        static void DrawGemFrame(Graphics graphics, Color color, float glow, int sign)
        {
            using (var path = new GraphicsPath())
            using (var pen = new Pen(Color.FromArgb(215 + (int)(32 * glow), color), 1.45f + 0.12f * sign))
            using (var spark = new SolidBrush(Color.FromArgb(140 + (int)(100 * glow), 255,153,140)))
            {
                path.AddPolygon(new[] { new Point(7,4), new Point(38,4), new Point(42,8), new Point(40,23), new Point(32,27), new Point(22,30), new Point(13,27), new Point(5,23), new Point(3,8) });
                DrawOutlined(graphics, pen, path);
                // The spark diamond sits at the top centre; the two short strokes after it add
                // facet lines inside the top corners with the same pen.
                FillDiamond(graphics, spark, 22.5f, 4f, 1.8f + 0.2f * sign);
                graphics.DrawLines(pen, new[] { new Point(5,10), new Point(7,7), new Point(13,7) });
                graphics.DrawLines(pen, new[] { new Point(32,7), new Point(38,7), new Point(40,10) });
            }
        }
        static void DrawChaseFrame(Graphics graphics, Color color, float glow, float chase, int sign)
        {
            using (var path = new GraphicsPath())
            using (var glyph = new Pen(Color.FromArgb(195, color), 1.1f + 0.1f * sign))
            using (var pen = new Pen(Color.FromArgb((int)(220 * chase), 255, 239, 164), 1.55f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                path.AddPolygon(new[] { new Point(7,5), new Point(38,5), new Point(42,9), new Point(42,23), new Point(38,27), new Point(7,27), new Point(3,23), new Point(3,9) });
                DrawOutlined(graphics, glyph, path);
                // The highlight dash slides along the bottom edge, starting at x 8 when glow is 0
                // and at x 31 when it is 1; its alpha is 220 times chase.
                float x = 8 + 23 * glow;
                graphics.DrawLine(pen, x, 27, x + 6, 27);
            }
        }
        static void DrawCornerFrame(Graphics graphics, Color color, float glow, int sign)
        {
            using (var path = new GraphicsPath())
            using (var pen = new Pen(Color.FromArgb(155 + (int)(45 * glow), color), 0.95f + 0.1f * sign))
            {
                // Four open figures form corner brackets, and StartFigure keeps each one from
                // being joined to the previous one.
                path.AddLines(new[] { new Point(4,11), new Point(4,6), new Point(12,6) });
                path.StartFigure(); path.AddLines(new[] { new Point(33,6), new Point(41,6), new Point(41,11) });
                path.StartFigure(); path.AddLines(new[] { new Point(41,21), new Point(41,26), new Point(33,26) });
                path.StartFigure(); path.AddLines(new[] { new Point(12,26), new Point(4,26), new Point(4,21) });
                DrawOutlined(graphics, pen, path);
            }
        }
        static void DrawOutlined(Graphics graphics, Pen pen, GraphicsPath path)
        {
            // A dark pen 1.6 units wider is drawn underneath, leaving a 0.8-unit dark edge on each
            // side of the coloured stroke.
            using (var dark = new Pen(Color.FromArgb(200, 13,11,10), pen.Width + 1.6f) { LineJoin = LineJoin.Round })
                graphics.DrawPath(dark, path);
            graphics.DrawPath(pen, path);
        }
        static LinearGradientBrush CreateShimmerBrush(float wave)
        {
            // The two Goldenrod end colours are replaced by the InterpolationColors blend set
            // below.
            var brush = new LinearGradientBrush(BadgeArea, Color.Goldenrod, Color.Goldenrod, LinearGradientMode.Horizontal);
            // The peak runs from −0.3 to 1.3 as wave goes from 0 to 1, so the highlight starts and
            // ends outside the badge.
            float peak = wave * 1.6f - 0.3f;
            Color[] colours = new Color[9]; float[] positions = new float[9];
            for (int i = 0; i < positions.Length; i++)
            {
                positions[i] = i / 8f;
                // Brightness falls to zero a third of the width away from the peak. At wave 0.5
                // the peak is 0.5, so position 0.5 gets 1 and position 0.25 gets 0.25.
                float bright = Math.Max(0f, 1f - Math.Abs(positions[i] - peak) * 3f);
                // Each channel blends from base gold 226,165,57 at brightness 0 to 255,251,199 at
                // brightness 1.
                colours[i] = Color.FromArgb((int)(226 + 29 * bright), (int)(165 + 86 * bright), (int)(57 + 142 * bright));
            }
            brush.InterpolationColors = new ColorBlend { Colors = colours, Positions = positions };
            return brush;
        }
        /// <summary>
        /// Design space for all frame coordinates; RenderBadge scales it to the output size, and
        /// the shimmer gradient spans its width.
        /// </summary>
        static readonly Rectangle BadgeArea = new Rectangle(0, 0, 45, 32);
        static void FillDiamond(Graphics graphics, Brush brush, float x, float y, float size)
        {
            // size is the half-diagonal: the four points lie that far above, right of, below and
            // left of the centre.
            graphics.FillPolygon(brush, new[] { new PointF(x,y-size), new PointF(x+size,y), new PointF(x,y+size), new PointF(x-size,y) });
        }
    }
}
