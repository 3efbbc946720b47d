/*
 * Downloads market overviews and parses them into PriceBooks valued in exalted orbs.
 * LoadMarketAsync parses the currency overview first and starts a transmutation lookup alongside
 * it. It then fetches the remaining categories at most three at a time, rescaling each part with
 * the currency book's rates through ApplySharedRates before appending its items and errors.
 * Category and item overviews have different JSON shapes and separate parsers. Omen quotes loaded
 * on their own are folded in later through PriceCalculations or MergeSnapshots.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing;
using System.Web.Script.Serialization;

namespace App.Vision
{
    internal static partial class MarketData
    {
        public static string BuildCategoryUrl(string lg, string cat) { return "https://poe.ninja/poe2/api/economy/exchange/current/overview?league=" + Uri.EscapeDataString(lg) + "&type=" + Uri.EscapeDataString(cat); }

        /// <summary>
        /// cat is a Categories row. The result is the book ParseCurrencyOverview builds from the
        /// same JSON, so it already carries that book's prices and currency names, and this method
        /// only adds items to it.
        /// </summary>
        public static PriceBook ParseCategoryOverview(string json, string lg, string[] cat)
        {
            var items = ParseCurrencyOverview(json, lg);
            var o = ParseJson(json); var core = AsMap(o["core"]); var rates=AsMap(core["rates"]);
            // Factor from one primary-currency unit to exalted. There is no fallback for a missing
            // rate here, because the ParseCurrencyOverview call above has already thrown in that
            // case.
            decimal toEx = (string)core["primary"]=="exalted" ? 1m : ToDecimal(rates["exalted"]);
            var meta = new Dictionary<string, Dictionary<string,object>>();
            // Metadata is keyed by id, and the loop below skips any line whose id has no entry.
            foreach (var x in AsSequence(o["items"])) { var a = AsMap(x); meta[(string)a["id"]] = a; }
            foreach (var l in AsSequence(o["lines"])) { var a = AsMap(l); string id = (string)a["id"]; if (!meta.TryGetValue(id, out var m)) continue;
                var it = new MarketItem { Id=id, Name=(string)m["name"], Category=cat[1], Slug=cat[2], Image=m.ContainsKey("image")?(string)m["image"]:null };
                // primaryValue is in primary-currency units: 0.5 with a primary worth 726 exalted
                // gives 363.
                if (a.TryGetValue("primaryValue", out object pv) && pv != null) { it.PrimaryValue = ToDecimal(pv); it.Value = ToDecimal(pv) * toEx; }
                // For the currency category, the price from ParseCurrencyOverview replaces the
                // line value, so rate-derived prices take precedence here too.
                if (cat[1] == "Currency" && items.Prices.ContainsKey(it.Name)) it.Value = items.Prices[it.Name];
                if (a.TryGetValue("volumePrimaryValue", out pv) && pv != null) it.Volume = ToDecimal(pv) * toEx;
                if (a.TryGetValue("sparkline", out pv) && pv != null) { var sp = AsMap(pv); if (sp.TryGetValue("totalChange", out object tc) && tc != null) it.Change = ToDecimal(tc); if (sp.TryGetValue("data", out object points) && points != null) foreach (var p in AsSequence(points)) it.History.Add(p == null ? (decimal?)null : ToDecimal(p)); }
                // The most traded currency id is swapped for its core item name without " Orb", or
                // kept as is when no core item matches. The rate is formatted in the current
                // culture.
                if (a.TryGetValue("maxVolumeCurrency", out object mc) && a.TryGetValue("maxVolumeRate", out object mr) && mr != null) { string unit=(string)mc; foreach (var x in AsSequence(core["items"])) { var u=AsMap(x); if ((string)u["id"]==unit) { unit=((string)u["name"]).Replace(" Orb",""); break; } } it.PopularCurrency=unit; it.PopularRate=ToDecimal(mr); it.Popular="1 "+unit+" = "+ToDecimal(mr).ToString("0.####", CultureInfo.CurrentCulture)+" шт."; }
                items.Items.Add(it); }
            // Core currencies that no line covered are still listed when they have a price. They
            // get Value but no PrimaryValue, so ApplySharedRates leaves them unchanged.
            if (cat[1] == "Currency") foreach (var x in AsSequence(core["items"])) { var a = AsMap(x); string id=(string)a["id"], n=(string)a["name"];
                    if (!items.Items.Exists(y => y.Id == id) && items.Prices.ContainsKey(n))
                        items.Items.Add(new MarketItem { Id=id, Name=n, Category=cat[1], Slug=cat[2], Image=a.ContainsKey("image")?(string)a["image"]:null, Value=items.Prices[n] }); }
            return items;
        }

        /// <summary>
        /// Receives the API type (cat[1]). It is true for the rows from UniqueWeapons onward.
        /// </summary>
        public static bool IsUniqueCategory(string slug) { return slug.StartsWith("Unique", StringComparison.Ordinal); }
        public static string BuildItemOverviewUrl(string lg, string t) { return "https://poe.ninja/poe2/api/economy/stash/current/item/overview?league=" + Uri.EscapeDataString(lg) + "&type=" + Uri.EscapeDataString(t); }
        /// <summary>
        /// Item overview lines carry their own name, icon, listingCount and sparkLine fields, so no
        /// separate metadata lookup is done.
        /// </summary>
        public static PriceBook ParseItemOverview(string json, string lg, string[] cat)
        {
            var o = ParseJson(json); var core = AsMap(o["core"]);
            // Throws when the exalted factor is missing, since every item value here is multiplied
            // by it.
            var rates=AsMap(core["rates"]); decimal toEx=(string)core["primary"]=="exalted"?1m:(rates.ContainsKey("exalted")?ToDecimal(rates["exalted"]):0m); if (toEx<=0) throw new Exception("Missing exalted conversion");
            var s = new PriceBook { League = lg, Loaded = DateTime.Now };
            // PrimaryName is the name of the core item whose id, compared as text, equals the
            // primary id.
            foreach (var x in AsSequence(core["items"])) { var a = AsMap(x); if (System.Convert.ToString(a["id"])==System.Convert.ToString(core["primary"])) s.PrimaryName=System.Convert.ToString(a["name"]); }
            if (s.PrimaryName==null) throw new Exception("Missing item primary currency");
            // A true corrupted flag appends "Corrupted" to Variant, after a comma when a variant
            // is already present.
            foreach (var l in AsSequence(o["lines"])) { var a = AsMap(l); string name = System.Convert.ToString(a["name"]); var it = new MarketItem { Id = System.Convert.ToString(a["id"], CultureInfo.InvariantCulture), Name = name, Category = cat[1], Slug = cat[2] }; if (a.TryGetValue("baseType", out object o1)) it.BaseType = System.Convert.ToString(o1); if (a.TryGetValue("variant", out o1)) it.Variant = System.Convert.ToString(o1); if (a.TryGetValue("corrupted", out o1) && o1!=null && System.Convert.ToBoolean(o1)) it.Variant=(string.IsNullOrEmpty(it.Variant)?"":it.Variant+", ")+"Corrupted";
                    if (a.TryGetValue("icon", out o1)) it.Image = System.Convert.ToString(o1); if (a.TryGetValue("listingCount", out o1) && o1 != null) it.Listings = System.Convert.ToInt32(o1);
                    // A negative primaryValue is ignored, leaving both PrimaryValue and Value
                    // unset.
                    if (a.TryGetValue("primaryValue", out o1) && o1 != null && ToDecimal(o1)>=0) { it.PrimaryValue=ToDecimal(o1); it.Value=ToDecimal(o1)*toEx; } if (a.TryGetValue("sparkLine", out o1) && o1 != null) { var sp = AsMap(o1); if (sp.TryGetValue("totalChange", out object tc) && tc != null) it.Change = ToDecimal(tc); if (sp.TryGetValue("data", out object points) && points != null) foreach (var p in AsSequence(points)) it.History.Add(p == null ? (decimal?)null : ToDecimal(p)); }
                    s.Items.Add(it); } return s;
        }
        public static void VerifyItemOverview(string movedItemFixture)
        {
            // Categories[CurrencyCategoryCount] is the first unique-item row, so the item parser
            // is exercised with a matching category.
            var s = ParseItemOverview(movedItemFixture, "Fixture", Categories[CurrencyCategoryCount]);
            if (s.Items.Count != 148 || s.Items[0].Name != "Winter's Bite" || s.Items[0].Listings != 1 || s.Items[0].History.Count != 7 || s.Items[147].Value != 0.99981m || s.Items[147].BaseType != "Runeforged Wooden Club") throw new Exception("Item overview parsing");
        }

        internal static async Task<PriceBook> LoadRitualOmensAsync(League league)
        {
            var cat = Categories.First(IsRitualCategory);
            // This request has its own 8 second limit, shorter than the client's general timeout.
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8)))
            using (var response = await Client.GetAsync(BuildCategoryUrl(league.Name, cat[1]), timeout.Token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var ritual = ParseCategoryOverview(json, league.Name, cat);
                // A response with no priced omen counts as a failure, so callers never merge an
                // empty quote.
                if (!ritual.Items.Any(IsRankedMarketItem)) throw new InvalidOperationException("Missing Ritual omen quotes");
                return ritual;
            }
        }

        internal static PriceBook MergeSnapshots(PriceBook target, PriceBook quote)
        {
            // A null book or a league mismatch returns target unchanged.
            if (target == null || quote == null || target.League != quote.League) return target;
            // Omen items come from the quote, rescaled with target's rates, and every other item
            // is kept from target.
            var shown = PriceCalculations(target, quote).Items.Where(IsMarketRankCategory); var retained = target.Items.Where(IsNonMarketRankCategory);
            // The new book shares target's Prices and Errors objects instead of copying them.
            return new PriceBook { League = target.League, Loaded = target.Loaded, Prices = target.Prices, PrimaryName = target.PrimaryName,
                SecondaryName = target.SecondaryName, Errors = target.Errors, Items = retained.Concat(shown).ToList() };
        }

        static PriceBook PriceCalculations(PriceBook target, PriceBook quote)
        {
            // Items are cloned so rescaling leaves the quote untouched. League is taken from quote
            // so that ApplySharedRates checks it against target, and it throws when target has no
            // rate for quote's primary currency.
            var result = new PriceBook { League = quote.League, PrimaryName = quote.PrimaryName }; result.Items=quote.Items.Select(CloneMarketEstimate).ToList(); ApplySharedRates(target, result); return result;
        }

        public static async Task<PriceBook> LoadMarketAsync(League league, PriceBook ritualPart = null, bool independentRitual = false)
        {
            string json = await Client.GetStringAsync(BuildCurrencyOverviewUrl(league.Name));
            var s = ParseCategoryOverview(json, league.Name, Categories[0]);
            // Not awaited yet, so the lookup overlaps the category fetches. Its transmutation
            // check runs synchronously during this call and therefore sees only currency items.
            var quote = FetchTransmutationQuote(s);
            using (var gate = new SemaphoreSlim(3))
            {
                var jobs = new List<Task<PriceBook>>();
                // With independentRitual the Ritual row is skipped here, and ritualPart, if given,
                // is added after rescaling.
                for (int i = 1; i < Categories.Length; i++) if (!independentRitual || Categories[i][1] != "Ritual") jobs.Add(FetchCategory(league, Categories[i], gate));
                // A failed category comes back as an empty book, so ApplySharedRates returns early
                // and only its error label is appended.
                foreach (var r in await Task.WhenAll(jobs)) { ApplySharedRates(s, r); s.Items.AddRange(r.Items); s.Errors.AddRange(r.Errors); }
            }
            if (independentRitual && ritualPart != null) s.Items.AddRange(PriceCalculations(s, ritualPart).Items);
            var estimate = await quote;
            if (estimate != null) { var existing = s.Items.Find(x => x.Category == "Currency" && x.Name == estimate.Name);
                // The estimate overrides an existing currency line, which is then marked as
                // estimated, or is added as a new item. Its price is also written into Prices.
                if (existing == null) s.Items.Add(estimate); else { existing.Value = estimate.Value; existing.EstimatedPrice = true; } s.Prices[estimate.Name] = estimate.Value.Value; }
            return s;
        }

        static async Task<MarketItem> FetchTransmutationQuote(PriceBook snapshot)
        {
            // No outside quote is fetched when the currency overview already has a priced
            // transmutation.
            if (snapshot.Items.Exists(IsVisibleTransmutation)) return null;
            string ApiId = "transmute";
            string url = "https://api.poe2scout.com/poe2/Leagues/" + Uri.EscapeDataString(snapshot.League) + "/Currencies/" + ApiId;
            using (var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(5))) {
                // Network, timeout, argument, state and overflow failures all yield null, so the
                // market load carries on without an estimate.
                try { using (var response = await Client.GetAsync(url, cancellation.Token).ConfigureAwait(false)) {
                    if (!response.IsSuccessStatusCode) return null;
                    string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return ParseTransmuteItem(json, DateTimeOffset.UtcNow); } }
                catch (HttpRequestException) { return null; } catch (OperationCanceledException) { return null; } catch (ArgumentException) { return null; } catch (InvalidOperationException) { return null; } catch (OverflowException) { return null; }
            }
        }

        internal static MarketItem ParseTransmuteItem(string json, DateTimeOffset now)
        {
            var root = ParseJson(json); if (root == null) return null;
            // The response must name transmutation by both id and text, have a positive current
            // price and contain a log list.
            if (!root.TryGetValue("ApiId", out object apiId) || !Equals(apiId, TransmutationId)
                || !root.TryGetValue("Text", out object text) || !Equals(text, TransmutationName)
                || !root.TryGetValue("CurrentPrice", out object currentObject) || !TryParseQuoteNumber(currentObject, out decimal current) || current <= 0
                || !root.TryGetValue("PriceLogs", out object logsObject) || !(logsObject is System.Collections.IEnumerable)) return null;
            var newest = DateTimeOffset.MinValue; decimal price = 0;
            // Keeps the latest log that is not in the future and has a positive price and
            // quantity. Older or equal times are skipped, so the result does not depend on order
            // and ties keep the first log.
            foreach (var item in AsSequence(logsObject)) { var log = item as Dictionary<string,object>; DateTimeOffset time;
                if (log == null || !log.TryGetValue("Time", out object timeObject) || !DateTimeOffset.TryParse(timeObject as string, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out time) || time <= newest || time > now
                    || !log.TryGetValue("Price", out object priceObject) || !TryParseQuoteNumber(priceObject, out decimal candidate) || candidate <= 0
                    || !log.TryGetValue("Quantity", out object quantityObject) || !TryParseQuoteNumber(quantityObject, out decimal quantity) || quantity <= 0) continue;
                newest=time; price=candidate; }
            // Accepted only if that log is at most 24 hours old and matches CurrentPrice; with no
            // valid log, newest stays at MinValue and fails the age test. Logs two hours old at 3
            // and one hour old at 2 give price 2, so CurrentPrice must be 2.
            if (now - newest > TimeSpan.FromHours(24) || price != current) return null;
            var icon = root.TryGetValue("IconUrl", out object icons) ? icons as string : null;
            return new MarketItem { Id = TransmutationId, Name = TransmutationName, Category = "Currency",
                Slug = "currency", Image = icon, Value = current, EstimatedPrice = true };
        }

        /// <summary>
        /// Converting to invariant text first lets numeric and string values parse alike. Float
        /// style allows a sign, a decimal point and an exponent, but not thousands separators.
        /// </summary>
        static bool TryParseQuoteNumber(object value, out decimal number) { return decimal.TryParse(System.Convert.ToString(value, CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out number); }

        static async Task<PriceBook> FetchCategory(League league, string[] cat, SemaphoreSlim gate)
        {
            // Takes one of the gate's slots. The finally block frees it even when the fetch
            // throws.
            await gate.WaitAsync();
            // Any failure is swallowed and becomes a book holding only the row's display label in
            // Errors.
            try { string url = IsUniqueCategory(cat[1]) ? BuildItemOverviewUrl(league.Name, cat[1]) : BuildCategoryUrl(league.Name, cat[1]);
                string j = await Client.GetStringAsync(url);
                string data=j; return IsUniqueCategory(cat[1]) ? ParseItemOverview(data, league.Name, cat) : ParseCategoryOverview(data, league.Name, cat); }
            catch { return new PriceBook { Errors = { cat[0] } }; }
            finally { gate.Release(); }
        }

        public static async Task<byte[]> DownloadImageAsync(string image)
        {
            // Site-relative paths are resolved against the image CDN before the host check.
            if (image.StartsWith("/")) image = "https://web.poecdn.com" + image;
            Uri uri;
            // Only absolute https links on the two listed hosts are fetched; anything else throws.
            if (!Uri.TryCreate(image, UriKind.Absolute, out uri) || uri.Scheme != "https" || (uri.Host != "web.poecdn.com" && uri.Host != "poe.ninja")) throw new Exception("Image host");
            return await Client.GetByteArrayAsync(uri);
        }

        public static void VerifyMarketMetadata(string movedFixture)
        {
            var s = ParseCategoryOverview(movedFixture, "Fixture", Categories[0]);
            var alchemy = s.Items.Find(IsAlchemy);
            if (alchemy == null || alchemy.History.Count != 7 || alchemy.Change != 61.50m || alchemy.Volume != 51785.58m || alchemy.Popular == null || string.IsNullOrEmpty(alchemy.Image) || !s.Items.Exists(IsDivine)) throw new Exception("Market metadata");
        }

        internal static void ApplySharedRates(PriceBook shared, PriceBook part)
        {
            // Empty parts, including failed-category books with no league, return before the
            // league check.
            if (part.Items.Count == 0) return;
            if (shared.League != part.League) throw new InvalidOperationException("Mismatched price league");
            decimal rate;
            // rate is the exalted price of the part's primary currency, taken from the shared
            // book.
            if (part.PrimaryName == null || !shared.Prices.TryGetValue(part.PrimaryName, out rate) || rate <= 0) throw new InvalidOperationException("Missing shared currency rate");
            // 0.5 in a primary worth 100 exalted becomes 50. Items without a PrimaryValue keep
            // their existing Value.
            foreach (var item in part.Items) if (item.PrimaryValue.HasValue) item.Value = item.PrimaryValue.Value * rate;
        }
    }
}
