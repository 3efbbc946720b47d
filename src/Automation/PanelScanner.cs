/*
 * Finds a game panel in a screenshot, splits it into item rows and reads each row with Windows
 * OCR, turning the text into priced item entries plus runes. The frame is first resampled into a
 * fixed 690×820 layout space for each candidate layout geometry; a 30×30 close-button template is
 * found there by normalized correlation, and a colour check confirms the panel below it. Row bands
 * come from dark separator lines; each OCR engine reads the whole panel and then each band, and
 * ParseLine/ParseItemText map localized names to English through the alias maps built from
 * Names.json. The language whose rows score highest wins. lastAnchor, preferredLanguage and
 * nameCache carry state between calls, so TrackAnchor only works after NormalizeFrame has
 * succeeded for a frame of the same size.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using App.Vision;
using Widgets;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace Automation
{
	sealed partial class PanelScanner
	{
		/// <summary>
		/// Search order around a remembered anchor, nearest first: 25 positions within ±2 pixels on
		/// each axis.
		/// </summary>
		private static readonly int[] AnchorOffsets = { 0, -1, 1, -2, 2 };
		/// <summary>
		/// Layout-space canvas that every candidate geometry is resampled into before the anchor
		/// search; the coarse search limits (x ≤ 649, y ≤ 179) lie inside it.
		/// </summary>
		private static readonly Rectangle NormalizedArea = new Rectangle(0, 0, 690, 820);
		private readonly RuneReader runeReader;
		/// <summary>
		/// OCR engines keyed by roster locale key; only locales for which Windows could create an
		/// engine are present.
		/// </summary>
		private readonly Dictionary<string, OcrEngine> engines = new Dictionary<string, OcrEngine>();
		/// <summary>
		/// Per locale, normalized localized name to English name; keys that led to two different
		/// English names are left out.
		/// </summary>
		private readonly Dictionary<string, Dictionary<string, string>> aliases = new Dictionary<string, Dictionary<string, string>>();
		private readonly Dictionary<string, string> nameCache = new Dictionary<string, string>();
		/// <summary>
		/// Locale whose last scan verified every row; its engine is tried first on the next scan.
		/// </summary>
		private string preferredLanguage;
		private AnchorState lastAnchor;
		/// <summary>
		/// Highest correlation seen during the last NormalizeFrame, reset to 0 at its start and
		/// reported in the diagnostic when no panel is found.
		/// </summary>
		internal double LastAnchorScore;
		/// <summary>
		/// Template as 225 averaged intensities; its mean and energy (sum of squared deviations)
		/// are precomputed once for AnchorScore.
		/// </summary>
		private readonly double[] anchor;
		private readonly double anchorMean;
		private readonly double anchorEnergy;

		public PanelScanner(string root = null)
		{
			root = root ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Expedition");
			runeReader = new RuneReader(root);
			// Names.json must hold a "locales" object mapping each locale key to an object of
			// trade id to localized name; the "en" entry supplies the English name for each id.
			var roster = (Dictionary<string, object>)new JavaScriptSerializer() { MaxJsonLength = 4000000 }.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(root, "Names.json")));
			var locales = (Dictionary<string, object>)roster["locales"];
			var english = (Dictionary<string, object>)locales["en"];
			foreach (var locale in locales)
			{
				var map = new Dictionary<string, string>();
				var ambiguous = new HashSet<string>();
				foreach (var trade in (Dictionary<string, object>)locale.Value)
				{
					object name;
					// Ids with no English entry cannot be translated and are skipped.
					if (!english.TryGetValue(trade.Key, out name)) continue;
					var key = NormalizeText((string)trade.Value);
					// A key already found ambiguous stays out even if a later entry would agree
					// with one of its earlier names.
					if (ambiguous.Contains(key)) continue;
					string existing;
					// Two ids whose localized names normalize alike but whose English names differ
					// make the key unusable, so it is removed; equal English names just overwrite.
					if (map.TryGetValue(key, out existing) && existing != (string)name) { map.Remove(key); ambiguous.Add(key); }
					else map[key] = (string)name;
				}
				aliases[locale.Key] = map;
				// Roster keys become Windows language tags: "en" to en-US, "pt" to pt-BR, others
				// unchanged.
				var language = locale.Key == "en" ? "en-US" : locale.Key == "pt" ? "pt-BR" : locale.Key;
				var engine = OcrEngine.TryCreateFromLanguage(new Windows.Globalization.Language(language));
				// A locale without an engine keeps its alias map but is never scanned.
				if (engine != null) engines[locale.Key] = engine;
			}
			using (var anchorImage = new Bitmap(Path.Combine(root, "panel-close.png")))
			{
				// The image must be at least 30×30; each 2×2 block is averaged over its 12 channel
				// values (4 pixels × R, G, B) into one of 15×15 samples.
				anchor = new double[225];
				for (var y = 0; y < 15; y++) for (var x = 0; x < 15; x++)
				{
					var sum = 0.0;
					for (var yy = 0; yy < 2; yy++) for (var xx = 0; xx < 2; xx++) { var c = anchorImage.GetPixel(x * 2 + xx, y * 2 + yy); sum += c.R + c.G + c.B; }
					anchor[y * 15 + x] = sum / 12;
				}
				anchorMean = anchor.Average();
				anchorEnergy = anchor.Sum(v => (v - anchorMean) * (v - anchorMean));
			}
		}

		internal static string NormalizeText(string value)
		{
			// Lowercases, turns a curly apostrophe into a straight one and keeps only Unicode
			// letters and digits, so "Orb of Alchemy" becomes "orbofalchemy"; null gives an empty
			// string.
			return Regex.Replace((value ?? "").ToLowerInvariant().Replace('\u2019', '\''), @"[^\p{L}\p{N}]", "");
		}

		/// <summary>
		/// Tries three layouts in turn: "Name x 12", "Name (12)", then a count before the x ("… 3x
		/// Name" or "3xName"). OCR look-alikes in the count are mapped to digits, a count below 1
		/// fails, and the name usually needs at least two characters.
		/// </summary>
		internal static bool TryParseQuantity(string text, out int amount, out string item)
		{
			amount = 0; item = null;
			// The x may be Latin, Cyrillic х or ×; the count allows I, l and Latin or Cyrillic
			// O/o, so "Chaos Orb x 1O" gives 10 and "Chaos Orb".
			var match = Regex.Match(text.Trim(), @"^(.+?)\s+[xх×]\s*([0-9IlОOo]{1,6})\s*$", RegexOptions.IgnoreCase);
			if (match.Success)
			{
				var digits = match.Groups[2].Value.Replace('I', '1').Replace('l', '1').Replace('О', '0').Replace('O', '0').Replace('o', '0');
				if (!int.TryParse(digits, out amount) || amount < 1) return false;
				item = match.Groups[1].Value.Trim();
				return item.Length >= 2;
			}
			var parenthesized = Regex.Match(text.Trim(), @"^(.+?)\s*\(([0-9IlОOoЗ]{1,6})\)\s*$");
			if (parenthesized.Success)
			{
				// RU: З is visually indistinguishable from 3.
				var digits = parenthesized.Groups[2].Value.Replace('З', '3').Replace('I', '1').Replace('l', '1').Replace('О', '0').Replace('O', '0').Replace('o', '0');
				if (!int.TryParse(digits, out amount) || amount < 1) return false;
				item = parenthesized.Groups[1].Value.Trim();
				return item.Length >= 2;
			}
			// With IgnoreCase a lowercase i also gets through, and it is mapped to 1 below; a
			// fullwidth O counts as 0.
			var trailing = Regex.Matches(text.Trim(), @"(?:^|\s)([0-9IlＯOo]{1,6})\s*[xх×]\s+", RegexOptions.IgnoreCase);
			if (trailing.Count == 0)
			{
				// The glued form takes plain digits only, and its item has no length check.
				var split = Regex.Match(text.Trim(), @"^([0-9]{1,6})[xх×](\S.+)$");
				if (!split.Success || !int.TryParse(split.Groups[1].Value, out amount) || amount < 1) return false;
				item = split.Groups[2].Value;
				return true;
			}
			// The last count wins, so text before it is dropped: "Reward 3x Exalted Orb" gives 3
			// and "Exalted Orb".
			var count = trailing[trailing.Count - 1];
			var digits2 = count.Groups[1].Value.Replace('I', '1').Replace('i', '1').Replace('l', '1').Replace('O', '0').Replace('o', '0').Replace('Ｏ', '0');
			if (!int.TryParse(digits2, out amount) || amount < 1) return false;
			item = text.Trim().Substring(count.Index + count.Length).Trim();
			return item.Length >= 2;
		}

		/// <summary>
		/// Compares normalized "Name Variant" against the name, only among items whose Category
		/// equals element [1] of one of the first 14 MarketData.Categories entries; no match or
		/// several matches both give null.
		/// </summary>
		internal static MarketItem FindUniqueItem(string name, IEnumerable<MarketItem> all)
		{
			var key = NormalizeText(name);
			var matches = all.Where(v => MarketData.Categories.Take(14).Any(category => category[1] == v.Category) && NormalizeText(v.Name + (string.IsNullOrEmpty(v.Variant) ? "" : " " + v.Variant)) == key).ToArray();
			return matches.Length == 1 ? matches[0] : null;
		}

		// Stable decisions can be reused only for the same locale and text.
		internal string ResolveName(string locale, string item)
		{
			// Locale goes into the key because one text can map differently per locale; the whole
			// cache is dropped once it passes 4096 entries.
			var key = locale + ":" + item;
			string cached;
			if (nameCache.TryGetValue(key, out cached)) return cached;
			var name = MatchAlias(locale, item);
			if (nameCache.Count > 4096) nameCache.Clear();
			nameCache[key] = name;
			return name;
		}

		/// <summary>
		/// Exact normalized lookup first; otherwise, for names of 8+ normalized characters, a fuzzy
		/// match among aliases with exactly the same digits. Anything not accepted returns the raw
		/// item text unchanged. The locale must be a key of aliases, which every engine key is.
		/// </summary>
		private string MatchAlias(string locale, string item)
		{
			var source = NormalizeText(item);
			string englishName;
			if (aliases[locale].TryGetValue(source, out englishName)) return englishName;
			if (source.Length < 8) return item;
			var digits = Regex.Replace(source, @"\D", "");
			var best = 0.0; var next = 0.0; string bestName = null;
			foreach (var known in aliases[locale])
			{
				if (Regex.Replace(known.Key, @"\D", "") != digits) continue;
				// Similarity is 1 − edit distance ÷ longer length: 20 characters with one edit
				// give 0.95.
				var score = 1 - (double)LevenshteinDistance(source, known.Key) / Math.Max(source.Length, known.Key.Length);
				// A new best pushes the old best into next; an equal score lands in next, so a tie
				// leaves a margin of 0 and is rejected.
				if (score > best) { next = best; best = score; bestName = known.Value; }
				else if (score > next) next = score;
			}
			// Accepts only a clear winner: best ≥ 0.9 and at least 0.06 above the runner-up, e.g.
			// 0.95 against 0.85.
			return bestName != null && best >= .9 && best - next >= .06 ? bestName : item;
		}

		/// <summary>
		/// Edit distance with a single row of costs: O(|left|·|right|) time, O(|right|) memory;
		/// "kitten" and "sitting" give 3.
		/// </summary>
		internal static int LevenshteinDistance(string left, string right)
		{
			var costs = Enumerable.Range(0, right.Length + 1).ToArray();
			for (var i = 1; i <= left.Length; i++)
			{
				// diagonal holds the previous row's value at j−1 before costs[j−1] is overwritten.
				var diagonal = costs[0];
				costs[0] = i;
				for (var j = 1; j <= right.Length; j++)
				{
					var current = costs[j];
					costs[j] = Math.Min(Math.Min(costs[j - 1] + 1, costs[j] + 1), diagonal + (left[i - 1] == right[j - 1] ? 0 : 1));
					diagonal = current;
				}
			}
			return costs[right.Length];
		}

		/// <summary>
		/// Copies row by row to drop stride padding, giving tightly packed bytes where pixel (x, y)
		/// starts at (y·width + x)·4 in order blue, green, red, alpha.
		/// </summary>
		private static byte[] GetPixelBytes(Bitmap image)
		{
			var data = image.LockBits(new Rectangle(Point.Empty, image.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
			var bytes = new byte[image.Width * image.Height * 4];
			try { for (var y = 0; y < image.Height; y++) Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), bytes, y * image.Width * 4, image.Width * 4); }
			finally { image.UnlockBits(data); }
			return bytes;
		}

		/// <summary>
		/// Searches the frame as given, without layout normalization or a hint.
		/// </summary>
		internal Rectangle LocatePanel(Bitmap frame)
		{
			Point origin;
			double score;
			return FindAnchor(frame, null, out origin, out score);
		}

		/// <summary>
		/// With a hint, the first nearby position scoring ≥ 0.92 that also passes panel validation
		/// wins. Otherwise a step-2 scan over the right-top region finds the best score, and a
		/// step-1 pass within ±2 pixels refines it. An empty rectangle means no panel.
		/// </summary>
		private Rectangle FindAnchor(Bitmap frame, Point? hint, out Point origin, out double score)
		{
			var pixels = GetPixelBytes(frame);
			if (hint.HasValue) foreach (var yd in AnchorOffsets) foreach (var xd in AnchorOffsets)
			{
				int px = hint.Value.X + xd, py = hint.Value.Y + yd;
				// The template covers 30×30 pixels, so it must fit inside the frame.
				if (px < 0 || py < 0 || px + 30 > frame.Width || py + 30 > frame.Height) continue;
				score = AnchorScore(pixels, frame.Width, px, py);
				if (score < 0.92) continue;
				var local = ValidatePanel(pixels, frame.Size, px, py);
				if (!local.IsEmpty) { origin = new Point(px, py); return local; }
			}
			var best = 0d; var argmax = Point.Empty;
			// A frame narrower than 460 pixels makes the loop empty, best stays 0 and the result
			// is empty.
			var xLimit = Math.Min(frame.Width - 30, 649); var yLimit = Math.Min(frame.Height - 30, 179);
			for (var y = 6; y <= yLimit; y += 2) for (var x = 430; x <= xLimit; x += 2)
			{
				var value = AnchorScore(pixels, frame.Width, x, y);
				if (value > best) { best = value; argmax = new Point(x, y); }
			}
			var snapped = argmax;
			for (var y = Math.Max(0, snapped.Y - 2); y <= Math.Min(frame.Height - 30, snapped.Y + 2); y++) for (var x = Math.Max(0, snapped.X - 2); x <= Math.Min(frame.Width - 30, snapped.X + 2); x++)
			{
				var fine = AnchorScore(pixels, frame.Width, x, y);
				if (fine > best) { best = fine; argmax = new Point(x, y); }
			}
			score = best; origin = argmax;
			return best < 0.92 ? Rectangle.Empty : ValidatePanel(pixels, frame.Size, argmax.X, argmax.Y);
		}

		/// <summary>
		/// Reads bytes in blue, green, red order as laid out by GetPixelBytes. r=200, g=180, b=120
		/// passes: 200 ≥ 171 and 180 &gt; 129.6.
		/// </summary>
		private static bool IsAccentPixel(byte[] pixels, int index)
		{
			int b = pixels[index], g = pixels[index + 1], r = pixels[index + 2];
			return r > 110 && g > 100 && b > 60 && r >= g * .95 && g > b * 1.08;
		}

		/// <summary>
		/// The panel is 500×545, starting 496 pixels left of and 111 below the anchor, clipped to
		/// the search bounds; an anchor at (600, 40) gives (104, 151, 500, 545).
		/// </summary>
		private static Rectangle PanelAreaFromAnchor(int x, int y, Rectangle search) { return Rectangle.Intersect(new Rectangle(x - 496, y + 111, 500, 545), search); }

		private static Rectangle ValidatePanel(byte[] pixels, Size size, int x, int y)
		{
			var area = PanelAreaFromAnchor(x, y, new Rectangle(Point.Empty, size));
			// A panel clipped to less than 450×500 is rejected before any colour test.
			if (area.Width < 450 || area.Height < 500) return Rectangle.Empty;
			var upper = 0; var upperTotal = 0;
			// First test: more than half of an 8-pixel grid over the top 160 rows is accent
			// coloured.
			for (var yy = area.Top; yy < Math.Min(area.Bottom, area.Top + 160); yy += 8) for (var xx = area.Left; xx < area.Right; xx += 8) { upperTotal++; if (IsAccentPixel(pixels, (yy * size.Width + xx) * 4)) upper++; }
			if (upper > upperTotal * .5) return area;
			var streak = 0;
			for (var yy = area.Top; yy < Math.Min(area.Bottom, area.Top + 160); yy += 2)
			{
				var accent = 0; var samples = 0;
				for (var xx = area.Left + 5; xx < area.Right - 5; xx += 4) { samples++; if (IsAccentPixel(pixels, (yy * size.Width + xx) * 4)) accent++; }
				// Second test: 8 consecutive sampled rows (every 2 pixels, so about 16 pixels
				// tall), each more than 55% accent, also accept the panel.
				streak = accent > samples * .55 ? streak + 1 : 0;
				if (streak >= 8) return area;
			}
			return Rectangle.Empty;
		}

		/// <summary>
		/// Maps an area from layout space to source pixels as offset + coordinate × scale and draws
		/// it scaled to the area's size on a white-cleared bitmap that the caller must dispose.
		/// </summary>
		private static Bitmap ResampleArea(Bitmap source, LayoutScale geometry, Rectangle area)
		{
			var output = new Bitmap(area.Width, area.Height, PixelFormat.Format32bppArgb);
			using (var gfx = Graphics.FromImage(output))
			{
				gfx.Clear(Color.White); gfx.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
				var sourceArea = new RectangleF((float)(geometry.OffsetX + area.X * geometry.XScale), (float)(geometry.OffsetY + area.Y * geometry.YScale), (float)(area.Width * geometry.XScale), (float)(area.Height * geometry.YScale));
				gfx.DrawImage(source, new Rectangle(Point.Empty, area.Size), sourceArea, GraphicsUnit.Pixel);
			}
			return output;
		}

		private static bool SameGeometry(LayoutScale a, LayoutScale b) { return a.XScale == b.XScale && a.YScale == b.YScale && a.OffsetX == b.OffsetX && a.OffsetY == b.OffsetY; }
		/// <summary>The previous frame's geometry is tried first, then the layouts of the frame size.</summary>
		private static IEnumerable<LayoutScale> EnumerateGeometries(Size frame, AnchorState previous)
		{
			if (previous != null) yield return previous.Geometry;
			// A layout equal to the remembered geometry is skipped so it is not tested twice.
			foreach (var layout in LayoutScale.ComputeLayouts(frame)) if (previous == null || !SameGeometry(layout, previous.Geometry)) yield return layout;
		}

		/// <summary>
		/// Resamples the frame for each geometry and keeps the anchor with the highest score whose
		/// panel lies fully inside the frame. Only the remembered geometry gets the remembered
		/// position as a hint. The returned layout image belongs to the caller; on failure it
		/// returns null with an empty area and null geometry, and lastAnchor is left as it was.
		/// </summary>
		private Bitmap NormalizeFrame(Bitmap frame, out Rectangle area, out LayoutScale geometry)
		{
			// Remembered state from a different frame size is ignored.
			var full = lastAnchor; if (full != null && full.FrameSize != frame.Size) full = null;
			var bounds = new Rectangle(Point.Empty, frame.Size); LastAnchorScore = 0;
			area = Rectangle.Empty; geometry = null; var best = default(Bitmap); var bestp = new Point(); var score = 0d;
			try
			{
				foreach (var test in EnumerateGeometries(frame.Size, full))
				{
					var bounded = ResampleArea(frame, test, NormalizedArea);
					try
					{
						Point trial; double value;
						var trialPosition = full != null && SameGeometry(test, full.Geometry) ? (Point?)full.Position : null;
						var candidate = FindAnchor(bounded, trialPosition, out trial, out value);
						LastAnchorScore = Math.Max(LastAnchorScore, value);
						if (!candidate.IsEmpty && bounds.Contains(ToFrame(candidate, test)) && value > score)
						{
							if (best != null) best.Dispose();
							// Clearing bounded keeps the inner finally from disposing the image
							// now held in best.
							best = bounded; bounded = null; area = candidate; geometry = test; bestp = trial; score = value;
							// A hinted hit within 2 pixels of the last position stops the search
							// early.
							if (trialPosition != null && Math.Abs(trial.X - trialPosition.Value.X) <= 2 && Math.Abs(trial.Y - trialPosition.Value.Y) <= 2) break;
						}
					}
					finally { if (bounded != null) bounded.Dispose(); }
				}
				if (best == null) return null;
				lastAnchor = new AnchorState(frame.Size, geometry, bestp);
				// Clearing best hands ownership to the caller instead of the outer finally.
				var result = best; best = null;
				return result;
			}
			finally { if (best != null) best.Dispose(); }
		}

		/// <summary>
		/// Quick recheck: resamples only a 38×38 window (4-pixel margin around the 30×30 template)
		/// and tests the 25 offsets. It skips the colour validation and does not update lastAnchor.
		/// </summary>
		internal Rectangle TrackAnchor(Bitmap frame)
		{
			var last = lastAnchor; if (last == null || last.FrameSize != frame.Size) return Rectangle.Empty;
			var previous = last.Position;
			using (var image = ResampleArea(frame, last.Geometry, new Rectangle(previous.X - 4, previous.Y - 4, 38, 38))) { var pixels = GetPixelBytes(image); foreach (var yd in AnchorOffsets) foreach (var xd in AnchorOffsets)
						if (AnchorScore(pixels, 38, 4 + xd, 4 + yd) >= .92) { var area = ToFrame(PanelAreaFromAnchor(previous.X + xd, previous.Y + yd, NormalizedArea), last.Geometry); if (new Rectangle(Point.Empty, frame.Size).Contains(area)) return area; } }
			return Rectangle.Empty;
		}

		/// <summary>
		/// Pearson correlation between the template and the 15×15 downsampled window at (x, y),
		/// from −1 to 1; a flat window gives 0. The window must lie inside the pixels.
		/// </summary>
		private double AnchorScore(byte[] pixels, int width, int x, int y)
		{
			double sum = 0, sumSquare = 0, dot = 0;
			for (var yy = 0; yy < 15; yy++) for (var xx = 0; xx < 15; xx++)
				{
					double sample = 0;
					for (var dy = 0; dy < 2; dy++) for (var dx = 0; dx < 2; dx++) { var i = ((y + yy * 2 + dy) * width + x + xx * 2 + dx) * 4; sample += pixels[i] + pixels[i + 1] + pixels[i + 2]; }
					sample /= 12;
					sum += sample; sumSquare += sample * sample;
					// The template deviations sum to zero, so multiplying them by the raw sample
					// already gives the covariance without centering the sample.
					dot += (anchor[yy * 15 + xx] - anchorMean) * sample;
				}
			// Sample energy is Σs² − (Σs)²/225, its sum of squared deviations.
			var sampleEnergy = sumSquare - sum * sum / 225;
			return sampleEnergy <= 0 ? 0 : dot / Math.Sqrt(sampleEnergy * anchorEnergy);
		}

		internal static async Task<OcrResult> RecognizeAsync(Bitmap bitmap, OcrEngine engine)
		{
			// SoftwareBitmap retains native memory; both are disposed after the request.
			using (var software = new SoftwareBitmap(BitmapPixelFormat.Bgra8, bitmap.Width, bitmap.Height, BitmapAlphaMode.Ignore))
			using (var writer = new DataWriter())
			{
				// The packed bytes match the Bgra8 layout row for row.
				writer.WriteBytes(GetPixelBytes(bitmap)); software.CopyFromBuffer(writer.DetachBuffer());
				var operation = engine.RecognizeAsync(software);
				try
				{
					// Polls every 10 ms; after 5 seconds the request is cancelled and a
					// TimeoutException is thrown.
					var deadline = DateTime.UtcNow.AddSeconds(5);
					while (operation.Status == Windows.Foundation.AsyncStatus.Started)
						if (DateTime.UtcNow > deadline) { operation.Cancel(); throw new TimeoutException("Распознавание текста не ответило."); }
						else await Task.Delay(10).ConfigureAwait(false);
					return operation.GetResults();
				}
				finally { operation.Close(); }
			}
		}

		/// <summary>
		/// A row is dark when more than 87% of its samples (every 2 pixels, 5-pixel inset) have
		/// green below 105. A dark run ends after more than 7 light rows; if it spans under 18
		/// rows, its midpoint becomes a split when more than 15 below the previous one. Bands
		/// shrink by 3 pixels at each end and need a height of 25 or more. Splits 0, 100, 200 and
		/// 545 give bands 94, 94 and 339 tall.
		/// </summary>
		internal List<Rectangle> SplitRowBands(Bitmap group, Rectangle area)
		{
			var pixels = GetPixelBytes(group);
			var splits = new List<int> { 0 }; var start = -1; var last = -1;
			for (var y = 0; y < area.Height; y++)
			{
				int matches = 0, samples = 0;
				for (var x = area.Left + 5; x < area.Right - 5; x += 2) { samples++; if (pixels[((area.Top + y) * group.Width + x) * 4 + 1] < 105) matches++; }
				var row = matches > samples * .87;
				if (row) { if (start < 0) start = y; last = y; }
				else if (start >= 0 && y - last > 7) { if (last - start < 18) { var split = (start + last) / 2; if (split - splits.Last() > 15) splits.Add(split); } start = -1; }
			}
			// A dark run still open at the bottom is closed with the same rules.
			if (start >= 0 && last - start < 18 && (start + last) / 2 - splits.Last() > 15) splits.Add((start + last) / 2);
			splits.Add(area.Height);
			var halfs = new List<Rectangle>();
			for (var i = 1; i < splits.Count; i++)
			{
				var top = splits[i - 1] + 3; var bottom = splits[i] - 3;
				if (bottom - top >= 25) halfs.Add(new Rectangle(area.Left, area.Top + top, area.Width, bottom - top));
			}
			return halfs;
		}

		internal Rectangle ScanPanelRows(Bitmap frame, out List<Rectangle> detailAreas)
		{
			Rectangle normalized; Bitmap normalizedImage; LayoutScale geometry;
			normalizedImage = NormalizeFrame(frame, out normalized, out geometry);
			try
			{
				// Row bands are in layout space and are mapped to frame pixels; no panel gives an
				// empty list.
				detailAreas = normalized.IsEmpty ? new List<Rectangle>() : SplitRowBands(normalizedImage, normalized).Select(v => ToFrame(v, geometry)).ToList();
				return normalized.IsEmpty ? Rectangle.Empty : ToFrame(normalized, geometry);
			}
			finally { if (normalizedImage != null) normalizedImage.Dispose(); }
		}

		/// <summary>
		/// Inverse of the ResampleArea mapping, flooring left/top and ceiling right/bottom so the
		/// result covers the area: offset 10, scale 1.5, left 3, right 7 give 14 and 21.
		/// </summary>
		private static Rectangle ToFrame(Rectangle source, LayoutScale geometry) { return Rectangle.FromLTRB(geometry.OffsetX + (int)Math.Floor(source.Left * geometry.XScale), geometry.OffsetY + (int)Math.Floor(source.Top * geometry.YScale), geometry.OffsetX + (int)Math.Ceiling(source.Right * geometry.XScale), geometry.OffsetY + (int)Math.Ceiling(source.Bottom * geometry.YScale)); }

		private static Rectangle LineBounds(OcrLine line)
		{
			return Rectangle.FromLTRB((int)Math.Floor(line.Words.Min(word => word.BoundingRect.Left)), (int)Math.Floor(line.Words.Min(word => word.BoundingRect.Top)), (int)Math.Ceiling(line.Words.Max(word => word.BoundingRect.Right)), (int)Math.Ceiling(line.Words.Max(word => word.BoundingRect.Bottom)));
		}

		/// <summary>
		/// Checked in order: a quantity form with a resolved name; "Skill Level N: …" for N from 1
		/// to 20, quoted as an uncut gem; unique/support/skill prefixes or a verisium pile, marked
		/// unpriced; an exact alias with quantity 0; otherwise null.
		/// </summary>
		internal ItemEntry ParseItemText(string locale, string value)
		{
			int amount; string name;
			if (TryParseQuantity(value, out amount, out name))
				return new ItemEntry { Name = ResolveName(locale, name), Quantity = amount };
			var skill = Regex.Match(value.Trim(), @"(?:^|\s)Skill\s+Level\s+(\d{1,2})\s*:\s*(\S.+)$", RegexOptions.IgnoreCase);
			int level;
			if (skill.Success && int.TryParse(skill.Groups[1].Value, out level) && level >= 1 && level <= 20)
				return new ItemEntry { Name = "Skill Level " + level + ": " + skill.Groups[2].Value, QuoteName = "Uncut Skill Gem (Level " + level + ")", Quantity = 1 };
			if (Regex.IsMatch(value.Trim(), @"^(Unique\s+|Уникальн[а-яё]*\s+|Support\s*:|Skill\s*:)", RegexOptions.IgnoreCase) || NormalizeText(value) == "verisiumpile")
				return new ItemEntry { Name = value.Trim(), Quantity = 1, Unpriced = true };
			string known;
			return aliases[locale].TryGetValue(NormalizeText(value), out known) ? new ItemEntry { Name = known, Quantity = 0 } : null;
		}

		private ItemEntry ParseLine(string locale, OcrLine line)
		{
			var result = ParseItemText(locale, line.Text);
			// The whole line is enough when it is quoted, unpriced, or has a quantity and a name
			// found among the English aliases.
			if (result != null && (result.QuoteName != null || result.Unpriced || (result.Quantity > 0 && aliases["en"].ContainsKey(NormalizeText(result.Name))))) return result;
			var words = line.Words.ToArray();
			for (var i = 1; i < words.Length; i++)
			{
				// Only a gap of at least 24 pixels between words starts a new try, so text glued
				// onto the front of the same OCR line can be dropped.
				if (words[i].BoundingRect.Left - words[i - 1].BoundingRect.Right < 24) continue;
				var candidate = ParseItemText(locale, string.Join(" ", words.Skip(i).Select(word => word.Text)));
				if (candidate != null && candidate.Quantity > 0 && (candidate.QuoteName != null || aliases["en"].ContainsKey(NormalizeText(candidate.Name)))) return candidate;
			}
			return result;
		}

		/// <summary>
		/// Each engine reads the whole panel once at 2× and then each row band on its own. Per
		/// band, the strongest candidate from either pass is kept, with a direct read from the
		/// frame as a fallback. Engines are compared by the sum of their row kinds.
		/// </summary>
		internal async Task<OverlayState> ScanPanelAsync(Bitmap frame)
		{
			Rectangle normalized; LayoutScale geometry;
			var result = new OverlayState();
			var normalizedImage = NormalizeFrame(frame, out normalized, out geometry);
			try
			{
				if (normalized.IsEmpty) { result.Diagnostic = "Anchor " + LastAnchorScore.ToString("F3"); return result; }
				if (engines.Count == 0) throw new InvalidOperationException("В Windows нет подходящего компонента распознавания текста для экспедиции.");
				result.Panel = ToFrame(normalized, geometry);
				result.UiScale = geometry.YScale;
				// Starting at −1 lets the first engine's result replace the bare one even if it
				// found no rows.
				var bestScore = -1;
				var splits = SplitRowBands(normalizedImage, normalized);
				foreach (var pair in engines.OrderBy(v => v.Key == preferredLanguage ? 0 : 1))
				{
					using (var group = new Bitmap(normalized.Width * 2, normalized.Height * 2, PixelFormat.Format32bppArgb))
					{
						using (var graph = Graphics.FromImage(group)) { graph.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic; graph.DrawImage(normalizedImage, new Rectangle(Point.Empty, group.Size), normalized, GraphicsUnit.Pixel); }
						var first = await RecognizeAsync(group, pair.Value).ConfigureAwait(false);
						var candidateResult = new OverlayState { Panel = result.Panel, UiScale = geometry.YScale, Language = pair.Key };
						var rowScore = 0;
						var unresolved = new List<string>();
						foreach (var fullArea in splits)
						{
							// Each band is drawn at 2× with a white margin of 20 pixels left and
							// right and 16 top and bottom.
							using (var full = new Bitmap(fullArea.Width * 2 + 40, fullArea.Height * 2 + 32, PixelFormat.Format32bppArgb))
							{
								using (var graph = Graphics.FromImage(full)) { graph.Clear(Color.White); graph.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic; graph.DrawImage(normalizedImage, new Rectangle(20, 16, fullArea.Width * 2, fullArea.Height * 2), fullArea, GraphicsUnit.Pixel); }
								var second = await RecognizeAsync(full, pair.Value).ConfigureAwait(false);
								unresolved.Add(second.Text);
								ItemEntry best = null; var bestKind = -1;
								foreach (var line in first.Lines)
								{
									var rectangle = LineBounds(line);
									// Whole-panel OCR coordinates are halved back into layout
									// space; the line must lie fully inside the band.
									var y = normalized.Y + rectangle.Top / 2; var bottom = normalized.Y + (rectangle.Bottom + 1) / 2;
									if (!(y >= fullArea.Top && bottom <= fullArea.Bottom)) continue;
									var candidate = ParseLine(pair.Key, line);
									if (candidate == null) continue;
									// Ranking: 5 known English name with quantity, 4 skill-gem
									// quote, 3 unpriced, 2 quantity with unknown name, 1 name
									// without quantity.
									var kind = candidate.QuoteName != null ? 4 : candidate.Unpriced ? 3 : aliases["en"].ContainsKey(NormalizeText(candidate.Name)) && candidate.Quantity > 0 ? 5 : candidate.Quantity > 0 ? 2 : 1;
									if (kind > bestKind) { best = candidate; bestKind = kind; best.Bounds = ToFrame(new Rectangle(normalized.X + rectangle.X / 2, y, (rectangle.Width + 1) / 2, (rectangle.Height + 1) / 2), geometry); }
								}
								foreach (var line in second.Lines)
								{
									var candidate = ParseLine(pair.Key, line);
									if (candidate == null) continue;
									var rectangle = LineBounds(line);
									// Lines touching the white margin are skipped.
									if (!(rectangle.Top >= 16 && rectangle.Bottom <= full.Height - 16)) continue;
									var decisive = aliases["en"].ContainsKey(NormalizeText(candidate.Name));
									var kind = candidate.QuoteName != null ? 4 : candidate.Unpriced ? 3 :
										decisive && candidate.Quantity > 0 ? 5 : candidate.Quantity > 0 ? 2 : 1;
									// The band pass replaces on a higher kind, or on an equal kind
									// with a longer name.
									if (kind < bestKind || (kind == bestKind && best != null && candidate.Name.Length <= best.Name.Length)) continue;
									bestKind = kind; best = candidate;
									best.Bounds = ToFrame(new Rectangle(fullArea.X + (rectangle.X - 20) / 2, fullArea.Y + (rectangle.Y - 16) / 2, (rectangle.Width + 1) / 2, (rectangle.Height + 1) / 2), geometry);
								}
								// When the UI is scaled up and the band still has no decisive
								// entry, the band is read again straight from the original frame.
								if (geometry.YScale > 1 && (best == null || !(best.Unpriced || best.QuoteName != null || (best.Quantity >= 1 && aliases["en"].ContainsKey(NormalizeText(best.Name))))))
								{
									var visible = Rectangle.Intersect(ToFrame(fullArea, geometry), new Rectangle(Point.Empty, frame.Size));
									if (visible.Width > 0 && visible.Height > 0)
									{
										// Up to 2×, but small enough that the image plus its
										// margins stays within OcrEngine.MaxImageDimension.
										var ratio = Math.Min(2.0, Math.Min((OcrEngine.MaxImageDimension - 40.0) / visible.Width, (OcrEngine.MaxImageDimension - 32.0) / visible.Height));
										var scaledWidth = (int)Math.Round(visible.Width * ratio); var scaledHeight = (int)Math.Round(visible.Height * ratio);
										using (var native = new Bitmap(scaledWidth + 40, scaledHeight + 32, PixelFormat.Format32bppArgb))
										{
											using (var graph = Graphics.FromImage(native)) { graph.Clear(Color.White); graph.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic; graph.DrawImage(frame, new Rectangle(20, 16, scaledWidth, scaledHeight), visible, GraphicsUnit.Pixel); }
											var recognized = await RecognizeAsync(native, pair.Value).ConfigureAwait(false);
											foreach (var line in recognized.Lines)
											{
												var candidate = ParseLine(pair.Key, line);
												if (candidate == null || candidate.Quantity < 1 || !aliases["en"].ContainsKey(NormalizeText(candidate.Name))) continue;
												var rectangle = LineBounds(line);
												if (!(rectangle.Top >= 16 && rectangle.Bottom <= native.Height - 16)) continue;
												best = candidate; bestKind = 5;
												// Bounds go back to frame pixels by removing the
												// margins and dividing by the ratio, without
												// ToFrame.
												best.Bounds = Rectangle.FromLTRB(visible.Left + (int)Math.Floor((rectangle.Left - 20) / ratio), visible.Top + (int)Math.Floor((rectangle.Top - 16) / ratio), visible.Left + (int)Math.Ceiling((rectangle.Right - 20) / ratio), visible.Top + (int)Math.Ceiling((rectangle.Bottom - 16) / ratio));
												break;
											}
										}
									}
								}
								if (best != null)
								{
									best.Verified = bestKind == 4 || bestKind == 5;
									candidateResult.Rows.Add(best);
									// Bands with no entry add nothing; on a tie the earlier
									// engine's result stays.
									rowScore += bestKind;
								}
							}
						}
						candidateResult.Diagnostic = string.Join(" | ", unresolved);
						if (rowScore > bestScore)
						{
							result = candidateResult;
							bestScore = rowScore;
						}
						// Once every row is verified or unpriced, this locale is remembered and
						// the remaining engines are skipped.
						if (candidateResult.Rows.Count > 0 && candidateResult.Rows.All(row => row.Verified || row.Unpriced))
						{
							preferredLanguage = pair.Key;
							break;
						}
					}
				}
				// Runes are found once on the layout image, whichever language won.
				foreach (var rune in runeReader.FindRunes(normalizedImage, normalized))
				{
					rune.Bounds = ToFrame(rune.Bounds, geometry);
					result.Runes.Add(rune);
				}
				return result;
			}
			finally { if (normalizedImage != null) normalizedImage.Dispose(); }
		}

		/// <summary>
		/// Immutable snapshot of the last successful anchor; it is only used again for a frame of
		/// the same size.
		/// </summary>
		private sealed class AnchorState
		{
			internal readonly Size FrameSize;
			internal readonly LayoutScale Geometry;
			internal readonly Point Position;

			internal AnchorState(Size frameSize, LayoutScale geometry, Point position)
			{
				FrameSize = frameSize;
				Geometry = geometry;
				Position = position;
			}
		}
	}
}
