/*
 * Paints a checkbox as a toggle switch: a rounded track at the left, a round knob whose side and
 * colours follow Checked, and wrapped text to the right. Focus cues are suppressed and replaced by
 * its own gold focus rectangle around the text.
 */
using Automation;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
namespace Widgets {
/// <summary>Modern switch whose visual state is painted (no default checkbox glyph).</summary>
internal class SwitchCheckBox : CheckBox {
    protected override bool ShowFocusCues => false;

    public SwitchCheckBox() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Cursor = Cursors.Hand;
        MinimumSize = new Size(0, 30);
    }
    /// <summary>
    /// Adds 30 px of width for the track to the base preferred size and keeps the height at least
    /// 30.
    /// </summary>
    public override Size GetPreferredSize(Size proposed) {
        Size size = base.GetPreferredSize(proposed);
        return new Size(size.Width + 30, Math.Max(30, size.Height));
    }
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Centres the 20 px-high track vertically; the 34 px-wide track starts at x=1.
        int y = (Height - 20) / 2;
        using(GraphicsPath path = RoundedPath.CreateRoundedPath(new RectangleF(1, y, 34, 20), 10))
            using(SolidBrush brush = new SolidBrush(Checked ? Theme.Gold : Theme.Line)) g.FillPath(brush, path);
        using(SolidBrush brush = new SolidBrush(Checked ? Theme.Background : Theme.Text))
            g.FillEllipse(brush, Checked ? 18 : 4, y + 3, 14, 14);
        // Text starts at x=46, right of the track, and turns muted when the control is disabled.
        TextRenderer.DrawText(g, Text, Font, new Rectangle(46, 0, Math.Max(0, Width - 46), Height), Enabled ? ForeColor : Theme.Muted, TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        if (Focused) using(Pen pen = new Pen(Theme.Gold)) g.DrawRectangle(pen, 43, 2, Math.Max(1, Width - 46), Height - 5);
    }
}
}
