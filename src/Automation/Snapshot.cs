/*
 * Holds the stash and inventory images captured for one WindowLayout and owns them: Dispose
 * releases whichever bitmaps are set, including ones passed in directly.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace Automation {
	internal sealed class Snapshot : IDisposable {
		internal readonly WindowLayout Layout;
		internal readonly Bitmap Stash;
		internal readonly Bitmap Inventory;

		/// <summary>
		/// stashFirst only sets the capture order; an empty layout rectangle leaves that bitmap
		/// null. If a capture throws, bitmaps already taken are disposed before rethrowing.
		/// </summary>
		internal Snapshot(WindowLayout layout, Func<Rectangle, Bitmap> capture, bool stashFirst) {
			Layout = layout;
			try {
				if (stashFirst && !layout.Stash.IsEmpty)
					Stash = capture(layout.Stash);
				if (!layout.Inventory.IsEmpty)
					Inventory = capture(layout.Inventory);
				if (!stashFirst && !layout.Stash.IsEmpty)
					Stash = capture(layout.Stash);
			} catch {
				Dispose();
				throw;
			}
		}
		internal Snapshot(WindowLayout layout, Bitmap stash, Bitmap inventory) {
			Layout = layout;
			Stash = stash;
			Inventory = inventory;
		}
		/// <summary>Copies both regions from a bitmap whose top-left corner lies at `origin`.</summary>
		internal static Snapshot Create(Bitmap source, WindowLayout layout, Point origin) {
			return new Snapshot(layout, region => {
				// Layout rectangles become source coordinates: with origin (100, 50), a stash at
				// (300, 200) is cropped from (200, 150).
				region.Offset(-origin.X, -origin.Y);
				return source.Clone(region, PixelFormat.Format32bppArgb);
			}, true);
		}
		/// <summary>
		/// Four bytes per pixel of the layout rectangles, not of the bitmaps, in long arithmetic so
		/// large regions cannot overflow.
		/// </summary>
		internal long Bytes { get { return 4L * ((long)Layout.Stash.Width * Layout.Stash.Height + (long)Layout.Inventory.Width * Layout.Inventory.Height); } }
		
		public void Dispose() {
			if (Stash != null)
				Stash.Dispose();
			if (Inventory != null)
				Inventory.Dispose();
		}
	}
}
