using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;

namespace App.Vision;

internal static class BitmapTools
{
    /// <summary>The empty stash-12 capture with the 631x631 item grid of another capture moved into its grid.</summary>
    public static Bitmap LoadComposite(string folder)
    {
        using var empty = new Bitmap(Path.Combine(folder, "image(20261030-155859).png"));
        using var items = new Bitmap(Path.Combine(folder, "image(20261030-155059).png"));
        var composite = new Bitmap(empty);
        using (var g = Graphics.FromImage(composite))
            g.DrawImage(items, new Rectangle(17, 162, 631, 631), new Rectangle(3, 37, 631, 631), GraphicsUnit.Pixel);
        return composite;
    }

    /// <summary>
    /// Draws the capture on a black client: "*-height" fits the height, "*-width" the width; "left-*" anchors
    /// it at the top-left, "center-*" centres it. area receives where the capture landed.
    /// </summary>
    public static Bitmap ResizeToFit(Bitmap capture, Size client, string variant, out Rectangle area)
    {
        double scale = variant.EndsWith("-width") ? client.Width / (double)capture.Width : client.Height / (double)capture.Height;
        var size = new Size((int)Math.Round(capture.Width * scale), (int)Math.Round(capture.Height * scale));
        var origin = variant.StartsWith("center") ? new Point((client.Width - size.Width) / 2, (client.Height - size.Height) / 2) : Point.Empty;
        area = new Rectangle(origin, size);
        var result = new Bitmap(client.Width, client.Height);
        using (var g = Graphics.FromImage(result))
        {
            g.Clear(Color.Black);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.DrawImage(capture, area);
        }
        return result;
    }
}
