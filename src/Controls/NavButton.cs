/*
 * Paints a 36-pixel rounded navigation button with a hand-drawn icon chosen by Direction: 0 gives
 * a left arrow, 1 a right arrow, and any other value a circular reload arrow.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Automation;
using Widgets;

namespace Controls
{
	/// <summary>
	/// Круглая кнопка Назад/Вперёд/Обновить.
	/// </summary>
	internal class NavButton: HoverButton
	{
		/// <summary>
		/// The constructor also picks the accessible name from this value.
		/// </summary>
		internal int Direction;
		protected override bool ShowFocusCues { get { return false; } }
		public NavButton(int dir) { Direction = dir; Size = new Size(36, 36); Margin = new Padding(0, 0, 7, 0); AccessibleName = dir == 0 ? "Назад" : dir == 1 ? "Вперёд" : "Перезагрузить"; }

		protected override void OnPaint(PaintEventArgs e)
		{
			// All icon coordinates are fixed around the centre (18, 18) of the 36-pixel size set
			// in the constructor.
			Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.Clear(Parent.BackColor);
			using (GraphicsPath path = RoundedPath.CreateRoundedPath(new RectangleF(1, 1, Width - 2, Height - 2), 11))
			{ using (SolidBrush brush = new SolidBrush(Theme.Surface)) g.FillPath(brush, path); using (Pen pen = new Pen(Focused ? Theme.Gold : Theme.Line)) g.DrawPath(pen, path); }
			using (Pen pen = new Pen(Enabled ? Theme.Gold : Theme.Muted, 1.7f)) { pen.StartCap = pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
				// d mirrors the arrow: for 0 the shaft runs from x 25 to x 11 and the head meets
				// at (11, 18), pointing left. Otherwise a 290-degree arc starting at 35 degrees
				// leaves a 70-degree gap on the right, where the two lines draw the head.
				if (Direction < 2) { int d = Direction == 0 ? -1 : 1; g.DrawLine(pen, 18 - d * 7, 18, 18 + d * 7, 18); g.DrawLines(pen, new[] { new Point(18 + d * 2, 13), new Point(18 + d * 7, 18), new Point(18 + d * 2, 23) }); }
				else { g.DrawArc(pen, 11, 11, 14, 14, 35, 290); g.DrawLines(pen, new[] { new Point(25, 10), new Point(25, 16), new Point(19, 16) }); }
			}
		}
	}
}
