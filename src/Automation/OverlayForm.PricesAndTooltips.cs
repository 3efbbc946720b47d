/*
 * Loads a price book into the market grid, filters its rows by the selected category and the
 * search text, and draws each row's price history as a small line chart. It also binds stash slots
 * to quotes and tracks the ritual-rewards screen. ProcessRitualFrame compares each captured board
 * snapshot with the last accepted one and accepts a changed scene only after it repeats on a
 * second frame. The ritual revision and cancellation source let work for an old scene be
 * recognised as stale. The public Run and Verify methods feed fixture data through these paths and
 * throw when a check fails; some of them save and restore the fields they overwrite.
 */
using System;
using App.Vision;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Widgets;

namespace Automation
{
	internal partial class OverlayForm : Form
	{
		private void ApplyPriceList(PriceBook book)
		{
			BumpExpeditionGeneration();
			ResetMarketView();
			// Quantities are kept when the first book arrives, because marketLeague is still null
			// then, and when the league is unchanged. They are cleared only when a known league is
			// replaced by a different one.
			if (marketLeague != null && marketLeague != book.League) quantities.Clear();
			marketLeague = book.League;
			prices = book;
			// Each MarketData.Categories row holds the display name at [0], the key compared with
			// item.Category at [1] and the currency code at [2]. categoryOffset shifts the combo
			// box index into that table.
			string category = categories.SelectedIndex < 0 ? null : MarketData.Categories[categoryOffset + categories.SelectedIndex][1];
			string query = search.Text.Trim();
			List<DataGridViewRow> rows = new List<DataGridViewRow>(book.Items.Count);
			grid.SuspendLayout();
			try
			{
				// Clearing the current cell first ensures no current cell still points at a row
				// that is removed or hidden below.
				grid.CurrentCell = null;
				grid.Rows.Clear();
				// Rows are created in case-insensitive name order, so the grid's initial order
				// does not depend on the book's order.
				foreach (MarketItem item in book.Items.OrderBy<MarketItem, string>(GetName, StringComparer.OrdinalIgnoreCase))
				{
					DataGridViewRow row = (DataGridViewRow)grid.RowTemplate.Clone();
					DataGridViewRow target = row;
					DataGridView view = grid;
					// Nine slots, one per column. Slots 3, 4 and 6 stay null; column 6 is drawn by
					// PaintPriceHistory from item.History instead.
					object[] values = new object[9];
					values[0] = StashText.CurrencyDisplayName(item.Name) + (string.IsNullOrEmpty(item.BaseType) ? "" : " — " + StashText.CurrencyDisplayName(item.BaseType)) + (string.IsNullOrEmpty(item.Variant) ? "" : " (" + StashText.LocalizeCorrupted(item.Variant) + ")");
					// A key with no stored quantity shows 0.
					values[1] = (quantities.TryGetValue(item.Key, out var quantity) ? quantity : (object)0);
					values[2] = item.Value;
					values[5] = item.Change;
					values[7] = item.Volume;
					values[8] = item.Popular ?? "—";
					target.CreateCells(view, values);
					row.Tag = item;
					// This is the same visibility rule as RefreshVisibleRows. With no category
					// selected, category is null, so only rows whose Category is null stay visible.
					row.Visible = item.Category == category && StashText.MatchesSearch(item.Name, query);
					rows.Add(row);
				}
				// Adding all rows in one AddRange call avoids a grid update per row.
				grid.Rows.AddRange(rows.ToArray());
				// This recomputes visibility and sets the status text. With no category selected
				// it returns early, so the visibility set in the loop above stays in place.
				RefreshVisibleRows();
				UpdateTotals();
				RefreshOverview();
			}
			finally
			{
				grid.ResumeLayout(true);
			}
		}

		private void ResetMarketView()
		{
			// The rows are rebuilt, so no icon stays pinned or wanted for the old ones.
			pinnedMarketImages.Clear();
			wantedImages.Clear();
		}

