/*
 * Draws a themed drop-down list whose items and selection live in a hidden ComboBox, so item text
 * formatting and selection events come from that stock control. Mouse, key and wheel input only
 * change SelectedIndex. The hidden list then raises its change event, which updates Text, repaints
 * and re-raises SelectedIndexChanged with this control as sender. The open list is a
 * ContextMenuStrip rebuilt on every open and painted by MenuRenderer. RoundedPanel, in the same
 * file, clips itself to a rounded Region rebuilt on each resize.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Automation;
using Widgets;

namespace App.Vision
{
	/// <summary>
	/// Виджет выпадающего списка в стиле приложения.
	/// </summary>
	internal class RoundedComboBox: Control
	{
		/// <summary>
		/// Holds Items and the selection; Visible is set false and it is never added to Controls.
		/// </summary>
		private readonly ComboBox model = new ComboBox();
		/// <summary>
		/// Null until the first open, then replaced by a new strip on each open.
		/// </summary>
		private ContextMenuStrip popup;
		/// <summary>
		/// True while the pointer is over the control, which turns the border gold.
		/// </summary>
		private bool hot;

		public event EventHandler SelectedIndexChanged;
		public ComboBox.ObjectCollection Items { get { return model.Items; } }
		public int SelectedIndex { get { return model.SelectedIndex; } set { model.SelectedIndex = value; } }
		public object SelectedItem { get { return model.SelectedItem; } set { model.SelectedItem = value; } }
		public ComboBoxStyle DropDownStyle { get; set; }
		public FlatStyle FlatStyle { get; set; }
		/// <summary>
		/// Setting true goes through OpenPopup, so its guards apply; setting false closes only a
		/// strip that exists.
		/// </summary>
		public bool DroppedDown { get { return popup != null && popup.Visible; } set { if (value) OpenPopup(); else if (popup != null) popup.Close(); } }
		protected override bool ShowFocusCues { get { return false; } }
		/// <summary>
		/// True only when this control paints itself double-buffered and the hidden list stays
		/// invisible.
		/// </summary>
		internal bool SinglePainter { get { return GetStyle(ControlStyles.UserPaint) && GetStyle(ControlStyles.OptimizedDoubleBuffer) && !model.Visible; } }

		public RoundedComboBox()
		{
			SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			model.Visible = false;
			Size = new Size(200, 32); MinimumSize = new Size(60, 32); BackColor = Theme.Surface; ForeColor = Theme.Gold; Cursor = Cursors.Hand; TabStop = true;
			AccessibleRole = AccessibleRole.ComboBox;
			// Every selection change, whether from input or from callers, reaches
			// OnModelSelectedIndexChanged through this subscription.
			model.SelectedIndexChanged += OnModelSelectedIndexChanged;
		}
		protected override void OnMouseEnter(EventArgs e) { hot = true; Invalidate(); base.OnMouseEnter(e); }
		protected override void OnMouseLeave(EventArgs e) { hot = false; Invalidate(); base.OnMouseLeave(e); }
		protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
		protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
		protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) { Focus(); DroppedDown = !DroppedDown; } }
		/// <summary>
		/// Reporting these keys as input keys makes them arrive in OnKeyDown instead of moving
		/// focus.
		/// </summary>
		protected override bool IsInputKey(Keys key) { switch (key & Keys.KeyCode) { case Keys.Up: case Keys.Down: case Keys.Home: case Keys.End: return true; default: return base.IsInputKey(key); } }
		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			// Because && binds tighter than ||, Alt applies to Down only; each of these keys
			// toggles the list and is swallowed.
			if (e.KeyCode == Keys.F4 || e.KeyCode == Keys.Space || e.KeyCode == Keys.Return || e.Alt && e.KeyCode == Keys.Down) { DroppedDown = !DroppedDown; e.Handled = e.SuppressKeyPress = true; return; }
			if (Items.Count == 0) return;
			int i = SelectedIndex;
			// With nothing selected (-1), Up gives max(0, -2) = 0 and Down gives min(Count-1, 0) =
			// 0, so either key picks the first item.
			if (e.KeyCode == Keys.Up) i = Math.Max(0, i - 1);
			else if (e.KeyCode == Keys.Down) i = Math.Min(Items.Count - 1, i + 1);
			else if (e.KeyCode == Keys.Home) i = 0;
			else if (e.KeyCode == Keys.End) i = Items.Count - 1;
			else return;
			SelectedIndex = i; e.Handled = e.SuppressKeyPress = true;
		}
		// Перейти к элементу по начальной букве, как у обычного ComboBox, и съесть символ.
		protected override void OnKeyPress(KeyPressEventArgs e)
		{ base.OnKeyPress(e); if (!char.IsControl(e.KeyChar)) { int i = model.FindString(e.KeyChar.ToString(), SelectedIndex); if (i >= 0) SelectedIndex = i; e.Handled = true; } }
		/// <summary>
		/// A positive Delta (wheel up) moves one item back and a negative one moves one forward,
		/// clamped to the list. When the control is unfocused, the base handler gets the wheel.
		/// </summary>
		protected override void OnMouseWheel(MouseEventArgs e) { if (Focused && Items.Count > 0) SelectedIndex = Math.Max(0, Math.Min(Items.Count - 1, SelectedIndex - (e.Delta > 0 ? 1 : -1))); else base.OnMouseWheel(e); }

		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
			// Clearing to the parent colour fills the corners left outside the rounded shape.
			g.Clear(Parent == null ? Theme.Background : Parent.BackColor);
			using (GraphicsPath path = RoundedPath.CreateRoundedPath(new RectangleF(1f, 1f, Width - 2, Height - 2), 8))
			{
				using (SolidBrush brush = new SolidBrush(BackColor)) g.FillPath(brush, path);
				// Gold marks focus, hover or an open list; otherwise the line colour is used.
				using (Pen pen = new Pen(Focused || hot || DroppedDown ? Theme.Gold : Theme.Line)) g.DrawPath(pen, path);
			}
			// With nothing selected the control's own Text is shown. The text box starts at x 11
			// and ends 33 pixels before the right edge to leave room for the chevron, so at width
			// 200 it spans 11 to 167.
			TextRenderer.DrawText(g, SelectedIndex < 0 ? Text : model.GetItemText(SelectedItem), Font, new Rectangle(11, 0, Math.Max(1, Width - 44), Height), Enabled ? ForeColor : Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
			// The chevron is centred on x = Width-20; at height 32 its points sit at y 14, 19 and
			// 14.
			using (Pen pen = new Pen(Enabled ? ForeColor : Theme.Muted, 1.5f)) g.DrawLines(pen, new[] { new Point(Width - 25, Height / 2 - 2), new Point(Width - 20, Height / 2 + 3), new Point(Width - 15, Height / 2 - 2) });
		}

		private void OpenPopup()
		{
			// Nothing opens when the control is disabled, empty or already open, so strips never
			// stack.
			if (!Enabled || Items.Count == 0 || DroppedDown) return;
			if (popup != null) popup.Dispose();
			popup = new ContextMenuStrip
			{
				ShowImageMargin = false,
				ShowCheckMargin = false,
				Padding = new Padding(5),
				BackColor = Theme.Panel,
				ForeColor = ForeColor,
				Font = Font,
				Renderer = new MenuRenderer(),
				MinimumSize = new Size(Math.Max(80, Width), 0),
				MaximumSize = new Size(Math.Max(80, Width), 360)
			};
			for (int i = 0; i < Items.Count; i++)
			{
				// A for-loop variable is shared across iterations in C#, so without this copy
				// every click handler would see Items.Count.
				int index = i;
				ToolStripMenuItem item = new ToolStripMenuItem(model.GetItemText(Items[i]));
				item.AutoSize = false;
				// Rows have a fixed height of 32 and are 10 pixels narrower than the control, with
				// a minimum of 70.
				item.Size = new Size(Math.Max(70, Width - 10), 32);
				item.ForeColor = ForeColor;
				item.BackColor = Theme.Panel;
				// Checked marks the current item, which MenuRenderer fills like a hovered row.
				item.Checked = i == SelectedIndex;
				item.Click += delegate { SelectedIndex = index; };
				popup.Items.Add(item);
			}
			popup.Closed += OnPopupClosed;
			// Opens the strip 3 pixels below the control's bottom edge.
			popup.Show(this, new Point(0, Height + 3));
			// Runs after Show so the current row is highlighted in the visible strip.
			if (SelectedIndex >= 0) popup.Items[SelectedIndex].Select();
			// Repaints so the border turns gold while the list is open.
			Invalidate();
		}
		/// <summary>
		/// Disposes the last strip and the hidden list together with the control.
		/// </summary>
		protected override void Dispose(bool disposing) { if (disposing) { if (popup != null) popup.Dispose(); model.Dispose(); } base.Dispose(disposing); }
		private void OnModelSelectedIndexChanged(object sender, EventArgs e) { Text = model.GetItemText(model.SelectedItem); Invalidate(); var handler = SelectedIndexChanged; if (handler != null) handler(this, e); }
		/// <summary>
		/// Repaints so the border drops the open-list colour.
		/// </summary>
		private void OnPopupClosed(object sender, ToolStripDropDownClosedEventArgs e) { Invalidate(); }
	}

	/// <summary>
	/// Paints the drop-down strip: a flat panel background, a rounded outline, a rounded fill
	/// behind the hovered or checked row, and all item text in gold inset by 10 pixels.
	/// </summary>
	internal class MenuRenderer: ToolStripProfessionalRenderer
	{
		protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e) { e.Graphics.Clear(Theme.Panel); }
		protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
		{
			e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
			using (GraphicsPath path = RoundedPath.CreateRoundedPath(new RectangleF(.5f, .5f, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1), 8))
			using (Pen pen = new Pen(Theme.Line)) e.Graphics.DrawPath(pen, path);
		}
		protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
		{
			// Rows that are neither hovered nor checked keep the plain background.
			if (!e.Item.Selected && !(e.Item is ToolStripMenuItem && ((ToolStripMenuItem)e.Item).Checked)) return;
			e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
			using (GraphicsPath path = RoundedPath.CreateRoundedPath(new RectangleF(1, 1, e.Item.Width - 2, e.Item.Height - 2), 6))
			using (SolidBrush brush = new SolidBrush(Theme.Surface)) e.Graphics.FillPath(brush, path);
		}
		protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
		{ TextRenderer.DrawText(e.Graphics, e.Text, e.TextFont, new Rectangle(10, 0, e.Item.Width - 20, e.Item.Height), Theme.Gold, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter); }
	}

	/// <summary>
	/// A panel clipped to a rounded Region built with Radius, with an outline drawn just inside
	/// that Region.
	/// </summary>
	internal class RoundedPanel: Panel
	{
		/// <summary>
		/// Read in OnResize and OnPaint, so a new value reaches the Region only at the next resize.
		/// </summary>
		public int Radius = 18;
		public RoundedPanel()
		{
			DoubleBuffered = true;
			ResizeRedraw = true;
			BackColor = Theme.Panel;
			Padding = new Padding(18);
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			// Widths or heights under 2 pixels keep the previous Region.
			if (Width < 2 || Height < 2) return;
			using (GraphicsPath path = RoundedPath.CreateRoundedPath(new RectangleF(0, 0, Width, Height), Radius))
			{
				// The new Region is assigned before the old one is disposed, so the panel never
				// holds a disposed region.
				Region old = Region; Region = new Region(path);
				if (old != null) old.Dispose();
			}
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
			// The half-pixel inset keeps the one-pixel outline inside the clipped Region.
			using (GraphicsPath path = RoundedPath.CreateRoundedPath(new RectangleF(.5f, .5f, Width - 1, Height - 1), Radius))
			using (Pen pen = new Pen(Theme.Line))
				e.Graphics.DrawPath(pen, path);
		}
	}
}
