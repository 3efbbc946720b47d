/*
 * Holds MarketData's shared pieces: the category table, a single HTTP client for every request,
 * and JSON helpers that expose parsed objects as dictionaries and sequences. It loads the league
 * list and builds the base currency PriceBook, whose exalted prices the other parsers and
 * ApplySharedRates rely on. Convert renders an amount in a chosen currency, and
 * VerifyPriceConversions checks parsing, conversion, URL escaping and league mapping, throwing on
 * the first mismatch.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace App.Vision
{
    internal static partial class MarketData
    {
        /// <summary>
        /// Number of leading Categories rows that are not unique-item categories; row 14 is the
        /// first unique one.
        /// </summary>
        public const int CurrencyCategoryCount = 14;
        private const string TransmutationName = "Orb of Transmutation";
        private const string TransmutationId = "transmute";

        /// <summary>
        /// Each row holds a display label, the API type sent in the overview request, and a slug.
        /// Row 0 must stay Currency, because LoadMarketAsync parses it first and uses its rates for
        /// every other row.
        /// </summary>
        public static readonly string[][] Categories = new string[][] {
            new string[]{"Валюта","Currency","currency"}, new string[]{"Фрагменты","Fragments","fragments"},
            new string[]{"Кости Бездны","Abyss","abyssal-bones"}, new string[]{"Неогранённые камни","UncutGems","uncut-gems"},
            new string[]{"Камни происхождения","LineageSupportGems","lineage-support-gems"}, new string[]{"Ядра душ","SoulCores","soul-cores"},
            new string[]{"Эссенции","Essences","essences"}, new string[]{"Идолы","Idols","idols"}, new string[]{"Руны","Runes","runes"},
            new string[]{"Знамения","Ritual","omens"}, new string[]{"Экспедиция","Expedition","expedition"}, new string[]{"Жидкие эмоции","Delirium","liquid-emotions"},
            new string[]{"Катализаторы","Breach","breach-catalyst"}, new string[]{"Веризий","Verisium","verisium"},
            new string[]{"Уникальное оружие","UniqueWeapons","unique-weapons"}, new string[]{"Уникальная броня","UniqueArmours","unique-armours"},
            new string[]{"Уникальные аксессуары","UniqueAccessories","unique-accessories"}, new string[]{"Уникальные флаконы","UniqueFlasks","unique-flasks"},
            new string[]{"Уникальные обереги","UniqueCharms","unique-charms"}, new string[]{"Уникальные самоцветы","UniqueJewels","unique-jewels"},
            new string[]{"Уникальные реликвии","UniqueSanctumRelics","unique-relics"}
        };

        static bool IsRitualCategory(string[] cat)
        {
            return cat[1] == "Ritual";
        }

        /// <summary>
        /// A ranked omen also needs a positive value, whereas IsMarketRankCategory tests only the
        /// name.
        /// </summary>
        static bool IsRankedMarketItem(MarketItem item)
        {
            return SqliteArtStore.IsOmenName(item.Name, item.Category) && item.Value.GetValueOrDefault() > 0;
        }

        static bool IsMarketRankCategory(MarketItem item)
        {
            return SqliteArtStore.IsOmenName(item.Name, item.Category);
        }

        static bool IsNonMarketRankCategory(MarketItem item)
        {
            return !SqliteArtStore.IsOmenName(item.Name, item.Category);
        }

        static MarketItem CloneMarketEstimate(MarketItem item)
        {
            return item.Clone();
        }

        /// <summary>
        /// Matches only a currency line that already has a positive price, so an unpriced line
        /// still triggers the outside lookup.
        /// </summary>
        static bool IsVisibleTransmutation(MarketItem item)
        {
            return item.Category == "Currency" && item.Name == TransmutationName && item.Value.GetValueOrDefault() > 0;
        }

        static bool IsAlchemy(MarketItem item)
        {
            return item.Id == "alch";
        }

        static bool IsDivine(MarketItem item)
        {
            return item.Id == "divine";
        }

        /// <summary>
        /// A single client for all requests, created when the class is first used.
        /// </summary>
        static readonly HttpClient Client = CreateClient();

        static HttpClient CreateClient()
        {
            // ServicePointManager.SecurityProtocol is process-wide, so this setting applies beyond
            // this client.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // The proxy is set only when HTTPS_PROXY parses as an absolute URI; otherwise the
            // handler keeps its default proxy behaviour.
            var h = new HttpClientHandler(); var proxy = Environment.GetEnvironmentVariable("HTTPS_PROXY"); Uri proxyUri;
            // User info is split at the first colon and unescaped, so "user:p%3Ass" gives user and
            // "p:ss". Without a colon the password is empty.
            if (!string.IsNullOrEmpty(proxy) && Uri.TryCreate(proxy, UriKind.Absolute, out proxyUri))
            { var wp = new WebProxy(proxyUri); if (!string.IsNullOrEmpty(proxyUri.UserInfo)) { var c = proxyUri.UserInfo.Split(new[] { ':' }, 2); wp.Credentials = new NetworkCredential(Uri.UnescapeDataString(c[0]), c.Length > 1 ? Uri.UnescapeDataString(c[1]) : ""); } h.Proxy = wp; h.UseProxy = true; }
            // This limit caps every request; the omen and transmutation lookups pass shorter
            // tokens of their own.
            var client = new HttpClient(h) { Timeout = TimeSpan.FromSeconds(25) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("PoEHubExperimental/0.18");
            return client;
        }

        /// <summary>
        /// These casts throw InvalidCastException when the JSON has a different shape, and callers
        /// let that propagate.
        /// </summary>
        static Dictionary<string,object> AsMap(object o) { return (Dictionary<string,object>)o; }
        static System.Collections.IEnumerable AsSequence(object o) { return (System.Collections.IEnumerable)o; }
        static Dictionary<string,object> ParseJson(string json)
        {
            // MaxJsonLength is raised to 16,000,000 characters so large overview responses
            // deserialize.
            return new JavaScriptSerializer { MaxJsonLength = 16000000 }.Deserialize<Dictionary<string,object>>(json);
        }
        /// <summary>
        /// Invariant culture makes JSON numbers convert the same under any system locale.
        /// </summary>
        static decimal ToDecimal(object o) { return System.Convert.ToDecimal(o, CultureInfo.InvariantCulture); }

        public static string BuildCurrencyOverviewUrl(string league)
        {
            return "https://poe.ninja/poe2/api/economy/exchange/current/overview?league=" + Uri.EscapeDataString(league) + "&type=Currency";
        }

        public static async Task<List<League>> GetLeaguesAsync()
        {
            string json = await Client.GetStringAsync("https://poe.ninja/poe2/api/data/index-state");
            return ParseLeagues(json);
        }

        public static List<League> ParseLeagues(string json)
        {
            var leagues = new List<League>();
            // Maps name, url and displayName for each economy league; a missing key throws.
            foreach (var o in AsSequence(ParseJson(json)["economyLeagues"])) { var a = AsMap(o);
                leagues.Add(new League { Name = (string)a["name"], Slug = (string)a["url"], Display = (string)a["displayName"] }); }
            if (leagues.Count == 0) throw new Exception("poe.ninja не вернул список лиг.");
            return leagues;
        }

        public static async Task<PriceBook> LoadPricesAsync(League league)
        {
            string json = await Client.GetStringAsync(BuildCurrencyOverviewUrl(league.Name));
            return ParseCurrencyOverview(json, league.Name);
        }

        public static PriceBook ParseCurrencyOverview(string json, string league)
        {
            var o = ParseJson(json);
            // primary is the id of the currency in which all line values are expressed.
            var core = AsMap(o["core"]); string primary = (string)core["primary"];
            var names = new Dictionary<string,string>();
            foreach (var i in AsSequence(o["items"])) { var item = AsMap(i); names[(string)item["id"]] = (string)item["name"]; }
            // Read second, core item names win over overview items with the same id.
            foreach (var i in AsSequence(core["items"])) { var item = AsMap(i); names[(string)item["id"]] = (string)item["name"]; }
            var rates = AsMap(core["rates"]);
            // toEx is the exalted price of one primary unit: 1 when the primary is exalted,
            // otherwise the exalted rate.
            decimal toEx = primary == "exalted" ? 1m : (rates.ContainsKey("exalted") ? ToDecimal(rates["exalted"]) : 0m);
            if (toEx <= 0) throw new Exception("Нет курса пересчёта в Exalted.");
            var snap = new PriceBook { League = league, Loaded = DateTime.Now };
            foreach (var l in AsSequence(o["lines"])) { var line = AsMap(l); string id = (string)line["id"];
                if (!names.TryGetValue(id, out string name)) continue;
                // Line prices are stored first, and only positive ones.
                if (line.TryGetValue("primaryValue", out object pv) && pv != null) { decimal ex = ToDecimal(pv) * toEx; if (ex > 0) snap.Prices[name] = ex; } }
            foreach (var kv in names) {
                // Core rates are units per primary, so the exalted price is toEx / r. With toEx
                // 726 and a chaos rate near 10.03 this gives the fixture's 72.38, and it
                // overwrites any line price for that name.
                if (kv.Key == primary) snap.Prices[kv.Value] = toEx;
                else if (rates.ContainsKey(kv.Key)) { decimal r = ToDecimal(rates[kv.Key]); if (r > 0) snap.Prices[kv.Value] = toEx / r; }
            }
            // Exalted is always 1, so the count check below needs at least one other price. A
            // primary or secondary id with no known name leaves the field null.
            snap.Prices["Exalted Orb"] = 1m; names.TryGetValue(primary, out snap.PrimaryName);
            if (core.TryGetValue("secondary", out object sid) && sid != null) names.TryGetValue((string)sid, out snap.SecondaryName);
            if (snap.Prices.Count < 2) throw new Exception("Недостаточно цен в ответе poe.ninja.");
            return snap;
        }

        public static string Convert(decimal ex, PriceBook book, string unit)
        {
            string cur = unit == "Divine" ? "Divine Orb" : unit == "Chaos" ? "Chaos Orb" : "Exalted Orb";
            // Same choice as TryConvertToCurrency: the dearer of the two named currencies only
            // when ex exceeds its price, otherwise the cheaper one.
            if (unit == "Adaptive") { decimal p=book.PrimaryName != null && book.Prices.TryGetValue(book.PrimaryName, out decimal pv) ? pv : 0, q=book.SecondaryName != null && book.Prices.TryGetValue(book.SecondaryName, out decimal qv) ? qv : 0;
                if (p>0 && q>0) { cur=p>=q?book.PrimaryName:book.SecondaryName; cur=ex > Math.Max(p,q) ? cur : (p>=q?book.SecondaryName:book.PrimaryName); } else if (p>0) cur=book.PrimaryName; }
            // A missing or non-positive rate returns the localized NoRate text naming the currency
            // instead of a number.
            decimal rate;
            if (cur == "Exalted Orb") rate = 1;
            else if (!book.Prices.TryGetValue(cur, out rate) || rate <= 0) return StashText.TranslateFormat("NoRate", new object[] { StashText.CurrencyDisplayName(cur) });
            // Shows up to four decimals in the app's display culture.
            return (ex / rate).ToString("0.####", StashText.Culture) + " " + StashText.CurrencyUnit(cur);
        }

        public static void VerifyPriceConversions(string movedFixture)
        {
            var book = ParseCurrencyOverview(movedFixture, "Fixture");
            if (book.League != "Fixture" || book.Prices["Exalted Orb"] != 1 || book.Prices["Divine Orb"] != 726
                || book.Prices["Chaos Orb"] != 72.382851445663010967098703888m
                || book.Prices["Orb of Alchemy"] != 5.240268m)
                throw new Exception("Price conversion");
            // 1452 is two divines at 726. In Adaptive mode it exceeds the dearer price and shows
            // in divines, while 726 does not exceed it and shows in chaos.
            if (!Convert(1452m, book, "Divine").StartsWith("2 ") || !Convert(1452m, book, "Adaptive").EndsWith(" " + StashText.CurrencyUnit("Divine Orb"))
                || !Convert(726m, book, "Adaptive").EndsWith(" " + StashText.CurrencyUnit("Chaos Orb")) || !Convert(book.Prices["Chaos Orb"], book, "Chaos").StartsWith("1 "))
                throw new Exception("Display currencies");
            if (!BuildCurrencyOverviewUrl("HC Forbidden Rites").Contains("league=HC%20Forbidden%20Rites")) throw new Exception("League URL");
            var leagues = ParseLeagues("{\"economyLeagues\":[{\"name\":\"HC Test\",\"url\":\"testhc\",\"displayName\":\"HC Test\"}]}");
            if (leagues[0].Name != "HC Test" || leagues[0].Slug != "testhc") throw new Exception("League mapping");
            // A divine primary with no exalted rate must throw from the missing-factor check.
            bool missingRate=false; try { ParseCurrencyOverview("{\"core\":{\"primary\":\"divine\",\"items\":[],\"rates\":{}},\"items\":[],\"lines\":[]}","No prices"); } catch { missingRate=true; }
            if (!missingRate) throw new Exception("Missing conversion accepted");
        }
    }
}