		/// <summary>
		/// Applies the same visibility rule as ApplyPriceList to rows already in the grid. Rows
		/// whose Tag is not a MarketItem are left as they are.
		/// </summary>
		private void RefreshVisibleRows()
		{
			if (categories.SelectedIndex < 0) return;
			string category = MarketData.Categories[categoryOffset + categories.SelectedIndex][1];
			string query = search.Text.Trim();
			grid.CurrentCell = null;
			foreach (DataGridViewRow row in grid.Rows)
			{
				if (row.Tag is MarketItem item)
				{
					bool visible = item.Category == category && StashText.MatchesSearch(item.Name, query);
					row.Visible = visible;
				}
			}
			// Visibility has just changed, so image work is rescheduled for the rows now shown.
			ScheduleImageWork();
			// The status shows the category's display name. A notice is appended when the book's
			// Errors contain that display name.
			if (prices != null) status.Text = MarketData.Categories[categoryOffset + categories.SelectedIndex][0] + (prices.Errors.Contains(MarketData.Categories[categoryOffset + categories.SelectedIndex][0]) ? " — категория недоступна" : "");
		}

		private void PaintPriceHistory(object sender, DataGridViewCellPaintingEventArgs e)
		{
			// Only column 6 of data rows is custom-drawn; header cells have RowIndex -1.
			if (e.ColumnIndex != 6 || e.RowIndex < 0) return;
			MarketItem item = grid.Rows[e.RowIndex].Tag as MarketItem;
			if (item == null) return;
			e.PaintBackground(e.ClipBounds, true);
			List<decimal?> history = item.History;
			int count = 0;
			decimal min = default(decimal);
			decimal max = default(decimal);
			// Minimum and maximum are taken over non-null points only; null entries are gaps in
			// the history.
			foreach (decimal? value in history)
			{
				if (value.HasValue)
				{
					if (count == 0)
					{
						min = (max = value.Value);
					}
					else
					{
						min = Math.Min(min, value.Value);
						max = Math.Max(max, value.Value);
					}
					count++;
				}
			}
			// A line needs two points, so fewer than two entries, or fewer than two known values,
			// draws a grey dash instead.
			if (history.Count < 2 || count < 2)
			{
				TextRenderer.DrawText(e.Graphics, "—", Font, e.CellBounds, Color.Gray, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
				e.Handled = true;
				return;
			}
			// A flat series would divide by zero below. For example, all values equal 5 gives min
			// 5 and max 6, so every point sits on the bottom edge.
			if (max == min) max += 1m;
			// The chart is inset 6 px left and right and 10 px top and bottom inside the cell.
			Rectangle area = Rectangle.Inflate(e.CellBounds, -6, -10);
			GraphicsState state = e.Graphics.Save();
			e.Graphics.SetClip(e.CellBounds);
			e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
			// Green when Change is zero, positive or unknown; red when it is negative.
			using (Pen pen = new Pen((item.Change ?? 0m) >= 0m ? Color.FromArgb(113, 194, 142) : Color.FromArgb(222, 125, 112), 1.6f))
			{
				PointF? previous = null;
				for (int i = 0; i < history.Count; i++)
				{
					if (!history[i].HasValue)
					{
						// A null entry breaks the line, so the points on either side of it are not
						// joined.
						previous = null;
						continue;
					}
					// x spreads the indexes evenly over the width. With 5 entries and width 100, i
					// = 2 lands 50 px in. y scales (value - min)/(max - min) from the bottom up:
					// with min 2 and max 6, the value 4 sits halfway up.
					PointF point = new PointF((float)area.Left + (float)(i * area.Width) / (float)(history.Count - 1), (float)area.Bottom - (float)((history[i].Value - min) / (max - min)) * (float)area.Height);
					if (previous.HasValue) e.Graphics.DrawLine(pen, previous.Value, point);
					previous = point;
				}
			}
			e.Graphics.Restore(state);
			e.Handled = true;
		}

		private string CurrentCurrencyCode()
		{
			// Falls back to "currency" when no category is selected.
			if (categories.SelectedIndex >= 0) return MarketData.Categories[categoryOffset + categories.SelectedIndex][2];
			return "currency";
		}

		public void RunItemGroupTest()
		{
			// The first three items from the item-category fixture are added to the currency
			// fixture with their images removed, so one book holds rows from both groups.
			PriceBook book = MarketData.ParseCategoryOverview(File.ReadAllText("price-fixture.json"), "Fixture", MarketData.Categories[0]);
			PriceBook itemBook = MarketData.ParseItemOverview(File.ReadAllText("items-fixture.json"), "Fixture", MarketData.Categories[14]);
			foreach (MarketItem item in itemBook.Items.Take(3))
			{
				item.Image = null;
				book.Items.Add(item);
			}
			ApplyPriceList(book);
			marketGroup.SelectedIndex = 1;
			// Expected results of the item group: 7 categories, only the three added items
			// visible, column 7 hidden, and "unique-weapons" as the current code.
			if (categories.Items.Count != 7 || grid.Rows.GetRowCount(DataGridViewElementStates.Visible) != 3 || grid.Columns[7].Visible || CurrentCurrencyCode() != "unique-weapons") throw new Exception("Item group");
			categories.SelectedIndex = 1;
			if (grid.Rows.GetRowCount(DataGridViewElementStates.Visible) != 0) throw new Exception("Item category isolation");
			marketGroup.SelectedIndex = 0;
			if (categories.Items.Count != 14 || !grid.Columns[7].Visible || CurrentCurrencyCode() != "currency") throw new Exception("Currency group");
		}

		public void RunMarketGridTest()
		{
			PriceBook book = MarketData.ParseCategoryOverview(File.ReadAllText("price-fixture.json"), "Fixture", MarketData.Categories[0]);
			ApplyPriceList(book);
			// The grid must have 9 columns and the fixture at least 40 rows.
			if (grid.Columns.Count != 9 || grid.Rows.Count < 40) throw new Exception("Market grid");
			categories.SelectedIndex = 1;
			if (grid.Rows.GetRowCount(DataGridViewElementStates.Visible) != 0) throw new Exception("Category filter");
			categories.SelectedIndex = 0;
			search.Text = "Divine";
			if (grid.Rows.GetRowCount(DataGridViewElementStates.Visible) != 1) throw new Exception("Search");
			search.Text = "";
			PerformLayout();
			Application.DoEvents();
			// Pumps the message loop for up to 10 seconds while images are pending, then saves a
			// snapshot of the whole form.
			Stopwatch stopwatch = Stopwatch.StartNew();
			while (pendingImages.Count > 0 && stopwatch.ElapsedMilliseconds < 10000)
			{
				Application.DoEvents();
				Thread.Sleep(20);
			}
			using (Bitmap bitmap = new Bitmap(Width, Height))
			{
				DrawToBitmap(bitmap, new Rectangle(Point.Empty, Size));
				bitmap.Save("preview.png");
			}
		}

		/// <summary>
		/// Returns null when the template has no slot entry at this cell, which marks a free slot.
		/// Returns "unquoted:" plus the entry name when no book is loaded or no quote matches.
		/// Otherwise it returns the quote's Key, for example "Currency:mirror" for Category
		/// "Currency" and Id "mirror".
		/// </summary>
		private string FindQuoteForSlot(string templateName, Rectangle cell)
		{
			SlotMap.SlotEntry entry = SlotMap.Find(templateName, cell);
			if (entry == null) return null;
			if (prices == null) return "unquoted:" + entry.Name;
			// A quote matches on exact name plus its variant matching the slot's variant. A slot
			// variant of "Normal" also accepts a quote with no variant.
			MarketItem quote = prices.Items.Find((MarketItem item) => item.Name == entry.Name && (StashText.MatchesSearch(item.Variant ?? "", entry.variant ?? "") || (entry.variant == "Normal" && string.IsNullOrEmpty(item.Variant))));
			if (quote != null)
			{
				return quote.Key;
			}
			return "unquoted:" + entry.Name;
		}

		public void VerifySlotMap()
		{
			List<SlotMap.SlotEntry> slots = SlotMap.LoadSlots();
			HashSet<string> keys = new HashSet<string>();
			foreach (SlotMap.SlotEntry slot in slots)
			{
				Rectangle cell = new Rectangle(slot.Cell[0], slot.Cell[1], slot.Cell[2], slot.Cell[3]);
				// Each slot's cell must be one of the matcher's interiors for its template, and
				// each template and cell pair may appear only once.
				if (!matcher.GetInteriors(slot.template).Contains(cell) || !keys.Add(FormatLayoutKey(slot.template, cell))) throw new Exception("Invalid slot map");
			}
			if (slots.Count < 470 || !slots.Exists(IsMirrorOfKalandra) || !slots.Exists(IsPerfectRegalOrb)) throw new Exception("Incomplete slot map");
			PriceBook savedPrices = prices;
			try
			{
				// A one-item book replaces the real one for the binding checks below and is
				// restored in the finally block.
				prices = new PriceBook();
				prices.Items.Add(new MarketItem
				{
					Id = "mirror",
					Name = "Mirror of Kalandra",
					Category = "Currency",
					Value = 100m
				});
				Rectangle mirrorCell = matcher.GetInteriors("template-07")[51];
				if (FindQuoteForSlot("template-07", mirrorCell) != "Currency:mirror") throw new Exception("Mirror binding");
				// Interior 36 of template-07 must be a free slot and interior 50 an unquoted one;
				// neither may be bound to the mirror quote.
				if (FindQuoteForSlot("template-07", matcher.GetInteriors("template-07")[36]) != null) throw new Exception("Free slot bound");
				if (!FindQuoteForSlot("template-07", matcher.GetInteriors("template-07")[50]).StartsWith("unquoted:")) throw new Exception("Unquoted slot guessed");
			}
			finally
			{
				prices = savedPrices;
			}
		}

		public void RunBindingTest()
		{
			// Every field replaced below is saved here and restored in the finally block, even
			// when a check throws.
			PriceBook savedPrices = prices;
			LayoutMatch savedLayout = activeLayout;
			Bitmap savedFrame = referenceFrame;
			List<ItemReading> savedReadings = slotReadings;
			string savedValuation = valuation;
			try
			{
				VerifySlotMap();
				MarketData.VerifyDisplayFormatting();
				prices = new PriceBook
				{
					League = "Fixture"
				};
				prices.Items.Add(new MarketItem
				{
					Id = "test",
					Name = "Test",
					Category = "Currency",
					Value = 1m
				});
				valuation = "Exalted";
				activeLayout = new LayoutMatch
				{
					Name = "template-07"
				};
				referenceFrame = new Bitmap(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates", "template-07.png"));
				// The fake reading sits on the template's first interior and points at the
				// "Currency:test" quote added above.
				Rectangle cell = matcher.GetInteriors("template-07")[0];
				slotReadings = new List<ItemReading>
				{
					new ItemReading
					{
						SourceCell = cell,
						Count = 1374L,
						ItemKey = "Currency:test"
					}
				};
				using (Bitmap preview = RenderTemplatePreview())
				{
					int drawn = 0;
					for (int y = 0; y < preview.Height; y++)
					{
						for (int x = 0; x < preview.Width; x++)
						{
							if (preview.GetPixel(x, y).A != 0)
							{
								drawn++;
								// Every non-transparent pixel must lie within 18 px beyond the
								// cell's sides and between 25 px above and 2 px below its bottom
								// edge; anything else fails the check.
								if (y < cell.Bottom - 25 || y > cell.Bottom + 2 || x < cell.Left - 18 || x > cell.Right + 18) throw new Exception("Slot frame remains");
							}
						}
					}
					if (drawn < 10) throw new Exception("Slot price missing");
					preview.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "price-guide-test.png"));
				}
				RunRitualRewardTest();
			}
			finally
			{
				// The test bitmap is disposed only if it replaced the saved frame, so the caller's
				// frame is never disposed here.
				if (referenceFrame != savedFrame)
				{
					referenceFrame?.Dispose();
				}
				prices = savedPrices;
				activeLayout = savedLayout;
				referenceFrame = savedFrame;
				slotReadings = savedReadings;
				valuation = savedValuation;
			}
		}

