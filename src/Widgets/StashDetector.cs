/*
 * Finds a stash grid in a screenshot and reports its bounds and whether it has 12 or 24 cells per
 * side. DetectStash builds the header matcher on first call. When the header is found, it hands
 * the anchor's offset and scales to ExtractStash. ExtractStash locates the top edge, then the left
 * edge, checks all four sides for border colour, and picks the grid size from line scores. Every
 * distance is written in reference units and multiplied by the anchor's X or Y scale.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using App.Vision;

namespace Widgets
{
	internal static class StashDetector
	{
		public static bool IsStashName(string asset)
		{
			return asset == "stash-12" || asset == "stash-24";
		}

		public static int GetStashSize(string asset)
		{
			// Any asset other than "stash-12" yields 24.
			return asset == "stash-12" ? 12 : 24;
		}

		public static Rectangle GetCellBounds(Size size, int grid, int x, int y, int width, int height)
		{
			// Splits the size, less a 2-pixel margin on each side, into grid equal parts, rounding
			// each edge so neighbouring cells share edges. For example, with width 640 and grid 12
			// each cell is 53 wide, so x=1, width=1 spans 55 to 108.
			return Rectangle.FromLTRB(2 + (int)Math.Round(x * (size.Width - 4.0) / grid), 2 + (int)Math.Round(y * (size.Height - 4.0) / grid), 2 + (int)Math.Round((x + width) * (size.Width - 4.0) / grid), 2 + (int)Math.Round((y + height) * (size.Height - 4.0) / grid));
		}

		private static bool IsBorderPixel(Bitmap bitmap, int x, int y)
		{
			if (x < 0 || y < 0 || x >= bitmap.Width || y >= bitmap.Height) return false;
			Color color = bitmap.GetPixel(x, y);
			int maxC = Math.Max(color.R, Math.Max(color.G, color.B));
			int minC = Math.Min(color.R, Math.Min(color.G, color.B));
			// A pixel counts as border if it passes the gold test or is strongly coloured. For
			// example, (200,50,50) has max 200 and spread 150 ≥ 80.
			return color.R > 35 && color.G > 27 && color.B < Math.Max(color.R, color.G) * 0.8 && (color.R > color.B * 1.2 || color.G > color.B * 1.4)
				|| maxC >= 80 && maxC - minC >= maxC * 0.4;
		}

		private static bool IsGoldPixel(Bitmap bitmap, int x, int y)
		{
			if (x < 0 || y < 0 || x >= bitmap.Width || y >= bitmap.Height) return false;
			Color color = bitmap.GetPixel(x, y);
			return color.R > 35 && color.G > 27 && color.B < Math.Max(color.R, color.G) * 0.8 && (color.R > color.B * 1.2 || color.G > color.B * 1.4);
		}

		private static bool SameHue(Color left, Color right)
		{
			double leftTotal = left.R + left.G + left.B;
			double rightTotal = right.R + right.G + right.B;
			if (leftTotal < 1 || rightTotal < 1) return false;
			// Compares the R, G and B shares of each colour's total, so brightness is ignored:
			// (100,50,50) and (200,100,100) differ by 0. A black pixel never matches.
			return Math.Abs(left.R / leftTotal - right.R / rightTotal) + Math.Abs(left.G / leftTotal - right.G / rightTotal) + Math.Abs(left.B / leftTotal - right.B / rightTotal) < 0.25;
		}

		private static int FindTopEdge(Bitmap bitmap, double x, double y, int left, int top)
		{
			// The first pass tests plain gold pixels. The second runs only if the first stays
			// below 0.9, and it needs a border pixel on both lines with matching hue. Candidate
			// rows lie 90–205 units below the header offset.
			for (int mode = 0; mode < 2; mode++) {
				int bestY = -1;
				double bestScore = 0;
				for (int test = top + (int)Math.Round(90 * y); test <= top + (int)Math.Round(205 * y); test++) {
					int hits = 0;
					int checks = 0;
					for (int sample = 0; sample < 120; sample++) {
						int x0 = left + (int)Math.Round((20 + sample * 5.2) * x);
						// Despite its name, x1 is a row: the expected bottom edge, 634 units below
						// the candidate top row.
						int x1 = test + (int)Math.Round(634 * y);
						checks += 2;
						if (mode == 0) {
							if (IsGoldPixel(bitmap, x0, test)) hits++;
							if (IsGoldPixel(bitmap, x0, x1) || IsGoldPixel(bitmap, x0, x1 - 1) || IsGoldPixel(bitmap, x0, x1 + 1)) hits++;
						}
						else if (IsBorderPixel(bitmap, x0, test)) {
							for (int offset = -1; offset <= 1; offset++) {
								if (IsBorderPixel(bitmap, x0, x1 + offset) && SameHue(bitmap.GetPixel(x0, test), bitmap.GetPixel(x0, x1 + offset))) { hits += 2; break; }
							}
						}
					}
					double score = (double)hits / checks;
					// A row must beat the best by more than 0.001, so among near-ties the earliest
					// row is kept.
					if (score > bestScore + 0.001) { bestScore = score; bestY = test; }
				}
				if (bestScore >= 0.9) return bestY;
			}
			return -1;
		}

		private static bool IsDimGoldPixel(Bitmap bitmap, int x, int y)
		{
			if (x < 0 || y < 0 || x >= bitmap.Width || y >= bitmap.Height) return false;
			Color color = bitmap.GetPixel(x, y);
			// Uses lower thresholds than IsGoldPixel so that dimmer interior lines are still
			// found.
			return color.R > 24 && color.G > 18 && color.B < Math.Max(color.R, color.G) * 0.8 && (color.R > color.B * 1.2 || color.G > color.B * 1.4);
		}

		/// <summary>
		/// A sample along a line is a hit when five pixels, 2 units apart along the line, are all
		/// dim gold at one of three perpendicular offsets. Vertical and horizontal lines count
		/// separately. For grid 12 that gives 11 interior lines × 68 samples × 2 checks.
		/// </summary>
		private static double GridLineScore(Bitmap bitmap, int grid, int x0, int y0, double x, double y)
		{
			const int steps = 4;
			int hits = 0;
			int total = 0;
			for (int line = 1; line < grid; line++) {
				for (int sample = 14; sample < 620; sample += 9) {
					int vertical = x0 + (int)Math.Round((2 + line * 632.0 / grid) * x);
					int horizontal = y0 + (int)Math.Round((2 + line * 632.0 / grid) * y);
					bool found = false, foundReversed = false;
					for (int offset = -1; offset <= 1; offset++) {
						bool hit = true, hitReversed = true;
						for (int step = -steps; step <= steps; step += 2) {
							hit &= IsDimGoldPixel(bitmap, vertical + offset, y0 + (int)Math.Round((sample + step) * y));
							hitReversed &= IsDimGoldPixel(bitmap, x0 + (int)Math.Round((sample + step) * x), horizontal + offset);
						}
						found |= hit;
						foundReversed |= hitReversed;
					}
					if (found) hits++;
					if (foundReversed) hits++;
					total += 2;
				}
			}
			return (double)hits / total;
		}

		private static int FindLeftEdge(Bitmap bitmap, int top, double x, double y, int left)
		{
			int best = left + (int)Math.Round(14 * x);
			double bestScore = 0;
			for (int test = left + (int)Math.Round(7 * x); test <= left + (int)Math.Round(22 * x); test++) {
				int hits = 0;
				// Rows 12 to 622 in steps of 5 give 123 samples, which matches the divisor.
				for (int row = 12; row < 625; row += 5) if (IsBorderPixel(bitmap, test, top + (int)Math.Round(row * y))) hits++;
				double score = hits / 123.0;
				if (score > bestScore + 0.001) { bestScore = score; best = test; }
			}
			// If no column reaches 0.9, falls back to 14 units right of the header offset.
			return bestScore > 0.9 ? best : left + (int)Math.Round(14 * x);
		}

		private static bool NearBorder(Bitmap bitmap, int x, int y)
		{
			// Tolerates up to 2 pixels of misalignment in each direction.
			for (int dx = -2; dx <= 2; dx++) for (int dy = -2; dy <= 2; dy++) if (IsBorderPixel(bitmap, x + dx, y + dy)) return true;
			return false;
		}

		private static StashLayoutMatcher header;

		public static LayoutMatch DetectStash(Bitmap bitmap)
		{
			if (header == null) header = new StashLayoutMatcher(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stash-header.png"));
			LayoutScale anchor;
			return header.TryDetect(bitmap, out anchor) ? ExtractStash(bitmap, anchor) : new LayoutMatch();
		}

		internal static LayoutMatch ExtractStash(Bitmap bitmap, LayoutScale anchor)
		{
			var result = new LayoutMatch();
			double xScale = anchor.XScale, yScale = anchor.YScale;
			int top = FindTopEdge(bitmap, xScale, yScale, anchor.OffsetX, anchor.OffsetY);
			if (top < 0) return result;
			int left = FindLeftEdge(bitmap, top, xScale, yScale, anchor.OffsetX);
			int hits = 0, checks = 0;
			// Samples 127 points per side at 5-unit steps, 508 checks in total, and needs at least
			// 88% of them near border pixels.
			for (int index = 0; index < 127; index++) {
				int offset = index * 5;
				Point[] points = { new Point(left + (int)Math.Round(offset * xScale), top), new Point(left + (int)Math.Round(offset * xScale), top + (int)Math.Round(635 * yScale)),
					new Point(left, top + (int)Math.Round(offset * yScale)), new Point(left + (int)Math.Round(635 * xScale), top + (int)Math.Round(offset * yScale)) };
				foreach (Point point in points) {
					checks++;
					if (NearBorder(bitmap, point.X, point.Y)) hits++;
				}
			}
			if ((double)hits / checks < 0.88) return result;
			double a12 = GridLineScore(bitmap, 12, left, top, xScale, yScale);
			double a24 = GridLineScore(bitmap, 24, left, top, xScale, yScale);
			// 12 wins only by more than a 25% margin. For example, a12 = .6 and a24 = .45 gives .6
			// > .5625, so 12.
			int grid = a12 > a24 * 1.25 ? 12 : 24;
			// At scales below 1 the minimum score drops. For example, scales .8 × .8 give a
			// minimum of .17 × .64 ≈ .109.
			if (Math.Max(a12, a24) < 0.17 * Math.Min(1, xScale * yScale)) return result;
			// The area spans 637 units scaled on each axis; the score and runner-up are fixed
			// values.
			return new LayoutMatch { Name = "stash-" + grid, Area = new Rectangle(left, top, (int)Math.Round(637 * xScale), (int)Math.Round(637 * yScale)), Score = .95, RunnerUp = 0 };
		}
	}
}
