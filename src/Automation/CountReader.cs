/*
 * Detects whether a small patch of the stash bitmap has changed and, once it has, scores how far a
 * wider grid of sample pixels has drifted from its first colours. Construction records a mask of
 * near-white patch pixels and 288 grid colours. WithBitmap re-reads the mask from a later bitmap
 * while sharing the grid arrays, and Score compares a bitmap against both.
 */
using System;
using System.Drawing;
using Widgets;

namespace Automation {
	internal sealed class CountReader {
		private readonly Rectangle countArea;
		private readonly Point[] tabPoints;
		private readonly Color[] tabColors;
		private readonly bool[] digits;
		private readonly int sampleStep;
		private readonly int samplesPerRow;

		/// <summary>
		/// Works in stash-bitmap coordinates. A client 1080 high gives blockHeight 63, so the patch
		/// box around the point is 126 by 69, clipped to the stash area and sampled every third
		/// pixel.
		/// </summary>
		internal static CountReader Find(Snapshot snapshot, Point point) {
			if (snapshot.Stash == null || !snapshot.Layout.IsInStashItems(point))
				return null;
			LayoutScale scale = LayoutScale.ComputeLayouts(snapshot.Layout.Client)[0];
			Rectangle rectangle = scale.ScaleRect(new Rectangle(14, 124, 636, 636));
			rectangle.Offset(-snapshot.Layout.Stash.X, -snapshot.Layout.Stash.Y);
			rectangle.Intersect(new Rectangle(Point.Empty, snapshot.Stash.Size));
			point.Offset(-snapshot.Layout.Stash.X, -snapshot.Layout.Stash.Y);
			int blockHeight = Math.Max(12, snapshot.Layout.Client.Height / 17);
			Rectangle roi = Rectangle.Intersect(rectangle, new Rectangle(point.X - blockHeight, point.Y - blockHeight, blockHeight * 2, blockHeight + 6));
			if (roi.Width <= 0 || roi.Height <= 0)
				return null;
			return new CountReader(snapshot.Stash, rectangle, roi, true);
		}
		/// <summary>
		/// Uses the upper-left part of roi, shifted 3 left and 4 up: a 30 by 20 roi gives a 20 by 8
		/// patch, sampled at every pixel.
		/// </summary>
		internal CountReader(Bitmap stash, Rectangle area, Rectangle roi) : this(stash, area, new Rectangle(roi.X - 3, roi.Y - 4, roi.Width * 2 / 3, Math.Max(1, roi.Height * 2 / 5)), false) {}
		private CountReader(Bitmap stash, Rectangle area, Rectangle countRegion, bool profile) : this(stash, Rectangle.Intersect(new Rectangle(Point.Empty, stash.Size), countRegion), new Point[24 * 12], new Color[24 * 12], profile ? 3 : 1) {
			for (int i = 0; i < tabPoints.Length; i++) {
				// These are the centres of 24 columns across area; row indexes 0 to 11 over a 48
				// divisor place the points in its upper half.
				Point point = new Point(area.X + (2 * (i % 24) + 1) * area.Width / 48, area.Y + (2 * (i / 24) + 1) * area.Height / 48);
				tabPoints[i] = point;
				tabColors[i] = stash.GetPixel(point.X, point.Y);
			}
		}
		private CountReader(Bitmap stash, Rectangle countArea, Point[] points, Color[] colors, int step) {
			this.countArea = countArea;
			tabPoints = points;
			tabColors = colors;
			sampleStep = step;
			// Ceiling division; an empty countArea gives an empty mask, for which Score returns
			// int.MaxValue.
			samplesPerRow = (this.countArea.Width + step - 1) / step;
			digits = new bool[samplesPerRow * ((this.countArea.Height + step - 1) / step)];
			for (int i = 0; i < digits.Length; i++) digits[i] = IsBright(stash, i);
		}
		internal CountReader WithBitmap(Bitmap stash) { return new CountReader(stash, countArea, tabPoints, tabColors, sampleStep); }
		private bool IsBright(Bitmap stash, int sample) { Color pixel = stash.GetPixel(countArea.X + sample % samplesPerRow * sampleStep, countArea.Y + sample / samplesPerRow * sampleStep); return pixel.R >= 248 && pixel.G >= 248 && pixel.B >= 248; }
		internal int Score(Bitmap stash) {
			int differences = 0;
			for (int i = 0; i < digits.Length && differences < 3; i++)
				if (digits[i] != IsBright(stash, i))
					differences++;
			// Fewer than three mismatches count as unchanged; int.MaxValue exceeds any real total,
			// which is at most 288 × 765.
			if (differences < 3)
				return int.MaxValue;
			int profile = 0;
			for (int i = 0; i < tabPoints.Length; i++) {
				Point point = tabPoints[i];
				Color pixel = stash.GetPixel(point.X, point.Y);
				Color baseline = tabColors[i];
				profile += Math.Abs(pixel.R - baseline.R) + Math.Abs(pixel.G - baseline.G) + Math.Abs(pixel.B - baseline.B);
			}
			return profile;
		}
	}
}