		/// <summary>
		/// Expects the book, layout and readings set up by RunBindingTest, which also restores them
		/// afterwards; only Localizer.Code is restored here.
		/// </summary>
		private void RunRitualRewardTest()
		{
			string savedCode = Localizer.Code;
			Rectangle art = new Rectangle(16, 20, 53, 53);
			MarketItem ordinary = new MarketItem
			{
				Id = "ordinary",
				Name = "Fixture",
				Category = "UniqueArmours",
				BaseType = "Cap",
				Value = 1m
			};
			MarketItem mastered = new MarketItem
			{
				Id = "mastered",
				Name = "Fixture",
				Category = "UniqueArmours",
				BaseType = "Runemastered Cap",
				Value = 9m
			};
			MarketItem forged = new MarketItem
			{
				Id = "forged",
				Name = "Fixture",
				Category = "UniqueArmours",
				BaseType = "Runeforged Cap",
				Value = 8m
			};
			List<MarketItem> quotes = new List<MarketItem>
			{
				mastered,
				forged
			};
			// With only Runemastered and Runeforged base types present, a name lookup must find
			// nothing; once the ordinary base is added it must return that one.
			if (PriceLookup.FindItemByName(quotes, "Fixture", "UniqueArmours", null) != null) throw new Exception("Ritual accepted an upgraded quote");
			quotes.Add(ordinary);
			if (PriceLookup.FindItemByName(quotes, "Fixture", "UniqueArmours", null) != ordinary) throw new Exception("Ritual missed the ordinary quote");
			ordinary.Image = (forged.Image = (mastered.Image = "/fixture.png"));
			// With matching artwork, the tiered lookup prefers the ordinary quote, then
			// Runeforged, then Runemastered. Artwork that differs must return null.
			if (PriceLookup.FindTieredItem(quotes, "Fixture", "UniqueArmours", "/fixture.png", null) != ordinary) throw new Exception("Ritual fallback replaced the ordinary quote");
			quotes.Remove(ordinary);
			if (PriceLookup.FindTieredItem(quotes, "Fixture", "UniqueArmours", "/fixture.png", null) != forged) throw new Exception("Ritual missed the Runeforged quote");
			quotes.Remove(forged);
			if (PriceLookup.FindTieredItem(quotes, "Fixture", "UniqueArmours", "/fixture.png", null) != mastered || PriceLookup.FindTieredItem(quotes, "Fixture", "UniqueArmours", "/another.png", null) != null) throw new Exception("Ritual fallback did not enforce artwork identity");
			activeLayout = new LayoutMatch
			{
				Name = "ritual-rewards"
			};
			ItemReading reading = new ItemReading
			{
				SourceCell = art,
				Count = 1L,
				RecognizedWithoutQuote = true
			};
			slotReadings = new List<ItemReading>
			{
				reading
			};
			// Draws the art rectangle on a black 96 by 64 frame, or leaves the frame black for
			// null. Version 0 keeps ProcessRitualFrame from skipping the frame as already
			// observed.
			Action<Color?> render = delegate(Color? value)
			{
				using (Bitmap bitmap = new Bitmap(96, 64))
				{
					using (Graphics graphics = Graphics.FromImage(bitmap))
					{
						graphics.Clear(Color.Black);
						if (value.HasValue)
						{
							using (Brush brush = new SolidBrush(value.Value))
							{
								graphics.FillRectangle(brush, art);
							}
						}
					}
					ProcessRitualFrame(new Bitmap(bitmap), 0L);
				}
			};
			try
			{
				foreach (string item in StashText.Codes)
				{
					Localizer.Code = item;
					render(Color.LightGreen);
				}
				// The readings are then varied one at a time: no count, a reading that is not
				// recognised, a priced Runeforged quote with Chaos and Divine rates, a currency
				// quote, and counts of 60 and 90.
				reading.Count = null;
				render(null);
				reading.Count = 1L;
				reading.RecognizedWithoutQuote = false;
				render(null);
				prices.Items.Add(forged);
				reading.ItemKey = forged.Key;
				reading.Status = "Unique: Fixture";
				prices.Prices["Chaos Orb"] = 1m;
				prices.Prices["Divine Orb"] = 2m;
				render(Color.FromArgb(255, 125, 125));
				reading.ItemKey = "Currency:test";
				render(Color.White);
				reading.Count = 60L;
				render(Color.Red);
				reading.Count = 90L;
				render(Color.Red);
			}
			finally
			{
				Localizer.Code = savedCode;
			}
		}

