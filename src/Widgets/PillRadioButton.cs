/*
 * Paints a radio button as a rounded card with centred text, keeping normal RadioButton
 * checked-state behaviour. When its parent is a HighlightPanel, the parent draws the background
 * and supplies a highlight amount that blends the text colour. Otherwise the card and text colour
 * follow Checked directly.
 */
using Automation;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
namespace Widgets {
/// <summary>Modern selectable card.  It preserves RadioButton semantics while
/// drawing without native black bullets or child-control white backgrounds.</summary>
internal class PillRadioButton : RadioButton {
    protected override bool ShowFocusCues => false;

    public PillRadioButton() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Cursor = Cursors.Hand;
    }
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        // Clearing to the parent's colour, or the theme background when there is no parent, blends
        // the control's corners into its container.
        g.Clear(Parent == null ? Theme.Background : Parent.BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        HighlightPanel panel = Parent as HighlightPanel;
        // The panel receives this control's Location, which is in the panel's coordinates, so it
        // can draw its shared highlight at the right spot.
        if (panel != null) panel.DrawHighlight(g, Location);
        else using (GraphicsPath path = RoundedPath.CreateRoundedPath(new RectangleF(1, 1, Width - 2, Height - 2), 11))
            using(SolidBrush brush=new SolidBrush(Checked?Theme.Surface:Theme.Background)) g.FillPath(brush,path);
        // Without a panel the blend is all-or-nothing: gold when checked, muted otherwise.
        float amount = panel == null ? (Checked ? 1 : 0) : panel.GetHighlightAmount(this);
        TextRenderer.DrawText(g, Text, Font, ClientRectangle, Animator.BlendColor(Theme.Muted, Theme.Gold, amount), TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis);
    }
}
}
