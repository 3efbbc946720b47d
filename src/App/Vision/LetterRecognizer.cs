/*
 * Recognises a grayscale strip by comparing binary letter masks with stored samples, returning the
 * best line key or null. The constructor decodes the samples into LetterMask objects grouped by
 * key. Recognize binarises the strip at two thresholds, crops each result to its ink bounding box
 * and rescales it. It then keeps each key's highest Similarity.
 */
using System;
using System.Collections.Generic;

namespace App.Vision {

internal sealed class LetterRecognizer
{
	/// <summary>
	/// 128 × 24 bits is exactly the 384 bytes each sample must decode to.
	/// </summary>
	private const int Width = 128;
	private const int Height = 24;
	private const int Stride = 270;
	private readonly Dictionary<string, List<LetterMask>> lines = new Dictionary<string, List<LetterMask>>();

	internal LetterRecognizer(string path)
	{
		var samples = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, Dictionary<string, string[]>>>(System.IO.File.ReadAllText(path));
		foreach (var line in samples)
		{
			var masks = new List<LetterMask>();
			foreach (var group in line.Value.Values) foreach (var encoded in group)
			{
				var bytes = System.Convert.FromBase64String(encoded);
				if (bytes.Length != 384) throw new System.IO.InvalidDataException("Invalid rumour lettering sample");
				var bits = new bool[Width * Height];
				// Bit i comes from byte i / 8, most significant bit first.
				for (int i = 0; i < bits.Length; i++) bits[i] = (bytes[i / 8] & (128 >> i % 8)) != 0;
				masks.Add(new LetterMask(bits));
			}
			lines.Add(line.Key, masks);
		}
	}

	internal string Recognize(byte[] pixels)
	{
		string key = null;
		double best = 0, second = 0;
		var dark = ExtractMask(pixels, 85);
		// The lighter mask is only consulted once the stricter one has found enough ink.
		if (dark == null) return null;
		var light = ExtractMask(pixels, 105);
		foreach (var line in lines)
		{
			double score = 0;
			foreach (var sample in line.Value)
			{
				score = Math.Max(score, dark.Similarity(sample));
				if (light != null) score = Math.Max(score, light.Similarity(sample));
			}
			// A tie raises second to best, so the lead is zero and the result is null.
			if (score > best) { second = best; best = score; key = line.Key; }
			else second = Math.Max(second, score);
		}
		// Example: 0.85 against 0.80 fails the 0.075 lead; 0.85 against 0.77 passes.
		return best >= 0.77 && best - second >= .075 ? key : null;
	}

	private static LetterMask ExtractMask(byte[] pixels, int threshold)
	{
		int left = Stride;
		int top = 31;
		int right = 0;
		int bottom = 0;
		int count = 0;
		// Reads rows 2–26 and columns 12–257, so the buffer needs at least 26 * Stride + 258
		// bytes.
		for (int y = 2; y < 27; y++)
			for (int x = 12; x < 258; x++)
			{
				if (pixels[y * Stride + x] < threshold)
				{
					left = Math.Min(x, left);
					right = Math.Max(x, right);
					top = Math.Min(y, top);
					bottom = Math.Max(y, bottom);
					count++;
				}
			}
		// Needs 85 ink pixels and a box at least 17 pixels wide and 8 high.
		if (count < 85 || right - left < 16 || bottom - top < 7) return null;

		var mask = new bool[Width * Height];
		for (int row = 0; row < Height; row++)
		{
			// For box rows 5–16, row 0 gives 5 + 0.5 * 12 / 24 - 0.5 = 4.75, which is clamped to
			// 5.
			double sy = Math.Max(top, Math.Min(bottom, top + (row + .5) * (bottom - top + 1) / (double)Height - .5));
			int y0 = (int)sy;
			int y1 = Math.Min(bottom, y0 + 1);
			double fy = sy - y0;
			for (int column = 0; column < Width; column++)
			{
				double sx = Math.Max(left, Math.Min(right, left + (column + .5) * (right - left + 1) / (double)Width - .5));
				int x0 = (int)sx;
				int x1 = Math.Min(right, x0 + 1);
				double fx = sx - x0;
				double upper = (pixels[y0 * Stride + x0] < threshold ? 1 - fx : 0) + (pixels[y0 * Stride + x1] < threshold ? fx : 0);
				double lower = (pixels[y1 * Stride + x0] < threshold ? 1 - fx : 0) + (pixels[y1 * Stride + x1] < threshold ? fx : 0);
				mask[row * Width + column] = upper * (1 - fy) + lower * fy >= .42;
			}
		}
		return new LetterMask(mask);
	}

	private sealed class LetterMask
	{
		private readonly bool[] mask;
		private readonly bool[] near;
		private readonly int count;

		internal LetterMask(bool[] bits)
		{
			mask = bits;
			near = new bool[bits.Length];
			for (int y = 0; y < Height; y++)
				for (int x = 0; x < Width; x++)
				{
					int index = y * Width + x;
					if (mask[index]) count++;
					// near is the mask grown by one pixel along each axis, so strokes that are off
					// by one pixel still earn halo credit.
					near[index] = mask[index] || (x > 0 && mask[index - 1])
						|| (x + 1 < Width && mask[index + 1])
						|| (y > 0 && mask[index - Width])
						|| (y + 1 < Height && mask[index + Width]);
				}
		}

		internal double Similarity(LetterMask other)
		{
			int agreement = 0;
			int halo = 0;
			for (int i = 0; i < mask.Length; i++)
			{
				if (mask[i] && other.mask[i]) agreement += 2;
				if (mask[i] && other.near[i]) halo++;
				if (near[i] && other.mask[i]) halo++;
			}
			// Identical masks of c pixels give agreement 2c and halo 2c, so the score is (0.8c +
			// 1.2c) / 2c = 1.
			return (.4 * agreement + .6 * halo) / (count + other.count);
		}
	}
}
}
