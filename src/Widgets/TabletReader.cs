/*
 * Finds tablet tooltips in a bitmap frame and reads them into typed, tiered rows. HeaderLocator
 * proposes title headers, and separator rows found by sampling colours below each header bound the
 * body. Windows OCR reads the title and the body, and the title text is matched against a JSON
 * catalog to choose a tablet type and locale. Each body row then gets a tier by exact or
 * edit-distance lookup in per-type rule tables, and four or five tiers together select a grade.
 * OCR engines, rule tables and the last matched locale persist on the instance between ReadAsync
 * calls, and cached readings are checked first so OCR is only run when none still fits.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Drawing;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Linq;
using System.Runtime.InteropServices;
using Windows.Media.Ocr;
using App.Vision;
using Automation;
using ValueModels;

namespace Widgets {
/// <summary>
/// Holds mutable per-instance caches, so calls on one instance share engines, rules and
/// lastLanguage.
/// </summary>
internal sealed class TabletReader {
	/// <summary>
	/// Locales tried together whenever the requested language maps to one of them; the order is the
	/// default try order.
	/// </summary>
	private static readonly string[] LatinLocales = { "en", "de", "fr", "es", "pt" };

	private readonly HeaderLocator locator;
	private readonly TabletCatalog catalog;
	/// <summary>
	/// Keyed by the caller's language code, not the mapped tag, so "jp" and "ja" get separate
	/// entries.
	/// </summary>
	private readonly Dictionary<string, OcrEngine> engines = new Dictionary<string, OcrEngine>();
	/// <summary>
	/// Keyed "type/locale"; filled once per pair by GetRules.
	/// </summary>
	private readonly Dictionary<string, RuleSet> ruleCache = new Dictionary<string, RuleSet>();
	/// <summary>
	/// Locale of the last successful title match; null until the first match.
	/// </summary>
	private string lastLanguage;

	/// <summary>
	/// Reads TabletTiers.json from the same folder given to HeaderLocator; a missing or malformed
	/// file fails here, not at read time.
	/// </summary>
	internal TabletReader(string folder)
	{
		locator = new HeaderLocator(folder);
		catalog = new JavaScriptSerializer().Deserialize<TabletCatalog>(File.ReadAllText(Path.Combine(folder, "TabletTiers.json")));
	}

	/// <summary>
	/// Reads the first tablet tooltip found in the frame, or null. A cached reading whose pixels
	/// stand at a found header, moved there, is returned without OCR.
	/// </summary>
	internal async Task<TabletReading> ReadAsync(Bitmap frame, string language, double scale, IEnumerable<TabletReading> cache)
	{
		PixelBuffer pixels = new PixelBuffer(frame);
		foreach (ScanCandidate header in locator.Locate(pixels, scale))
		{
			foreach (TabletReading known in cache)
			{
				// A cached reading is only tried against a header of the same rarity and exactly
				// the same size.
				if (known.Header.Rare != header.Rare || known.Header.Area.Size != header.Area.Size)
					continue;
				// Delta is the header's move, e.g. cached header at (100,40) and found at (130,55)
				// gives (30,15) for every stored rectangle.
				TabletReading moved = known.Translate(new Point(header.Area.X - known.Header.Area.X, header.Area.Y - known.Header.Area.Y));
				if (IsValidTablet(moved, frame))
					return moved;
			}
			// Upper separator is searched 77–100 scaled pixels below the header, lower 112–300; 0
			// means none was found and the header is skipped.
			int upper = FindSeparator(pixels, header, 77, 100), lower = FindSeparator(pixels, header, 112, 300);
			OcrEngine engine = GetEngine(language);
			if (upper == 0 || lower == 0 || engine == null)
				continue;
			// E.g. "sp" maps to "es-ES" and becomes "es"; Chinese tags keep their script suffix.
			string locale = BaseLanguage(MapOcrLanguage(language));
			// A Latin-script recogniser reads every Latin locale's names; the last locale found goes first.
			string[] locales = LatinLocales.Contains(locale) ? LatinLocales.OrderBy(name => name == (lastLanguage ?? locale) ? 0 : 1).ToArray() : new[] { locale };
			// Mask 0 means the title is read from the plain scaled crop.
			List<TextBlock> title = await RecognizeRegionAsync(frame, header.Area, engine, 0).ConfigureAwait(false);
			string found;
			KeyValuePair<string, TabletType> type = FindTabletType(string.Join(" ", title.Select(row => row.Text)), title.LastOrDefault(), locales, header.Rare, out found);
			// Unmatched titles move on to the next header rather than ending the read.
			if (type.Value == null)
				continue;
			// Remembered so the next read puts this locale first among the Latin locales.
			lastLanguage = found;
			// Body starts on the row after the upper separator and stops before the lower one.
			Rectangle body = Rectangle.FromLTRB(header.Area.Left, upper + 1, header.Area.Right, lower);
			List<TextBlock> rows = null;
			// The body is read by the recogniser of the title's locale, the dim mask first.
			foreach (int mask in new[] { 1, 2 })
			{
				rows = await RecognizeRegionAsync(frame, body, GetEngine(found) ?? engine, mask).ConfigureAwait(false);
				// Widened rows feed both HasMissedRows and the stored reading.
				foreach (TextBlock row in rows)
					row.Area = ExpandToText(pixels, body, row.Area);
				if (!HasMissedRows(pixels, body, rows, header.Scale))
					break;
				// Reset so that, if the bright mask also misses rows, the header is skipped.
				rows = null;
			}
			if (rows == null)
				continue;
			rows = AssignTiers(rows, type.Key, type.Value, found);
			// Bottom edge is lower + 1 so the saved area includes the lower separator row, which
			// IsValidTablet searches for again.
			Rectangle area = Rectangle.FromLTRB(header.Area.Left, header.Area.Top, header.Area.Right, lower + 1);
			// Pixels snapshots this area for later pixel comparison in IsValidTablet.
			return new TabletReading { Type = type.Key, Grade = ResolveGrade(rows), Header = header, Area = area, TitleArea = header.Area, Body = body, Pixels = new PixelBuffer(frame, area), Rows = rows };
		}
		return null;
	}

	/// <summary>
	/// One engine per language, made on first use; a language without a recogniser is kept as null.
	/// </summary>
	private OcrEngine GetEngine(string language)
	{
		OcrEngine engine;
		if (!engines.TryGetValue(language, out engine))
		{
			string tag = MapOcrLanguage(language);
			// TryCreateFromLanguage returns null for an unsupported language; that null is cached
			// so creation is not retried.
			engines[language] = engine = tag == null ? null : OcrEngine.TryCreateFromLanguage(new Windows.Globalization.Language(tag));
		}
		return engine;
	}

	private static string MapOcrLanguage(string language)
	{
		switch (language)
		{
			case "pt": return "pt-BR";
			case "sp": return "es-ES";
			case "ja": case "jp": return "ja-JP";
			case "ko": case "kr": return "ko-KR";
			case "th": return "th-TH";
			case "zh-Hans": case "zh": case "cn": return "zh-Hans";
			case "zh-Hant": case "tw": return "zh-Hant";
			default: return OverlaySettings.ToCultureName(language);
		}
	}

	/// <summary>
	/// Cuts a tag to its first segment, e.g. "pt-BR" to "pt", except for "zh-" tags.
	/// </summary>
	private static string BaseLanguage(string language)
	{
		if (language == null)
			return null;
		if (!language.StartsWith("zh-"))
			return language.Split('-')[0];
		return language;
	}

	private KeyValuePair<string, TabletType> FindTabletType(string title, TextBlock lastRow, IEnumerable<string> locales, bool rare, out string locale)
	{
		locale = null;
		// Normalized keys drop spaces and punctuation, so names match across OCR line breaks.
		string key = NormalizeKey(title);
		// One entry per locale and tablet type that has a name in that locale; the same type can
		// appear once per locale.
		var candidates = locales.SelectMany(name => catalog.tabletTypes
				.Where(entry => entry.Value.names.ContainsKey(name))
				.Select(entry => new LocalizedEntry<KeyValuePair<string, TabletType>, string, string>(entry, name, NormalizeKey(entry.Value.names[name]))))
			.ToArray();
		// Substring match wins outright, longest name first, so a longer name containing a shorter
		// one takes precedence.
		var exact = candidates.Where(candidate => key.Contains(candidate.Name)).OrderByDescending(candidate => candidate.Name.Length).FirstOrDefault();
		if (exact != null)
		{
			locale = exact.Locale;
			return exact.Entry;
		}
		// With no OCR lines the whole title key stands in for the last row.
		string lastKey = lastRow == null ? key : NormalizeKey(lastRow.Text);
		// Fuzzy path: only locales whose tablet word appears in the key qualify. Rare headers
		// compare the full last title row; others use partial distance, the name matched anywhere
		// inside the key. Allowed distance is min(3, name length / 5): a 14-letter name allows 2,
		// a name under 5 letters allows 0.
		var matches = candidates
			.Where(candidate => ContainsTabletWord(candidate.Locale, key))
			.Select(candidate => new CandidateDistance<LocalizedEntry<KeyValuePair<string, TabletType>, string, string>, int>(candidate, EditDistance(rare ? lastKey : key, candidate.Name, !rare)))
			.Where(match => match.Distance <= Math.Min(3, match.Candidate.Name.Length / 5))
			.OrderBy(match => match.Distance)
			.Take(2)
			.ToArray();
		// A tie between the two closest candidates is treated as no match.
		if (matches.Length == 0 || matches.Length == 2 && matches[0].Distance == matches[1].Distance)
			return default(KeyValuePair<string, TabletType>);
		locale = matches[0].Candidate.Locale;
		return matches[0].Candidate.Entry;
	}

	private static bool ContainsTabletWord(string locale, string key)
	{
		switch (locale)
		{
			case "en": return key.Contains("tablet");
			case "de": return key.Contains("tafel");
			case "fr": return key.Contains("tablette");
			case "es": return key.Contains("tablilla");
			case "ru": return key.Contains("плитка");
		}
		// Any other locale never qualifies for fuzzy matching, only for the substring match.
		return false;
	}

	private string ResolveGrade(IList<TextBlock> rows)
	{
		// Grades need four or five rows, each with a tier.
		if (rows.Count < 4 || rows.Count > 5 || rows.Any(row => row.Tier == null))
			return null;
		// Tiers are sorted ordinally and the first four joined, e.g. tiers "C","A","B","A" give
		// "AABC"; with five rows the ordinally last tier is dropped.
		string key = string.Concat(rows.Select(row => row.Tier).OrderBy(tier => tier, StringComparer.Ordinal).Take(4));
		string grade;
		if (!catalog.tabletGrades.TryGetValue(key, out grade))
			return null;
		return grade;
	}

	/// <summary>
	/// Checks that a (possibly moved) reading still matches the frame: an identical crop passes at
	/// once; otherwise separators and text masks must agree.
	/// </summary>
	internal static bool IsValidTablet(TabletReading reading, Bitmap frame)
	{
		if (!new Rectangle(Point.Empty, frame.Size).Contains(reading.Area))
			return false;
		PixelBuffer pixels = new PixelBuffer(frame, reading.Area);
		if (reading.Pixels.SamePixels(pixels))
			return true;
		// Header rebuilt at the crop's origin, because the crop's coordinates start at the
		// reading's corner.
		ScanCandidate header = new ScanCandidate(new Rectangle(Point.Empty, reading.Header.Area.Size), reading.Header.Scale, reading.Header.Rare);
		int bottom = FindSeparator(pixels, header, 112, 300);
		// The lower separator must be in the crop's last two rows, and the upper one at most two
		// rows above the stored body start minus one; a 0 result fails.
		if (bottom < pixels.Height - 2 || FindSeparator(pixels, header, 77, 100) < reading.Body.Top - reading.Area.Top - 3)
			return false;
		Rectangle titleArea = reading.TitleArea;
		titleArea.Offset(-reading.Area.X, -reading.Area.Y);
		// Non-rare titles are tested with the magic colour rule.
		if (!MatchesTextMask(reading.Pixels, pixels, titleArea, header.Rare, !header.Rare))
			return false;
		foreach (TextBlock row in reading.Rows)
		{
			// Row areas may extend outside the body after ExpandToText; they are clipped to it
			// first.
			Rectangle rowArea = Rectangle.Intersect(reading.Body, row.Area);
			rowArea.Offset(-reading.Area.X, -reading.Area.Y);
			if (!MatchesTextMask(reading.Pixels, pixels, rowArea, false, false))
				return false;
		}
		return true;
	}

	/// <summary>
	/// Counts pixels that are text in either buffer and those that are text in only one.
	/// </summary>
	private static bool MatchesTextMask(PixelBuffer expected, PixelBuffer actual, Rectangle area, bool rare, bool magic = false)
	{
		int lit = 0;
		int changed = 0;
		for (int y = area.Top; y < area.Bottom; y++)
		{
			for (int x = area.Left; x < area.Right; x++)
			{
				bool expectedText = IsTextPixel(expected.GetArgb(x, y), rare, magic);
				bool actualText = IsTextPixel(actual.GetArgb(x, y), rare, magic);
				if (expectedText || actualText)
					lit++;
				if (expectedText != actualText)
					changed++;
			}
		}
		// At least 8 lit pixels, and at most max(2, lit / 20) changed: 100 lit allows 5, 30 lit
		// allows 2. An area with no text fails.
		return lit >= 8 && changed <= Math.Max(2, lit / 20);
	}

	private static bool IsTextPixel(uint argb, bool rare, bool magic = false)
	{
		// Channels are taken from the packed value with blue in the low byte, then green, then
		// red.
		int blue = (int)(argb & 255);
		int green = (int)(argb >> 8 & 255);
		int red = (int)(argb >> 16 & 255);
		// Three separate channel-threshold tests; rare is checked first, then magic, then the
		// default rule.
		if (rare)
			return red >= 192 && green >= 145 && red - blue >= 70;
		if (magic)
			return blue >= 145 && blue - red >= 22 && blue - green >= 12;
		return blue >= 224 && red >= 109 && red <= 153 && Math.Abs(red - green) <= 12;
	}

	/// <summary>
	/// Widens a row to every body column that has at least two default-rule text pixels inside the
	/// row's band; height is left unchanged.
	/// </summary>
	private static Rectangle ExpandToText(PixelBuffer pixels, Rectangle scanArea, Rectangle area)
	{
		int left = area.Left;
		int right = area.Right;
		Rectangle band = Rectangle.Intersect(scanArea, area);
		// Scans the whole scan area width, not just the row, so text OCR cut off at either end is
		// recovered.
		for (int x = scanArea.Left; x < scanArea.Right; x++)
		{
			int count = 0;
			for (int y = band.Top; y < band.Bottom; y++)
			{
				if (IsTextPixel(pixels.GetArgb(x, y), false, false))
					count++;
			}
			if (count >= 2)
			{
				left = Math.Min(left, x);
				right = Math.Max(right, x + 1);
			}
		}
		return Rectangle.FromLTRB(left, area.Top, right, area.Bottom);
	}

	/// <summary>
	/// Looks for a band of text-bearing lines that no OCR row covers.
	/// </summary>
	private static bool HasMissedRows(PixelBuffer pixels, Rectangle body, List<TextBlock> rows, double scale)
	{
		// Rows are padded above and below by ScaleValue(3, scale) lines, so glyph edges just
		// outside an OCR box do not count.
		int padding = HeaderLocator.ScaleValue(3, scale);
		int minRun = HeaderLocator.ScaleValue(4, scale);
		int run = 0;
		for (int y = body.Top; y < body.Bottom; y++)
		{
			if (rows.Any(row => y >= row.Area.Top - padding && y < row.Area.Bottom + padding))
			{
				run = 0;
				continue;
			}
			int lit = 0;
			// Every second column is sampled, stopping once 8 text pixels are found.
			for (int x = body.Left; x < body.Right && lit < 8; x += 2)
			{
				if (IsTextPixel(pixels.GetArgb(x, y), false, false))
					lit++;
			}
			// Only consecutive qualifying lines build the run; a quiet or covered line resets it.
			run = lit >= 8 ? run + 1 : 0;
			if (run >= minRun)
				return true;
		}
		return false;
	}

	/// <summary>
	/// Returns the first row y in the search window whose three samples match a separator pattern,
	/// or 0.
	/// </summary>
	private static int FindSeparator(PixelBuffer pixels, ScanCandidate header, int from, int to)
	{
		// Samples the centre column and the columns ScaleValue(50) either side.
		int center = header.Area.Left + header.Area.Width / 2;
		int offset = HeaderLocator.ScaleValue(50, header.Scale);
		int top = header.Area.Bottom + HeaderLocator.ScaleValue(from, header.Scale);
		// The window's end is clamped to the last pixel row; its start is not clamped.
		int bottom = Math.Min(pixels.Height - 1, header.Area.Bottom + HeaderLocator.ScaleValue(to, header.Scale));
		for (int y = top; y <= bottom; y++)
		{
			uint left = pixels.GetArgb(center - offset, y);
			uint middle = pixels.GetArgb(center, y);
			uint right = pixels.GetArgb(center + offset, y);
			if (header.Rare)
			{
				// Rare headers accept three colour pairs, the third only when Scale is above 1;
				// others accept two.
				if (MatchesSeparator(left, middle, right, 10253107, 13145928, 16) || MatchesSeparator(left, middle, right, 7360803, 8741418, 11) || header.Scale > 1d && MatchesSeparator(left, middle, right, 8412712, 10384950, 8))
					return y;
			}
			else if (MatchesSeparator(left, middle, right, 4538479, 6046874, 15) || MatchesSeparator(left, middle, right, 3549786, 4535152, 10))
				return y;
		}
		return 0;
	}

	/// <summary>
	/// Left and right must be near the edge colour, middle near the centre colour, and left and
	/// right within 10 of each other.
	/// </summary>
	private static bool MatchesSeparator(uint left, uint middle, uint right, int edgeColor, int centerColor, int tolerance)
	{
		// The right pixel with its alpha byte cleared is used as the reference colour for the
		// final left-to-right comparison.
		return HeaderLocator.ColorDistance(left, edgeColor) <= tolerance && HeaderLocator.ColorDistance(middle, centerColor) <= tolerance && HeaderLocator.ColorDistance(right, edgeColor) <= tolerance && HeaderLocator.ColorDistance(left, (int)(right & 16777215)) <= 10;
	}

	private static async Task<List<TextBlock>> RecognizeRegionAsync(Bitmap frame, Rectangle area, OcrEngine engine, int mask, int preferredMagnification = 2)
	{
		// Integer division keeps the scaled crop within OcrEngine.MaxImageDimension; a crop whose
		// longer side exceeds it gives 0, and that yields an empty result.
		int magnification = Math.Min(preferredMagnification, (int)OcrEngine.MaxImageDimension / Math.Max(area.Width, area.Height));
		if (magnification < 1)
			return new List<TextBlock>();
		using (Bitmap scaledBitmap = new Bitmap(area.Width * magnification, area.Height * magnification, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
		{
			using (Graphics graphics = Graphics.FromImage(scaledBitmap))
			{
				graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
				graphics.DrawImage(frame, new Rectangle(Point.Empty, scaledBitmap.Size), area, GraphicsUnit.Pixel);
			}
			if (mask != 0)
				ApplyTextMask(scaledBitmap, mask == 2, magnification);
			OcrResult ocrResult = await PanelScanner.RecognizeAsync(scaledBitmap, engine).ConfigureAwait(false);
			// Lines without words are dropped because ToRow needs at least one word box.
			return ocrResult.Lines
				.Where(line => line.Words.Count > 0)
				.Select(line => ToRow(line, area, magnification))
				.OrderBy(row => row.Area.Top)
				.ToList();
		}
	}

	/// <summary>
	/// Maps word boxes from the scaled bitmap back to frame coordinates.
	/// </summary>
	private static TextBlock ToRow(OcrLine line, Rectangle area, int magnification)
	{
		Windows.Foundation.Rect[] words = line.Words.Select(word => word.BoundingRect).ToArray();
		TextBlock row = new TextBlock();
		row.Text = line.Text;
		// Left and top are truncated and right and bottom rounded up, so the box never shrinks: at
		// magnification 2, words spanning 13 to 27 map to 6 to 14 past area.Left.
		row.Area = Rectangle.FromLTRB(
			area.Left + (int)(words.Min(word => word.X) / magnification),
			area.Top + (int)(words.Min(word => word.Y) / magnification),
			area.Left + (int)Math.Ceiling(words.Max(word => word.X + word.Width) / magnification),
			area.Top + (int)Math.Ceiling(words.Max(word => word.Y + word.Height) / magnification));
		return row;
	}

	/// <summary>
	/// Turns the bitmap into white text on black, then blackens long horizontal lit runs.
	/// </summary>
	private static void ApplyTextMask(Bitmap bitmap, bool bright, int magnification)
	{
		System.Drawing.Imaging.BitmapData data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
		try
		{
			// Each row is copied out through Marshal.Copy and written back, because the stride may
			// differ from width × 4.
			byte[] line = new byte[bitmap.Width * 4];
			for (int y = 0; y < bitmap.Height; y++)
			{
				IntPtr address = IntPtr.Add(data.Scan0, y * data.Stride);
				Marshal.Copy(address, line, 0, line.Length);
				int x, blue, green, red;
				bool lit;
				for (x = 0; x < line.Length; x += 4)
				{
					blue = line[x];
					green = line[x + 1];
					red = line[x + 2];
					lit = bright ? blue >= 175 && red >= 82 && Math.Abs(red - green) <= 12 && blue - red >= 65 : blue >= 115 && red >= 58 && Math.Abs(red - green) <= 12 && blue - red >= 38;
					// Every pixel becomes pure white or pure black with full alpha, so later code
					// reads lit state from the blue byte alone.
					byte value = lit ? (byte)255 : (byte)0;
					line[x] = line[x + 1] = line[x + 2] = value;
					line[x + 3] = 255;
				}

				// Positions are byte offsets, four per pixel.
				int position = 0;
				while (position < line.Length)
				{
					if (line[position] == 0)
					{
						position += 4;
						continue;
					}
					int start = position;
					do
					{
						position += 4;
					} while (position < line.Length && line[position] != 0);

					// 56 × magnification bytes is 14 × magnification pixels; at magnification 2 a
					// run of 28 pixels or more is blackened, shorter runs stay.
					if (position - start < 56 * magnification)
						continue;
					for (int index = start; index < position; index += 4)
						line[index] = line[index + 1] = line[index + 2] = 0;
				}
				Marshal.Copy(line, 0, address, line.Length);
			}
		}
		finally
		{
			// Unlocked in finally so the bitmap is released even if the copy throws.
			bitmap.UnlockBits(data);
		}
	}

	/// <summary>
	/// Builds the lookup table for one tablet type and locale from common modifiers, then the
	/// type's own, each contributing its text, aliases, and variants for this type.
	/// </summary>
	private RuleSet GetRules(string type, TabletType tabletType, string locale)
	{
		string cacheKey = type + "/" + locale;
		RuleSet rules;
		if (ruleCache.TryGetValue(cacheKey, out rules))
			return rules;
		rules = new RuleSet();

		// Later rules with the same normalized text overwrite earlier ones, so a type modifier can
		// replace a common one.
		foreach (TierRule modifier in catalog.commonModifiers.Concat(tabletType.modifiers))
		{
			if (modifier.text.ContainsKey(locale))
				rules.AddRule(modifier.text[locale], modifier.tier);
			string[] aliases;
			if (modifier.aliases != null && modifier.aliases.TryGetValue(locale, out aliases))
				foreach (string alias in aliases)
					rules.AddRule(alias, modifier.tier);
			if (modifier.variants == null)
				continue;
			foreach (TabletVariant variant in modifier.variants)
			{
				if (variant.tabletType == type && variant.text.ContainsKey(locale))
					rules.AddRule(variant.text[locale], modifier.tier);
			}
		}

		// Add cannot collide because the key was just checked.
		ruleCache.Add(cacheKey, rules);
		return rules;
	}

	/// <summary>
	/// Assigns a tier to each OCR row, merging a row with the next when the joined text matches
	/// better, then applies two-row compound rules.
	/// </summary>
	private List<TextBlock> AssignTiers(List<TextBlock> rows, string type, TabletType tabletType, string locale)
	{
		RuleSet rules = GetRules(type, tabletType, locale);
		List<TextBlock> result = new List<TextBlock>();
		for (int index = 0; index < rows.Count; index++)
		{
			string text = rows[index].Text;
			Rectangle area = rows[index].Area;
			string key = NormalizeKey(text);
			int distance;
			// An exact hit sets distance to 0; no hit leaves int.MaxValue.
			string tier = FindTier(key, rules.Text, out distance);
			if (index + 1 < rows.Count)
			{
				string nextKey = NormalizeKey(rows[index + 1].Text);
				int joinedDistance, nextDistance;
				string joinedTier = FindTier(key + nextKey, rules.Text, out joinedDistance);
				// The join needs a match for the joined text that beats or replaces the row's own,
				// and no match for the next row alone, so a row with its own tier is never
				// swallowed.
				if (joinedTier != null && (tier == null || joinedDistance < distance) && FindTier(nextKey, rules.Text, out nextDistance) == null)
				{
					text = text + " " + rows[index + 1].Text;
					tier = joinedTier;
					// Index is advanced so the merged next row is not read again.
					area = Rectangle.Union(area, rows[++index].Area);
				}
			}
			result.Add(new TextBlock { Text = text, Area = area, Tier = tier });
		}
		// Compounds apply only when exactly one unclaimed row is close to each part and they are
		// different rows; the second becomes a continuation and cannot be claimed by later
		// compounds.
		foreach (CompoundRule compound in rules.Compounds)
		{
			TextBlock[] first = result.Where(row => !row.Continuation && IsClose(NormalizeKey(row.Text), compound.First)).ToArray();
			TextBlock[] second = result.Where(row => !row.Continuation && IsClose(NormalizeKey(row.Text), compound.Second)).ToArray();
			if (first.Length == 1 && second.Length == 1 && first[0] != second[0])
			{
				first[0].Tier = second[0].Tier = compound.Tier;
				second[0].Continuation = true;
			}
		}
		return result;
	}

	/// <summary>
	/// Allowed edits grow with length: 16 characters allow 2, 40 allow 5, 100 or more allow 10.
	/// </summary>
	private static int Tolerance(string text) => Math.Min(10, Math.Max(2, text.Length / 8));

	/// <summary>
	/// Tolerance comes from the pattern's length, and the length check skips distance work when
	/// lengths differ too much.
	/// </summary>
	private static bool IsClose(string text, string pattern)
	{
		int tolerance = Tolerance(pattern);
		return Math.Abs(pattern.Length - text.Length) <= tolerance && EditDistance(text, pattern) <= tolerance;
	}

	/// <summary>
	/// Builds a comparison key: NFKC, invariant lower case, ё as е, letters only, ß/œ/æ spelled
	/// out, and accented Latin letters reduced to their base, e.g. "Élan-Vital" becomes
	/// "elanvital".
	/// </summary>
	private static string NormalizeKey(string value)
	{
		System.Text.StringBuilder builder = new System.Text.StringBuilder(value.Length);
		char c;
		string text = value.Normalize(System.Text.NormalizationForm.FormKC).ToLowerInvariant().Replace('ё', 'е');
		for (int index = 0; index < text.Length; index++)
		{
			c = text[index];
			if (!char.IsLetter(c))
			{
				continue;
			}
			if (c == 223)
			{
				builder.Append("ss");
			}
			else if (c == 339)
			{
				builder.Append("oe");
			}
			else if (c == 230)
			{
				builder.Append("ae");
			}
			else if (c >= 192 && c <= 591)
			{
				// Code points 192–591 are taken from their canonical decomposition's first
				// character, which drops combining accents.
				builder.Append(c.ToString().Normalize(System.Text.NormalizationForm.FormD)[0]);
			}
			else
			{
				builder.Append(c);
			}
		}
		return builder.ToString();
	}

	/// <summary>
	/// Exact key lookup first, then the closest key by edit distance; ties between different tiers
	/// give null.
	/// </summary>
	private static string FindTier(string key, Dictionary<string, string> texts, out int distance)
	{
		distance = 0;
		string exact;
		if (texts.TryGetValue(key, out exact))
			return exact;
		distance = int.MaxValue;
		// Keys under 12 letters get no fuzzy match; distance stays int.MaxValue.
		if (key.Length < 12)
			return null;
		int tolerance = Tolerance(key);
		bool ambiguous = false;
		string best = null;
		foreach (KeyValuePair<string, string> entry in texts)
		{
			// Keys whose length differs by more than the tolerance cannot be within it, so they
			// are skipped.
			if (Math.Abs(entry.Key.Length - key.Length) > tolerance)
				continue;
			int current = EditDistance(key, entry.Key);
			if (current < distance)
			{
				distance = current;
				best = entry.Value;
				ambiguous = false;
			}
			else if (current == distance && entry.Value != best)
				ambiguous = true;
		}
		// A tie between keys with the same tier value does not count as ambiguous.
		return distance > tolerance || ambiguous ? null : best;
	}

	/// <summary>
	/// Row-by-row Levenshtein with a single cost array, e.g. "kitten" to "sitting" is 3.
	/// </summary>
	private static int EditDistance(string source, string target, bool partial = false)
	{
		// Partial mode swaps the arguments so the first string is found as a substring of the
		// second.
		if (partial)
		{
			string swap = source;
			source = target;
			target = swap;
		}
		int[] costs = new int[target.Length + 1];
		// In partial mode the first row stays all zeros, so the match may start anywhere in the
		// target; taking the minimum of the final row lets it end anywhere. E.g. "ab" in "xaby"
		// gives 0.
		if (!partial)
			for (int index = 0; index <= target.Length; index++)
				costs[index] = index;
		for (int i = 1; i <= source.Length; i++)
		{
			int previous = costs[0];
			costs[0] = i;
			for (int j = 1; j <= target.Length; j++)
			{
				int diagonal = previous;
				previous = costs[j];
				costs[j] = Math.Min(Math.Min(costs[j - 1] + 1, costs[j] + 1), diagonal + (source[i - 1] == target[j - 1] ? 0 : 1));
			}
		}
		return partial ? costs.Min() : costs[target.Length];
	}

	/// <summary>
	/// Catalog records; lowercase property names match the JSON keys read by JavaScriptSerializer.
	/// </summary>
	public sealed class TierRule
	{
		public string tier { get; set; }
		/// <summary>
		/// Text per locale; a value with exactly one newline becomes a compound rule.
		/// </summary>
		public Dictionary<string, string> text { get; set; }
		public Dictionary<string, string[]> aliases { get; set; }
		public TabletVariant[] variants { get; set; }
	}

	public sealed class TabletVariant
	{
		public string tabletType { get; set; }
		public Dictionary<string, string> text { get; set; }
	}

	public sealed class TabletType
	{
		public Dictionary<string, string> names { get; set; }
		public TierRule[] modifiers { get; set; }
	}

	public sealed class TabletCatalog
	{
		public TierRule[] commonModifiers { get; set; }
		public Dictionary<string, TabletType> tabletTypes { get; set; }
		/// <summary>
		/// Maps four concatenated, ordinally sorted tiers to a grade name.
		/// </summary>
		public Dictionary<string, string> tabletGrades { get; set; }
	}

	internal sealed class TextBlock
	{
		internal string Text;
		internal string Tier;
		internal Rectangle Area;
		/// <summary>
		/// True on the second row of a matched compound pair.
		/// </summary>
		internal bool Continuation;
	}

	internal sealed class TabletReading
	{
		internal string Type;
		internal string Grade;
		internal ScanCandidate Header;
		internal Rectangle Area;
		internal Rectangle TitleArea;
		internal Rectangle Body;
		internal PixelBuffer Pixels;
		internal List<TextBlock> Rows;

		/// <summary>
		/// Returns a copy with every rectangle shifted by delta; rows are new objects, so the
		/// cached reading is left unchanged.
		/// </summary>
		internal TabletReading Translate(Point delta)
		{
			// Pixels is passed as the same value, which is the snapshot IsValidTablet compares
			// against.
			return new TabletReading
			{
				Type = Type,
				Grade = Grade,
				Area = Shift(Area, delta),
				TitleArea = Shift(TitleArea, delta),
				Body = Shift(Body, delta),
				Header = new ScanCandidate(Shift(Header.Area, delta), Header.Scale, Header.Rare),
				Pixels = Pixels,
				Rows = Rows.Select(row => new TextBlock { Text = row.Text, Tier = row.Tier, Continuation = row.Continuation, Area = Shift(row.Area, delta) }).ToList()
			};
		}

		/// <summary>
		/// Rectangle is a struct, so Offset changes only the local copy that is returned.
		/// </summary>
		private static Rectangle Shift(Rectangle area, Point delta)
		{
			area.Offset(delta);
			return area;
		}
	}

	/// <summary>
	/// Normalized single-line texts mapped to tiers, plus two-line compound rules.
	/// </summary>
	private sealed class RuleSet
	{
		internal readonly Dictionary<string, string> Text = new Dictionary<string, string>(StringComparer.Ordinal);
		internal readonly List<CompoundRule> Compounds = new List<CompoundRule>();

		internal void AddRule(string text, string tier)
		{
			// Exactly two parts make a compound; any other count goes to Text, where NormalizeKey
			// removes the newlines.
			string[] parts = text.Split('\n');
			if (parts.Length == 2)
			{
				Compounds.Add(new CompoundRule { First = NormalizeKey(parts[0]), Second = NormalizeKey(parts[1]), Tier = tier });
				return;
			}
			Text[NormalizeKey(text)] = tier;
		}
	}

	private sealed class CompoundRule
	{
		internal string First;
		internal string Second;
		internal string Tier;
	}
}
}