		private Image GetCurrencyIcon(string name)
		{
			// Only non-null icons are cached, so a name with no icon is looked up again on each
			// call. A lookup that throws yields null and is not cached.
			if (currencyIcons.TryGetValue(name, out var icon))
			{
				return icon;
			}
			try
			{
				icon = CurrencyCatalogue.GetIcon(name);
				if (icon != null) currencyIcons[name] = icon;
				return icon;
			}
			catch
			{
				return null;
			}
		}

		private void PaintCurrencyOverlays()
		{
			foreach (DataGridViewRow row in grid.Rows)
			{
				// Only the Divine, Chaos and Exalted Orb rows in the Currency category request
				// their images here.
				if (row.Tag is MarketItem { Category: "Currency" } item && (item.Name == "Divine Orb" || item.Name == "Chaos Orb" || item.Name == "Exalted Orb")) RequestRowImage(row, item);
			}
		}

		public string IntegratedRitualTooltipLanguage => ritualTooltipLanguage;

		private void LoadRitualSettings()
		{
			ritualGameOptions = OverlaySettings.LoadUserSettings();
			try
			{
				// The stored tag is kept only if it normalises to a tag with a culture name. File
				// access errors leave the current language unchanged.
				if (File.Exists(RitualTooltipLanguagePath))
				{
					string tag = OverlaySettings.NormalizeLanguageTag(File.ReadAllText(RitualTooltipLanguagePath));
					if (OverlaySettings.ToCultureName(tag) != null) ritualTooltipLanguage = tag;
				}
			}
			catch (IOException)
			{
			}
			catch (UnauthorizedAccessException)
			{
			}
		}

