/*
 * Runs the overlay's periodic and hover-driven work on the form's thread. A timer tick saves state
 * when no leagues are known and refreshes prices otherwise, and the timer is restarted afterwards.
 * Startup reads the on/off flag files and starts that cycle, and ApplyModeAsync applies and saves
 * a mode, league and watch choice. Two hover readers run tooltip recognition in the background,
 * then drop the result if the capture generation, layout, price snapshot or hovered reading
 * changed during the await. Shared fields such as requestVersion, captureGeneration, prices and
 * countBusy tie these steps together.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Widgets;
using App.Vision;
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using Microsoft.Web.WebView2.Core;
namespace Automation
{
	internal partial class OverlayForm : Form
	{
		/// <summary>
		/// The timer is stopped before any await so a slow save or refresh cannot overlap another
		/// tick, and the finally block calls ScheduleRefresh whether the work succeeds or throws.
		/// </summary>
		private async void OnTimerTickAsync(object sender, EventArgs e)
		{
			if (loading || closing)
			{
				return;
			}
			integratedRefresh.Stop();
			try
			{
				// With no leagues loaded yet, the tick saves state and notifies listeners instead
				// of refreshing prices.
				if (leagues.Count == 0)
				{
					await SaveStateAsync();
					if (!closing && IntegratedSettingsChanged != null)
					{
						IntegratedSettingsChanged();
					}
				}
				else
				{
					await RefreshAsync(false);
				}
			}
			finally
			{
				ScheduleRefresh();
			}
		}

		private async void ReloadPrices()
		{
			if (!closing)
			{
				await RefreshAsync(false);
			}
		}

		/// <summary>
		/// Fetches ritual omen prices at most once per OmenRefreshInterval for a league; switching
		/// to another league calls SetOmenRefresh first.
		/// </summary>
		private async Task LoadLeagueAsync(League selected, int version)
		{
			if (omenRefreshLeague != selected.Name)
			{
				SetOmenRefresh(selected.Name, null);
			}
			var utcNow = DateTime.UtcNow;
			if (utcNow >= nextOmenRefreshUtc)
			{
				// The next due time is set before the await, so a failed fetch still waits a full
				// interval and a second call during the fetch does not start another.
				nextOmenRefreshUtc = utcNow + OmenRefreshInterval;
				try
				{
					var market = await MarketData.LoadRitualOmensAsync(selected);
					// The result is used only if it is still current: the form is not closing,
					// requestVersion still matches the version passed in, and the selected league
					// is the market's league.
					if (!closing && requestVersion == version && league != null && league.Name == market.League)
					{
						ritualMarketPart = market;
						// Prices are merged only when they belong to the same league; the omen
						// part is kept in ritualMarketPart either way.
						if (prices != null && prices.League == market.League)
						{
							OnPricesLoaded(MarketData.MergeSnapshots(prices, market));
						}
						if (!testMode)
						{
							await Task.Run(delegate
							{
								priceCache.Save(market, true);
							});
						}
					}
				}
				catch (Exception ex)
				{
					ToolLog.LogError("ritual.omen-market", ex, new object[]
					{
						"league",
						selected.Name
					});
				}
			}
		}

		/// <summary>
		/// Runs once: integratedStarted is set before any await, so repeated calls return early. In
		/// test mode no files are read and no refresh is scheduled, but listeners are still
		/// notified.
		/// </summary>
		private async Task StartIntegratedAsync()
		{
			if (integratedStarted || closing)
			{
				return;
			}
			integratedStarted = true;
			if (!testMode)
			{
				LoadRitualTracking();
				LoadExpeditionAutoState();
				LoadTabletSetting();
				try
				{
					// Background profit counts as on only if the file exists and holds "on"; a
					// read error keeps the current value.
					backgroundProfit = File.Exists(BackgroundProfitPath) && File.ReadAllText(BackgroundProfitPath).Trim() == "on";
				}
				catch
				{
				}
				try
				{
					// Unlike background profit, automatic watching is on when the file is missing.
					watch.Checked = !File.Exists(AutoPath) || File.ReadAllText(AutoPath).Trim() == "on";
				}
				catch
				{
				}
				UpdateWatcherState();
				if (IntegratedSettingsChanged != null)
				{
					IntegratedSettingsChanged();
				}
				await SaveStateAsync();
				ScheduleRefresh();
			}
			if (!closing && IntegratedSettingsChanged != null)
			{
				IntegratedSettingsChanged();
			}
		}

		private void LoadTabletSetting()
		{
			// A missing file keeps tablets on, the field's default. A read error keeps the current
			// value.
			try
			{
				tabletTracking = !File.Exists(TabletAutoPath) || File.ReadAllText(TabletAutoPath).Trim() == "on";
			}
			catch
			{
			}
			// The timer follows the flag even when reading the file failed.
			tabletTimer.Enabled = tabletTracking;
		}

		internal async Task ApplyModeAsync(bool automatic, string leagueName, string mode, bool countInBackground)
		{
			if (!closing)
			{
				// Only these four names are accepted, compared case-sensitively; anything else
				// throws before any state changes.
				if (!(Enumerable.Contains(new string[4] { "Divine", "Exalted", "Chaos", "Adaptive" }, mode)))
				{
					throw new ArgumentException("Invalid valuation mode");
				}
				if (valuation != mode || IntegratedLeagueName != leagueName)
				{
					BumpExpeditionGeneration();
				}
				// watchChanged is taken before the assignment, and UpdateWatcherState is called
				// directly only when the checked value stays the same.
				bool watchChanged = watch.Checked != automatic;
				backgroundProfit = countInBackground;
				watch.Checked = automatic;
				if (!watchChanged)
				{
					UpdateWatcherState();
				}
				valuation = mode;
				League chosen = leagues.Find((League candidate) => candidate.Name == leagueName);
				// A league name not found in leagues leaves the current league unchanged and
				// leagueChanged false.
				bool leagueChanged = chosen != null && (league == null || chosen.Name != league.Name);
				if (leagueChanged)
				{
					league = chosen;
					savedIntegratedLeague = chosen.Name;
					// Bumping requestVersion makes loads started with the old version, such as
					// LoadLeagueAsync, drop their results.
					requestVersion++;
					ResetPrices();
				}
				UpdateTotals();
				RefreshTemplatePreview();
				RefreshOverview();
				if (activeLayout != null && IsLayoutTracked(activeLayout.Name))
				{
					UpdateSlotTotals();
				}
				if (!testMode)
				{
					// A failed write shows SaveFailed, but the in-memory changes above stay
					// applied.
					try
					{
						Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
						File.WriteAllText(AutoPath, automatic ? "on" : "off");
						File.WriteAllText(BackgroundProfitPath, backgroundProfit ? "on" : "off");
						File.WriteAllLines(SettingsPath, new[]
						{
							IntegratedLeagueName,
							valuation
						});
					}
					catch
					{
						SetPriceStatus("SaveFailed", new object[0]);
					}
				}
				if (leagueChanged)
				{
					// While loading, the refresh is deferred through integratedRefreshPending
					// instead of running now.
					if (loading)
					{
						integratedRefreshPending = true;
					}
					else
					{
						await RefreshAsync(false);
					}
				}
			}
		}

		/// <summary>
		/// Returns true while the hovered cell is waiting for or getting a read, and false when
		/// nothing is hovered or both attempts are used. For example, a cell first seen at 0 ms is
		/// only recorded; attempt 1 runs at 120 ms, attempt 2 at 470 ms, and later calls return
		/// false.
		/// </summary>
		private async Task<bool> PollStashTooltipAsync(Bitmap sourceFrame)
		{
			Rectangle cell;
			ItemReading reading;
			if (!TryFindHoveredCell(out cell, out reading))
			{
				ResetStashTooltip();
				return false;
			}
			string layoutName = activeLayout.Name;
			PriceBook snapshot = prices;
			if (stashTooltipTemplate != layoutName || stashTooltipCell != cell || !object.ReferenceEquals(stashTooltipMarket, snapshot))
			{
				ResetStashTooltip();
				stashTooltipTemplate = layoutName;
				stashTooltipCell = cell;
				stashTooltipMarket = snapshot;
				retryStashTooltipUtc = DateTime.UtcNow.AddMilliseconds(120.0);
				return true;
			}
			if (DateTime.UtcNow < retryStashTooltipUtc)
			{
				return true;
			}
			if (stashTooltipAttempts >= 2)
			{
				return false;
			}
			retryStashTooltipUtc = DateTime.UtcNow.AddMilliseconds(350.0);
			stashTooltipAttempts++;
			int generation = captureGeneration;
			IntPtr windowHandle = GetForegroundWindow();
			// User settings are loaded once and cached in ritualGameOptions; "auto" takes the
			// language from them.
			OverlaySettings options = ritualGameOptions ?? (ritualGameOptions = OverlaySettings.LoadUserSettings());
			string language = ((!(ritualTooltipLanguage == "auto")) ? ritualTooltipLanguage : options.Language);
			LayoutMatch layout = activeLayout;
			// The cell is in reference-frame coordinates and is scaled to the layout area. The UI
			// scale is the ratio of heights, e.g. a 1440 high area over a 1080 reference gives
			// about 1.33.
			Rectangle actual = global::Widgets.DigitReader.ScaleRegion(cell, referenceFrame.Size, layout.Area);
			double gameUiScale = (double)layout.Area.Height / (double)referenceFrame.Height;
			countBusy = true;
			try
			{
				try
				{
					// The background recognizer works on its own copy of the frame, which is
					// disposed when the block ends.
					using (Bitmap frame = new Bitmap(sourceFrame))
					{
						ItemSnapshot attempt = await Task.Run(async delegate
						{
							if (ritualTooltipReader == null)
							{
								ritualTooltipReader = new TooltipResolver(AppDomain.CurrentDomain.BaseDirectory);
							}
							return await ritualTooltipReader.RecognizeAsync(frame, actual, options.PopupScale, language, snapshot.Items, null, gameUiScale);
						});
						// After the await, the result is dropped (still returning true) if the
						// form is closing, a newer capture ran, the layout area or foreground
						// window changed, prices were replaced, or the reading is gone.
						if (closing || generation != captureGeneration || activeLayout == null || activeLayout.Area != layout.Area || GetForegroundWindow() != windowHandle || !object.ReferenceEquals(snapshot, prices) || !slotReadings.Contains(reading))
						{
							return true;
						}
						Rectangle currentCell;
						ItemReading currentReading;
						// The cell must still be hovered and map to the same reading object.
						if (!TryFindHoveredCell(out currentCell, out currentReading) || currentCell != cell || !object.ReferenceEquals(currentReading, reading))
						{
							return true;
						}
						attempt.Cell = actual;
						attempt.League = snapshot.League;
						attempt.PriceLoadedUtc = snapshot.Loaded.ToUniversalTime();
						attempt.Quantity = reading.Count;
						if (attempt.QuoteKey != null)
						{
							// First assumes the returned key is among the snapshot items given to
							// the recognizer.
							MarketItem item = snapshot.Items.First((MarketItem quote) => quote.Key == attempt.QuoteKey);
							// A unique item whose count was not read is counted as one.
							if (!reading.Count.HasValue && MarketData.IsUniqueCategory(item.Category))
							{
								reading.Count = 1L;
							}
							reading.ItemKey = attempt.QuoteKey;
							reading.RecognizedWithoutQuote = false;
							reading.Status = (MarketData.IsUniqueCategory(item.Category) ? "Unique: " : "Tooltip: ") + attempt.Name + " / tooltip";
							hoverTooltipBindings[FormatLayoutKey(layout.Name, cell)] = attempt.QuoteKey;
							ToolLog.LogPipeline("tooltip.resolved", new object[]
							{
								"tab",
								layout.Name,
								"cell",
								actual,
								"name",
								attempt.Name,
								"quote",
								attempt.QuoteKey,
								"attempts",
								stashTooltipAttempts,
								"state",
								attempt.State
							});
							if (IsLayoutTracked(layout.Name))
							{
								UpdateSlotTotals();
							}
							RefreshTemplatePreview();
						}
						else
						{
							// Unresolved reads are logged with throttling, keyed by tab and cell
							// position.
							ToolLog.LogThrottled("tooltip.unresolved", "tooltip-" + layout.Name + "-" + actual.X + "-" + actual.Y, 4000, new object[]
							{
								"tab",
								layout.Name,
								"cell",
								actual,
								"attempts",
								stashTooltipAttempts,
								"state",
								attempt.State,
								"lines",
								(attempt.Lines == null || attempt.Lines.Length == 0) ? "-" : string.Join("|", attempt.Lines.Take(3)),
								"header",
								attempt.Header.IsEmpty ? "-" : (attempt.Header.X + "," + attempt.Header.Y + "x" + attempt.Header.Width + "x" + attempt.Header.Height)
							});
						}
						CacheStashTooltip(attempt, frame);
					}
				}
				catch (Exception ex)
				{
					ToolLog.LogError("tooltip.read", ex, new object[]
					{
						"tab",
						layout.Name,
						"cell",
						actual,
						"attempt",
						stashTooltipAttempts
					});
					// A failed read is cached as a snapshot whose state names the exception type,
					// but only while the capture generation is unchanged.
					if (!closing && generation == captureGeneration)
					{
						CacheStashTooltip(new ItemSnapshot
						{
							Language = language,
							Cell = actual,
							CapturedUtc = DateTime.UtcNow,
							State = "tooltip_read_failed: " + ex.GetType().Name
						}, null);
					}
				}
			}
			finally
			{
				countBusy = false;
			}
			return true;
		}

		/// <summary>
		/// The ritual counterpart of PollStashTooltipAsync: at most two reads per hovered cell, and
		/// a resolved tooltip binds the cell's reward to its quote.
		/// </summary>
		private async Task ScanRitualTooltipAsync()
		{
			Rectangle cell = GetHoveredRitualCell();
			ItemReading reading = slotReadings.FirstOrDefault(item => item.SourceCell == cell);
			PriceBook snapshot = prices;
			if (cell.IsEmpty || reading == null || snapshot == null)
			{
				ResetRitualTooltipState();
				return;
			}
			if (ritualTooltipCell != cell || !object.ReferenceEquals(ritualTooltipMarket, snapshot))
			{
				ResetRitualTooltipState();
				ritualTooltipCell = cell;
				ritualTooltipMarket = snapshot;
				retryRitualTooltipUtc = DateTime.UtcNow.AddMilliseconds(120.0);
				return;
			}
			// Unlike the stash reader, both waiting and exhaustion return silently.
			if (DateTime.UtcNow < retryRitualTooltipUtc || ritualTooltipAttempts >= 2)
			{
				return;
			}
			retryRitualTooltipUtc = DateTime.UtcNow.AddMilliseconds(350.0);
			ritualTooltipAttempts++;
			int generation = captureGeneration;
			OverlaySettings options = ritualGameOptions ?? (ritualGameOptions = OverlaySettings.LoadUserSettings());
			string language = ritualTooltipLanguage != "auto" ? ritualTooltipLanguage : options.Language;
			LayoutMatch layout = activeLayout;
			Rectangle actual = global::Widgets.DigitReader.ScaleRegion(cell, referenceFrame.Size, layout.Area);
			double gameUiScale = (double)layout.Area.Height / (double)referenceFrame.Height;
			countBusy = true;
			try
			{
				// This copies trackingFrame, and the reader is created on the calling thread
				// before Task.Run.
				using (Bitmap frame = new Bitmap(trackingFrame))
				{
					if (ritualTooltipReader == null)
					{
						ritualTooltipReader = new TooltipResolver(AppDomain.CurrentDomain.BaseDirectory);
					}
					ItemSnapshot attempt = await Task.Run(() => ritualTooltipReader.RecognizeAsync(frame, actual, options.PopupScale, language, snapshot.Items, null, gameUiScale));
					// The foreground window is not checked here, but the hovered ritual cell is
					// read again.
					if (closing || generation != captureGeneration || activeLayout == null || activeLayout.Area != layout.Area || !object.ReferenceEquals(snapshot, prices) || !slotReadings.Contains(reading) || GetHoveredRitualCell() != cell)
					{
						return;
					}
					attempt.Cell = actual;
					attempt.League = snapshot.League;
					attempt.PriceLoadedUtc = snapshot.Loaded.ToUniversalTime();
					attempt.Quantity = reading.Count;
					if (attempt.QuoteKey != null)
					{
						reading.RitualTooltipKey = attempt.QuoteKey;
						ApplyRitualReadings();
						UpdateSlotTotals();
						RefreshTemplatePreview();
					}
					// The tooltip is captured whether or not a quote was found; exceptions below
					// are only logged.
					CaptureRitualTooltip(attempt, frame);
				}
			}
			catch (Exception ex)
			{
				ToolLog.LogError("ritual.tooltip", ex, new object[] { "cell", actual, "attempt", ritualTooltipAttempts });
			}
			finally
			{
				countBusy = false;
			}
		}

		private sealed class ItemKeyFilter
		{
			public MarketItem item;

			/// <summary>
			/// Matches readings bound to this item's key whose count was not read.
			/// </summary>
			internal bool MatchesItemWithoutCount(ItemReading reading)
			{
				return reading.ItemKey == item.Key && !reading.Count.HasValue;
			}
		}

		private sealed class BindingTemplateScope
		{
			public string template;
			public OverlayForm Owner;
		}

		private sealed class DialogScope
		{
			public Form dialog;
		}

		private sealed class BindingsDialogHandlers
		{
			public DialogScope dialogState;
			public BindingTemplateScope templateState;
			public DataGridView table;
			public CheckBox ids;

			/// <summary>
			/// Rows with an empty or null quote cell remove their binding, since Convert.ToString
			/// returns an empty string for null. Other rows set the binding under the layout and
			/// cell key. The full dictionary is then written as JSON, and the dialog closes with OK
			/// only if the write succeeds. On failure a message box is shown, but the in-memory
			/// bindings are already changed.
			/// </summary>
			internal void SaveBindings()
			{
				table.EndEdit();
				foreach (DataGridViewRow item in (IEnumerable)table.Rows)
				{
					ItemReading k = (ItemReading)item.Tag;
					string text = Convert.ToString(item.Cells[3].Value);
					string key = FormatLayoutKey(templateState.template, k.SourceCell);
					if (text == "")
					{
						templateState.Owner.slotBindings.Remove(key);
					}
					else
					{
						templateState.Owner.slotBindings[key] = text;
					}
				}
				templateState.Owner.ResetStashReads();
				try
				{
					Directory.CreateDirectory(Path.GetDirectoryName(BindingsPath));
					File.WriteAllText(BindingsPath, new JavaScriptSerializer().Serialize(templateState.Owner.slotBindings));
					dialogState.dialog.DialogResult = DialogResult.OK;
				}
				catch (Exception ex)
				{
					MessageBox.Show(dialogState.dialog, ex.Message, "Не удалось сохранить");
				}
			}

			internal void OnShowSlotIdsChanged(object sender, EventArgs e)
			{
				templateState.Owner.showSlotIds = ids.Checked;
			}
		}

		private sealed class SlotSelectionFilter
		{
			public BindingsDialogHandlers bindingsDialog;
			public DialogScope dialogState;
			public BindingTemplateScope templateState;
			public string selected;

			internal bool MatchesSelectedKey(CategoryOption option)
			{
				return option.Key == selected;
			}
		}

		private sealed class SourceCellFilter
		{
			public Rectangle source;

			/// <summary>
			/// Matches a non-empty, unbound reading at this cell whose count is unknown or nonzero.
			/// </summary>
			internal bool MatchesSourceCell(ItemReading reading)
			{
				return reading.SourceCell == source && !reading.Empty && (reading.Count != 0L || !reading.Count.HasValue) && string.IsNullOrEmpty(reading.ItemKey);
			}
		}
	}
}
