/*
 * Runs a timed transition. Start supplies a per-frame callback that receives progress from 0 to 1,
 * and a Windows Forms timer drives it every 15 ms. The completion callback runs once, when
 * progress reaches 1 or on Finish, and not at all after Cancel. The static helpers interpolate
 * colours and rectangles by that progress.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace Widgets
{
	/// <summary>
	/// Короткие плавные переходы интерфейса без сторонних UI-компонентов.
	/// </summary>
	internal sealed class Animator: IDisposable
	{
		/// <summary>
		/// Length of a transition in milliseconds.
		/// </summary>
		internal const int Duration = 240;
		private Action<float> frame; private Action completed;
		private readonly Timer timer = new Timer { Interval = 15 };
		private readonly Stopwatch clock = new Stopwatch();
		internal bool Running { get { return timer.Enabled; } }

		internal Animator() { timer.Tick += OnTick; }
		internal void Start(Action<float> onFrame, Action onCompleted)
		{
			// Stopping first lets Start restart a running animation; frame(0) draws the starting
			// state at once instead of waiting for the first tick.
			timer.Stop(); frame = onFrame; completed = onCompleted; clock.Restart(); frame(0); timer.Start();
		}
		internal void Finish()
		{
			if (!Running) return; timer.Stop(); clock.Stop();
			if (frame != null) frame(1);
			// The callback is cleared before it runs, so a Start called from inside it keeps its
			// own new callback.
			Action done = completed; completed = null;
			if (done != null) done();
		}
		internal void Cancel()
		{ timer.Stop(); clock.Stop(); frame = null; completed = null; }
		public void Dispose() { Cancel(); timer.Dispose(); }

		internal static Color BlendColor(Color from, Color to, float p)
		{ p = Math.Max(0f, Math.Min(1f, p)); return Color.FromArgb((int)(from.R + (to.R - from.R) * p), (int)(from.G + (to.G - from.G) * p), (int)(from.B + (to.B - from.B) * p)); }
		internal static RectangleF BlendRectangle(RectangleF from, RectangleF to, float p)
		{ return new RectangleF(from.X + (to.X - from.X) * p, from.Y + (to.Y - from.Y) * p, from.Width + (to.Width - from.Width) * p, from.Height + (to.Height - from.Height) * p); }
		private void OnTick(object s, EventArgs e)
		{
			float raw = Math.Min(1f, (float)clock.Elapsed.TotalMilliseconds / Duration);
			// Smoothstep easing: raw 0.25 gives 0.156 and raw 0.5 gives 0.5, so motion starts and
			// ends slowly.
			float p = raw * raw * (3 - 2 * raw);
			if (frame != null) frame(p);
			if (raw >= 1)
			{ timer.Stop(); clock.Stop(); Action done = completed; completed = null; if (done != null) done(); }
		}
	}
}