		public void SetTooltipLanguage(string tag)
		{
			// Ignored while closing, when the tag is unchanged, or when it is neither "auto" nor a
			// tag with a culture name. In test mode the choice is applied but not written to disk.
			if (!closing && !(tag == ritualTooltipLanguage) && (tag == "auto" || !(OverlaySettings.ToCultureName(tag) == null)))
			{
				if (!testMode)
				{
					Directory.CreateDirectory(Path.GetDirectoryName(RitualTooltipLanguagePath));
					File.WriteAllText(RitualTooltipLanguagePath, tag);
				}
				ritualTooltipLanguage = tag;
				ritualGameOptions = OverlaySettings.LoadUserSettings();
				ResetRitualTooltipState();
				ResetStashTooltip();
			}
		}

		private void ResetRitualTooltipState()
		{
			ritualTooltipCell = Rectangle.Empty;
			retryRitualTooltipUtc = DateTime.MinValue;
			ritualTooltipAttempts = 0;
		}

		/// <summary>
		/// Besides resetting the retry state, this disposes the captured header and cell bitmaps
		/// and drops the last snapshot.
		/// </summary>
		private void ClearRitualTooltipCache()
		{
			ResetRitualTooltipState();
			lastRitualTooltip = null;
			lastRitualTooltipHeader?.Dispose();
			lastRitualTooltipCell?.Dispose();
			lastRitualTooltipHeader = null;
			lastRitualTooltipCell = null;
		}

