/*
 * Defines the shared colour palette and font helper, plus a flat button that paints itself. The
 * button uses the palette for its hover fill, outline, text and focus ring, and repaints on mouse
 * enter and leave.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace Automation {

  /// <summary>
  /// These are mutable static fields, so an assignment anywhere changes every control painted
  /// afterwards.
  /// </summary>
  static class Theme {
    public static Color Background = Color.FromArgb(17, 17, 14);
    public static Color Panel = Color.FromArgb(22, 21, 18);
    public static Color Surface = Color.FromArgb(35, 34, 29);
    public static Color Line = Color.FromArgb(71, 69, 56);
    public static Color Gold = Color.FromArgb(255, 227, 199);
    public static Color Muted = Color.FromArgb(159, 157, 138);
    public static Color Text = Color.FromArgb(230, 230, 223);

    /// <summary>
    /// Each call creates a new Font that the caller owns and must dispose.
    /// </summary>
    public static Font CreateUiFont(float size) {
      return new Font("Segoe UI", size, FontStyle.Regular);
    }
  }

  class HoverButton : Button {
    bool hover;
    protected override bool ShowFocusCues { get { return false; } }
    public HoverButton() { SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }
    protected override void OnMouseEnter(EventArgs e) { hover = true; base.OnMouseEnter(e); Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; base.OnMouseLeave(e); Invalidate(); }
    protected override void OnPaint(PaintEventArgs e) {
      // The outline is one pixel smaller because DrawRectangle draws Width + 1 by Height + 1
      // pixels.
      var outline = new Rectangle(0, 0, Width - 1, Height - 1);
      using(var brush = new SolidBrush(hover ? Color.FromArgb(49, 48, 42) : BackColor))
        e.Graphics.FillRectangle(brush, ClientRectangle);
      using(var pen = new Pen(hover ? Theme.Gold : Theme.Line))
        e.Graphics.DrawRectangle(pen, outline);
      // A button whose BackColor is exactly this value gets a 2 px gold bar along its bottom edge,
      // inset 8 px from each side.
      if(BackColor == Color.FromArgb(77, 62, 40)) {
        using(var pen = new Pen(Theme.Gold, 2))
          e.Graphics.DrawLine(pen, 8, Height - 2, Width - 9, Height - 2);
      }
      // Disabled buttons draw their text in Muted instead of ForeColor.
      TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle,
        Enabled ? ForeColor : Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
      // The focus ring is inset 3 px so it sits inside the outline.
      if(Focused)
        using(var pen = new Pen(Theme.Gold))
          e.Graphics.DrawRectangle(pen, 3, 3, Width - 7, Height - 7);
    }
  }
}
