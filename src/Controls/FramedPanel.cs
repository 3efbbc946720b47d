/*
 * Hosts content in the inner View panel, which fills the area inside a 2-pixel padding. View is
 * clipped to its own rounded Region, and the outer panel has a rounded Region of its own.
 * SetFramed switches between this framed look and a plain rectangle by changing the padding, both
 * regions and whether the outline is painted.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using App.Vision;
using Automation;
using Widgets;

namespace Controls
{
	/// <summary>
	/// Скруглённая свойством Region поверхность с элементами во внутренней панели.
	/// </summary>
	internal class FramedPanel: RoundedPanel
	{
		/// <summary>
		/// Callers add content here; its SizeChanged handler keeps its Region in step with its
		/// size.
		/// </summary>
		internal readonly Panel View = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background };
		private bool framed = true;

		internal FramedPanel()
		{
			Radius = 14; Padding = new Padding(2); BackColor = Theme.Background;
			Controls.Add(View);
			View.SizeChanged += OnViewSizeChanged;
		}

		internal void SetFramed(bool frame)
		{
			if (framed == frame) return;
			// When unframed, the padding is dropped so View fills the whole panel.
			framed = frame; Padding = frame ? new Padding(2) : Padding.Empty; Radius = frame ? 14 : 0;
			// Layout runs first so View has its new size before the regions are rebuilt from it.
			PerformLayout(); UpdateRegion(); Invalidate();
		}

		private void UpdateRegion()
		{
			Region old = Region;
			if (framed && Width > 1 && Height > 1)
				using (GraphicsPath path = RoundedPath.CreateRoundedPath(new RectangleF(0, 0, Width, Height), 14))
					Region = new Region(path);
			else Region = null;
			if (old != null) old.Dispose(); UpdateViewRegion();
		}
		private void UpdateViewRegion()
		{
			if (View.Width < 2 || View.Height < 2) return;
			Region old = View.Region;
			// The value 12 is the outer corner of 14 less the 2-pixel padding, so the inner curve
			// follows the outer one.
			if (framed)
				using (GraphicsPath path = RoundedPath.CreateRoundedPath(new RectangleF(0, 0, View.Width, View.Height), 12))
					View.Region = new Region(path);
			else View.Region = null;
			if (old != null) old.Dispose();
		}
		protected override void OnResize(EventArgs e) { base.OnResize(e); if (View != null) UpdateRegion(); }
		/// <summary>
		/// When unframed, nothing is painted here, including the rounded outline.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e) { if (framed) base.OnPaint(e); }
		private void OnViewSizeChanged(object sender, EventArgs e) { UpdateViewRegion(); }
	}
}