		private Rectangle GetHoveredRitualCell()
		{
			if (activeLayout == null || activeLayout.Name != "ritual-rewards" || trackingFrame == null) return Rectangle.Empty;
			Point point = Cursor.Position;
			point.Offset(-gameBounds.X, -gameBounds.Y);
			Rectangle area = activeLayout.Area;
			if (!area.Contains(point)) return Rectangle.Empty;
			// The area is split into a 12 by 10 grid with integer division. With area X 100 and
			// width 600, a cursor at x 350 gives (250 * 12) / 600 = column 5.
			int column = (point.X - area.X) * 12 / area.Width;
			int row = (point.Y - area.Y) * 10 / area.Height;
			return OmenScanner.GridCellBounds(column, row);
		}

		private void CaptureRitualTooltip(ItemSnapshot snapshot, Bitmap frame)
		{
			lastRitualTooltipHeader?.Dispose();
			lastRitualTooltipCell?.Dispose();
			// Clones are taken in 32bpp ARGB, so the saved images do not depend on the frame after
			// it is disposed. The header is skipped when its rectangle is empty.
			lastRitualTooltipHeader = frame == null || snapshot.Header.IsEmpty ? null : frame.Clone(snapshot.Header, PixelFormat.Format32bppArgb);
			lastRitualTooltipCell = frame == null ? null : frame.Clone(snapshot.Cell, PixelFormat.Format32bppArgb);
			lastRitualTooltip = snapshot;
		}

