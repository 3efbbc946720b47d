/*
 * Supplies the stash's translated texts. A JSON table maps each key to one string per language, in
 * the order of Codes, and is loaded once from an embedded resource or, if that is absent, from a
 * file under the application folder. Translate picks the entry for the current language code.
 * Helpers build on Translate to name currencies, format prices and exchange rates, and match
 * search text in any language. ValidateTranslations checks that every entry is complete and that
 * placeholders agree across languages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Automation;
using Widgets;

namespace App.Vision
{
    internal static class StashText
    {
        /// <summary>
        /// Position in this array is the position of each language's string in every translation
        /// entry.
        /// </summary>
        public static readonly string[] Codes = new[] { "ru", "en", "uk", "de", "fr", "es" };
        private static readonly Dictionary<string, string[]> strings = Load();
        private static Dictionary<string, string[]> Load()
        {
            var assembly = Assembly.GetExecutingAssembly();
            using (var resource = assembly.GetManifestResourceStream(assembly.GetName().Name + ".Stash.Translations.json"))
            {
                string text;
                if (resource != null) using (var reader = new StreamReader(resource)) text = reader.ReadToEnd();
                else text = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Stash", "StashTranslations.json"));
                return new JavaScriptSerializer().Deserialize<Dictionary<string, string[]>>(text);
            }
        }
        public static string Code { get { return Localizer.Code; } }
        /// <summary>
        /// Any code without its own case, including unknown ones, formats as en-US.
        /// </summary>
        public static CultureInfo Culture { get { return CultureInfo.GetCultureInfo(Code == "uk" ? "uk-UA" : Code == "de" ? "de-DE" : Code == "fr" ? "fr-FR" : Code == "es" ? "es-ES" : Code == "ru" ? "ru-RU" : "en-US"); } }
        public static string Translate(string key)
        {
            string[] value;
            if (!strings.TryGetValue(key, out value)) throw new InvalidOperationException("Missing stash translation: " + key);
            var index = Array.IndexOf(Codes, Code);
            // An unknown language code falls back to position 1, the "en" entry.
            return value[index < 0 ? 1 : index];
        }
        public static string TranslateFormat(string key, params object[] args) { return string.Format(Culture, Translate(key), args); }
        public static string TranslateCategory(string category) { return Translate("Cat." + category); }
        public static string CurrencyDisplayName(string canonical)
        {
            if (canonical == "Divine Orb") return Translate("DivineName");
            if (canonical == "Exalted Orb") return Translate("ExaltedName");
            if (canonical == "Chaos Orb") return Translate("ChaosName");
            // Only the three orbs above use the stash table; other names go to the shared
            // game-name localizer.
            return GameNameLocalizer.GetLocalizedName(canonical, Code);
        }
        public static string CurrencyUnit(string canonical)
        {
            if (canonical == "Divine Orb" || canonical == "Divine") return Translate("DivineUnit");
            if (canonical == "Exalted Orb" || canonical == "Exalted") return Translate("ExaltedUnit");
            if (canonical == "Chaos Orb" || canonical == "Chaos") return Translate("ChaosUnit");
            // Other names just lose " Orb": "Example Orb" becomes "Example".
            return canonical.Replace(" Orb", "");
        }
        public static string CurrencyCode(string canonical)
        {
            if (canonical == "Divine Orb") return Translate("DivineCode");
            if (canonical == "Chaos Orb") return Translate("ChaosCode");
            // Any currency other than the divine and chaos orbs gets the exalted code.
            return Translate("ExaltedCode");
        }
        public static string LocalizeCorrupted(string label) { return (label ?? "").Replace("Corrupted", Translate("Corrupted")); }
        public static string PriceText(MarketItem rate)
        {
            // Without a numeric rate, the raw popular text is shown, or a dash if that is null;
            // otherwise the rate is given up to four decimals in the current culture inside the
            // "Exchange" template.
            return !rate.PopularRate.HasValue ? rate.Popular ?? "—" : TranslateFormat("Exchange", CurrencyUnit(rate.PopularCurrency ?? ""), rate.PopularRate.Value.ToString("0.####", Culture));
        }
        public static bool MatchesSearch(string option, string query)
        {
            if (option.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 || GameNameLocalizer.HasNameContaining(option, query) || CatalogLookup.HasTranslation(option, query)) return true;
            var key = option == "Divine Orb" ? "DivineName" : option == "Exalted Orb" ? "ExaltedName" : option == "Chaos Orb" ? "ChaosName" : null;
            // For the three orbs with stash-table names, the query also matches their names in
            // every language, not just the current one.
            return key != null && strings[key].Any(value => value.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);
        }
        public static void ValidateTranslations()
        {
            foreach (var item in strings)
            {
                // The first language's placeholders are the reference. Every language must use the
                // same multiset of {n} tokens in any order, so "{1} of {0}" and "{0}: {1}" agree.
                if (item.Value.Length != Codes.Length || item.Value.Any(string.IsNullOrWhiteSpace)) throw new Exception("Incomplete translations: " + item.Key);
                var expected = Regex.Matches(item.Value[0], @"\{\d+\}").Cast<Match>().Select(m => m.Value).OrderBy(v => v).ToArray();
                foreach (var value in item.Value)
                {
                    var actual = Regex.Matches(value, @"\{\d+\}").Cast<Match>().Select(m => m.Value).OrderBy(v => v).ToArray();
                    if (!expected.SequenceEqual(actual)) throw new Exception("Translation placeholders: " + item.Key);
                }
            }
        }
    }
}
