/*
 * Replaces a panel's native scroll bar with a slim drawn one. ScrollHost puts the panel inside a
 * clip panel and widens it by the system scroll-bar width, so the native bar falls outside the
 * visible area, and docks a ScrollThumb on the right. The thumb keeps no scroll state: it reads
 * range, position and page through delegates bound to the panel and writes back through ScrollTo.
 * The host repaints the thumb whenever the panel scrolls, lays out or gets a wheel event.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Automation;

namespace Widgets
{
	/// <summary>
	/// Самодельный вертикальный скроллбар в стиле приложения.
	/// </summary>
	internal class ScrollThumb: Control
	{
		/// <summary>
		/// Bound by ScrollHost to the hosted panel; Range is the largest scroll offset.
		/// </summary>
		internal Func<int> Range;
		internal Func<int> Position;
		internal Func<int> Page;
		internal Action<int> ScrollTo;
		/// <summary>
		/// The pointer's offset inside the thumb during a drag, or -1 when no drag is in progress.
		/// </summary>
		private int grab = -1;

		/// <summary>
		/// Not selectable, so clicking the thumb leaves focus where it was.
		/// </summary>
		public ScrollThumb() { SetStyle(ControlStyles.Selectable, false); DoubleBuffered = true; Width = 12; Cursor = Cursors.Hand; }

		/// <summary>
		/// Height is Height*page/(page+range), kept between 32 and Height, and the top scales
		/// Position over range. For example, Height 300, page 300 and range 600 give a thumb of
		/// 100, and at position 300 its top is 200*300/600 = 100. Empty when there is nothing to
		/// scroll.
		/// </summary>
		private Rectangle ThumbBounds() { int range = Range == null ? 0 : Range(); if (range <= 0) return Rectangle.Empty; int page = Math.Max(1, Page()); int thumbHeight = Math.Max(32, Height * page / (page + range)); thumbHeight = Math.Min(Height, thumbHeight); return new Rectangle(3, (Height - thumbHeight) * Position() / Math.Max(1, range), 6, thumbHeight); }
		protected override void OnPaint(PaintEventArgs e)
		{ e.Graphics.Clear(BackColor); e.Graphics.SmoothingMode = SmoothingMode.AntiAlias; Rectangle bounds = ThumbBounds(); if (bounds.IsEmpty) return; using (GraphicsPath path = RoundedPath.CreateRoundedPath(bounds, 3)) using (SolidBrush brush = new SolidBrush(Capture ? Theme.Gold : Theme.Muted)) e.Graphics.FillPath(brush, path); }
		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e); if (e.Button != MouseButtons.Left) return;
			Rectangle bounds = ThumbBounds(); if (bounds.IsEmpty) return;
			// A press on the thumb starts a drag; a press above or below it moves one page,
			// clamped to 0..Range.
			if (bounds.Contains(e.Location)) { grab = e.Y - bounds.Y; Capture = true; }
			else ScrollTo(Math.Max(0, Math.Min(Range(), Position() + (e.Y < bounds.Y ? -Page() : Page()))));
			Invalidate();
		}
		protected override void OnMouseMove(MouseEventArgs e)
		{ base.OnMouseMove(e); if (!Capture || grab < 0) return; Rectangle bounds = ThumbBounds(); ScrollTo(Math.Max(0, Math.Min(Range(), (e.Y - grab) * Range() / Math.Max(1, Height - bounds.Height)))); Invalidate(); }
		protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); grab = -1; Capture = false; Invalidate(); }
		/// <summary>
		/// Division comes first, so one 120 notch scrolls 66 pixels and a Delta under 120 moves
		/// nothing.
		/// </summary>
		protected override void OnMouseWheel(MouseEventArgs e) { ScrollTo(Math.Max(0, Math.Min(Range(), Position() - e.Delta / 120 * 66))); Invalidate(); }
	}

	internal class ScrollHost: Panel
	{
		internal readonly Panel View;
		private readonly Panel clip;
		private readonly ScrollThumb thumb;

		public ScrollHost(Panel view)
		{
			View = view; BackColor = view.BackColor;
			clip = new Panel { Dock = DockStyle.Fill, BackColor = BackColor };
			thumb = new ScrollThumb { Dock = DockStyle.Right, BackColor = BackColor };
			Controls.Add(clip); Controls.Add(thumb);
			clip.Controls.Add(view);
			view.Dock = DockStyle.None;
			view.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
			// Maximum - LargeChange + 1 is the largest offset the panel can scroll to.
			thumb.Range = delegate { return Math.Max(0, view.VerticalScroll.Maximum - view.VerticalScroll.LargeChange + 1); };
			// AutoScrollPosition reads back negative when scrolled, so the sign is flipped; its
			// setter takes the positive offset.
			thumb.Position = delegate { return -view.AutoScrollPosition.Y; };
			thumb.Page = delegate { return view.ClientSize.Height; };
			thumb.ScrollTo = delegate (int offset) { view.AutoScrollPosition = new Point(0, offset); thumb.Invalidate(); };
			clip.Resize += OnClipResize;
			view.Scroll += OnViewScroll;
			view.Layout += OnViewLayout;
			// Each of these events repaints the thumb, since the offset or content height may have
			// changed.
			view.MouseWheel += OnViewMouseWheel;
		}

		private void UpdateViewBounds()
		{
			// The extra width pushes the native vertical bar past clip's right edge, where it is
			// cut off.
			View.SetBounds(0, 0, clip.Width + SystemInformation.VerticalScrollBarWidth, clip.Height);
			thumb.Invalidate();
		}
		protected override void OnLayout(LayoutEventArgs e) { base.OnLayout(e); if (clip != null) UpdateViewBounds(); }
		private void OnClipResize(object sender, EventArgs e) { UpdateViewBounds(); }
		private void OnViewScroll(object sender, ScrollEventArgs e) { thumb.Invalidate(); }
		private void OnViewLayout(object sender, LayoutEventArgs e) { thumb.Invalidate(); }
		private void OnViewMouseWheel(object sender, MouseEventArgs e) { thumb.Invalidate(); }
	}
}