		public void SaveRitualDiagnostics()
		{
			if (closing || testMode || activeLayout == null || activeLayout.Name != "ritual-rewards") return;
			try
			{
				string path = Path.Combine(Path.GetDirectoryName(RitualTooltipLanguagePath), "Diagnostics");
				Directory.CreateDirectory(path);
				// The file base name carries a UTC timestamp to the millisecond, so repeated saves
				// write separate sets of files.
				string text = Path.Combine(path, "ritual-tooltip-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff"));
				lastRitualTooltipHeader?.Save(text + "-header.png", ImageFormat.Png);
				lastRitualTooltipCell?.Save(text + "-cell.png", ImageFormat.Png);
				// The book is read once into a local, so the League and Loaded values in the
				// record come from the same object.
				PriceBook prices = this.prices;
				File.WriteAllText(text + ".json", new JavaScriptSerializer().Serialize(new
				{
					Utc = DateTime.UtcNow,
					League = prices?.League,
					PricesLoaded = prices?.Loaded.ToUniversalTime(),
					ReadingTooltip = lastRitualTooltip,
					Slots = slotReadings.Select(CreateSlotRecord).ToArray()
				}));
			}
			catch (IOException)
			{
			}
			catch (UnauthorizedAccessException)
			{
			}
		}

		private void ResetRitualCancellation()
		{
			// The old source is cancelled before it is replaced, so work holding its token sees
			// the cancellation.
			ritualCancellation.Cancel();
			ritualCancellation.Dispose();
			ritualCancellation = new CancellationTokenSource();
		}

		private void StartRitualReader()
		{
			// Starts at most one background creation, and only while neither the task nor the
			// reader exists.
			if (ritualReaderTask == null && ritualReader == null)
			{
				ritualReaderTask = Task.Run<OmenScanner>(CreateMarketStore);
			}
		}

		private void ResetRitualSession()
		{
			ritualRetainedPrices.Clear();
			ResetRitualCancellation();
			ClearRitualTooltipCache();
			ritualScene = null;
			ritualPendingScene = null;
			ritualSettled = false;
			ritualSuccessfulReads = 0;
			ritualObservedVersion = 0L;
			// Raising the revision makes TrackRitualFrame report false for any caller holding the
			// old revision.
			ritualRevision++;
		}

		private void ClearSlotReadings()
		{
			slotReadings.Clear();
			countStabilizer.Reset();
			uniqueHits.Clear();
			if (templatePreview != null)
			{
				using Bitmap bitmap = new Bitmap(638, 532);
				templatePreview.ReplaceImage(bitmap);
			}
			overlay.Hide();
			if (totalHud != null)
			{
				totalHud.Hide();
			}
			totalHudKey = null;
		}

		private void ProcessRitualFrame(Bitmap frame, long version)
		{
			// A nonzero version that was already processed is skipped unless a changed scene is
			// waiting to be confirmed. Version 0 is never skipped here.
			if (version != 0L && version == ritualObservedVersion && ritualPendingScene == null)
			{
				return;
			}
			// Frames are ignored while the cursor is over a tracked cell.
			if (IsCursorOverTrackedCell())
			{
				return;
			}
			ritualObservedVersion = version;
			BoardSnapshot scene = new BoardSnapshot(frame, activeLayout.Area, ritualLocator.IsRedVariant(frame, activeLayout.Area));
			if (ritualScene == null)
			{
				ScanStashSlots(frame);
				ritualScene = scene;
				ritualRevision++;
			}
			else if (ritualScene.Differs(scene))
			{
				if (ritualPendingScene == null || ritualPendingScene.Differs(scene))
				{
					ritualPendingScene = scene;
					return;
				}
				ritualRetainedPrices.Clear();
				// Readings are carried over only when either scene is deferring, and only for
				// cells that lie inside both scenes.
				if (ritualScene.Deferring || scene.Deferring)
				{
					ritualRetainedPrices.AddRange(slotReadings.Where((ItemReading slot) => ritualScene.Contains(slot.SourceCell) && scene.Contains(slot.SourceCell)));
				}
				ScanStashSlots(frame);
				ritualScene = scene;
				ritualPendingScene = null;
				ritualRevision++;
				ritualSettled = false;
				ritualSuccessfulReads = 0;
				ResetRitualCancellation();
				ClearRitualTooltipCache();
				if (ritualRetainedPrices.Count == 0)
				{
					ClearSlotReadings();
				}
				else
				{
					slotReadings = new List<ItemReading>(ritualRetainedPrices);
					countStabilizer.Reset();
					uniqueHits.Clear();
					RefreshTemplatePreview();
				}
			}
			else
			{
				// The board matches the accepted scene again, so any half-confirmed change is
				// dropped.
				ritualPendingScene = null;
			}
		}

