/*
 * Loads market prices for the selected league in stages. It first reads the disk cache off the UI
 * thread, then loads the league, then downloads the market, shows the result and writes it back to
 * the cache. Each refresh takes a new requestVersion. After every await the work stops if the form
 * is closing or a newer run has bumped that counter, so a stale result never replaces a newer one.
 * The loading flag allows one refresh at a time, and the finally block re-enables the buttons,
 * reschedules and replays a reload requested meanwhile.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Vision;

namespace Automation
{
    internal partial class OverlayForm : Form
    {
        private async Task ImportAsync(string name, int version)
        {
            // The cache is read only in integrated, non-test mode; an empty name returns without
            // touching any state.
            if (!integrated || testMode || string.IsNullOrEmpty(name)) return;
            Tuple<PriceBook, PriceBook> read;
            try
            {
                // Both cache entries are read on a worker thread: the false entry is the snapshot
                // that may be shown, the true entry goes to SetOmenRefresh.
                read = await Task.Run(delegate { return Tuple.Create(priceCache.Load(name, false), priceCache.Load(name, true)); });
                // version is the requestVersion the caller captured; a mismatch means the league
                // changed or another refresh started during the read.
                if (closing || requestVersion != version) return;
                SetOmenRefresh(name, read.Item2);
                PriceBook snapshot = read.Item1;
                // The cached snapshot is applied only when nothing is shown, or when the shown
                // prices are for the same league and older, so the cache never replaces newer
                // prices or another league's prices.
                if (snapshot != null && (prices == null || (prices.League == name && prices.Loaded < snapshot.Loaded)))
                    OnPricesLoaded(MarketData.MergeSnapshots(snapshot, ritualMarketPart));
            }
            catch (Exception ex)
            {
                // Read failures are logged and swallowed, so the caller goes on to the network
                // load.
                ToolLog.LogError("market.cache.read", ex, "league", name);
            }
        }
        private async Task RefreshAsync(bool force)
        {
            if (league == null || loading || closing) return;
            loading = true;
            // Incrementing here invalidates any running import or refresh that captured an older
            // value.
            int generation = ++requestVersion;
            League selectedLeague = league;
            refreshButton.Enabled = false;
            settingsButton.Enabled = false;
            try
            {
                // On a league switch the old prices are cleared and the cache is tried, so
                // something can show before the download finishes.
                if (prices == null || prices.League != selectedLeague.Name)
                {
                    ResetPrices();
                    await ImportAsync(selectedLeague.Name, generation);
                }
                if (closing || generation != requestVersion) return;
                if (integrated && !testMode) await LoadLeagueAsync(selectedLeague, generation);
                if (closing || generation != requestVersion) return;
                // Without force, prices that are still fresh end the run here; the finally block
                // still reschedules.
                if (!force && SnapshotCache.IsFresh(prices, DateTime.UtcNow)) return;
                if (prices == null) SetPriceStatus("Loading");
                bool ritual = integrated && !testMode;
                PriceBook part = ritual ? ritualMarketPart : null;
                PriceBook snapshot = await MarketData.LoadMarketAsync(selectedLeague, part, ritual);
                // A snapshot whose league is no longer the selected one is dropped.
                if (closing || generation != requestVersion || league.Name != snapshot.League) return;
                // When no ritual part was available, ritual items already shown for this league
                // are carried into the new snapshot.
                if (ritual && part == null && prices != null && prices.League == selectedLeague.Name)
                    snapshot.Items.AddRange(prices.Items.FindAll(IsRitualItem));
                // A download with errors never replaces an error-free book for the same league.
                if (snapshot.Errors.Count != 0 && prices != null && prices.League == selectedLeague.Name && prices.Errors.Count == 0) return;
                OnPricesLoaded(snapshot);
                if (integrated && !testMode)
                {
                    try
                    {
                        await Task.Run(delegate { priceCache.Save(snapshot, false); });
                    }
                    catch (Exception ex)
                    {
                        ToolLog.LogError("market.cache.write", ex, "league", snapshot.League);
                    }
                }
            }
            catch
            {
                // Only the current run changes the status; prices for the same league stay
                // visible, while another league's prices are cleared.
                if (!closing && generation == requestVersion)
                {
                    if (prices == null || prices.League != selectedLeague.Name) ResetPrices();
                    SetPriceStatus("Unavailable");
                }
            }
            finally
            {
                loading = false;
                if (!closing)
                {
                    refreshButton.Enabled = true;
                    settingsButton.Enabled = true;
                    if (integrated)
                    {
                        ScheduleRefresh();
                        if (prices == null) SetPriceStatus("Unavailable");
                        else SetPriceStatus("Loaded", prices.League, prices.Loaded.ToString("HH:mm"));
                        // A reload requested while this run was busy is replayed once, now that
                        // loading is false.
                        if (integratedRefreshPending)
                        {
                            integratedRefreshPending = false;
                            ReloadPrices();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Yields root first, then each descendant depth-first in Controls order.
        /// </summary>
        private static IEnumerable<Control> WalkControls(Control root)
        {
            yield return root;
            foreach (Control child in root.Controls)
                foreach (Control descendant in WalkControls(child))
                    yield return descendant;
        }
    }
}