		private void ScanStashSlots(Bitmap frame)
		{
			Rectangle area = activeLayout.Area;
			// The panel is scanned only when the layout area lies entirely inside the frame.
			if (new Rectangle(Point.Empty, frame.Size).Contains(area))
			{
				stashSlots.SetPanel(new PixelBuffer(frame, area), area);
			}
		}

		private bool ScanStashSlotsIfVisible(Bitmap frame)
		{
			Rectangle area = activeLayout.Area;
			// Returns true only when the panel already matches this area, the area lies inside the
			// frame, and the panel signature is found.
			if (stashSlots.MatchesPanel(area) && new Rectangle(Point.Empty, frame.Size).Contains(area))
			{
				return stashSlots.HasPanelSignature(new PixelBuffer(frame, area), area);
			}
			return false;
		}

		private static void MergeSlotReadings(List<ItemReading> readings, List<ItemReading> retained)
		{
			foreach (ItemReading old in retained)
			{
				// A retained reading is added back only when no fresh reading covers the same
				// cell, so fresh readings win.
				if (!readings.Any((ItemReading slot) => slot.SourceCell == old.SourceCell))
				{
					readings.RemoveAll((ItemReading slot) => slot.SourceCell == old.SourceCell);
					readings.Add(old);
				}
			}
			// Indexes are then renumbered from 1 in list order, for example three readings get 1,
			// 2 and 3.
			for (int i = 0; i < readings.Count; i++)
			{
				readings[i].Index = i + 1;
			}
		}

		private bool RitualNeedsReading => !ritualSettled;

		private void RecordSuccessfulRitualRead()
		{
			// Two successful reads settle the scene; RitualNeedsReading stays false until
			// ResetRitualSession or a scene change clears the flag.
			if (++ritualSuccessfulReads >= 2)
			{
				ritualSettled = true;
			}
		}

		private void ClearRitualOverlays()
		{
			// Prices read under the old book are not carried into the next ritual scene.
			ritualRetainedPrices.Clear();
			ClearRitualTooltipCache();
		}

		private void ApplyRitualReadings()
		{
			if (activeLayout != null && activeLayout.Name == "ritual-rewards")
			{
				// Runs only on the ritual layout and uses the loaded book's items, so prices must
				// be set.
				OmenScanner.ApplyMarketMatches(slotReadings, prices.Items);
			}
		}

		private bool TrackRitualFrame(int revision)
		{
			if (closing || !ritualTracking || activeLayout == null || activeLayout.Name != "ritual-rewards")
			{
				return false;
			}
			Rectangle bounds;
			long num;
			using (Bitmap bitmap = CaptureGameFrameWithVersion(out bounds, out num, 0))
			{
				if (bitmap == null)
				{
					return false;
				}
				LayoutMatch m = LocateRitualItems(bitmap);
				// A capture that is not accepted, or whose game bounds have moved, resets the
				// watchers and reports failure.
				if (!m.Accepted || bounds != gameBounds)
				{
					ResetWatchers();
					return false;
				}
				ApplyCapture(bitmap, bounds, m, num);
			}
			// Success also requires that no scene change occurred during the capture, that none is
			// pending, and that the cursor is not over a tracked cell.
			if (revision == ritualRevision && ritualPendingScene == null)
			{
				return !IsCursorOverTrackedCell();
			}
			return false;
		}

		private bool TrackingEnabled
		{
			get
			{
				// With the stash scanner enabled tracking is always on; otherwise it follows
				// ritual tracking.
				if (!StashScannerEnabled)
				{
					return ritualTracking;
				}
				return true;
			}
		}

		public bool IntegratedRitual => ritualTracking;
	}
}
