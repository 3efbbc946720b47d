/*
 * Loads a JSON catalog from the application's base directory once, on first use, and turns it into
 * a map from code to a per-language name table. Translate and HasTranslation both read that shared
 * map. Translate returns the code itself when it finds no name for it, and HasTranslation searches
 * all of one code's names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Web.Script.Serialization;

namespace Widgets
{
	internal static class CatalogLookup
	{
		/// <summary>
		/// Entries that share a Key are merged, and for each tag a name is kept only when every
		/// entry carrying that tag gives the same value. For example, "de": "A" in one entry and
		/// "de": "B" in another leaves no "de" name. A missing file gives an empty map, so every
		/// lookup falls back.
		/// </summary>
		private static readonly Lazy<Dictionary<string, Dictionary<string, string>>> names = new Lazy<Dictionary<string, Dictionary<string, string>>>(() => {
			var map = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
			string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UniqueCatalog.json");
			if (!File.Exists(path)) return map;
			var root = new JavaScriptSerializer { MaxJsonLength = 8000000 }.Deserialize<CatalogFile>(File.ReadAllText(path));
			foreach (var item in root.items.GroupBy(x => x.Key)) {
				var dict = new Dictionary<string, string>();
				foreach (string tag in item.SelectMany(x => x.names.Keys).Distinct()) {
					var values = item.Where(x => x.names.ContainsKey(tag)).Select(x => x.names[tag]).Distinct().ToList();
					if (values.Count == 1) dict[tag] = values[0];
				}
				map[item.Key] = dict;
			}
			return map;
		});

		internal static string Translate(string code, string language)
		{
			Dictionary<string, string> dict;
			string value;
			// Falls back to the input code when either the code or the language is missing; for
			// example, an unknown code "x" returns "x".
			return names.Value.TryGetValue(code, out dict) && dict.TryGetValue(language, out value) ? value : code;
		}

		internal static bool HasTranslation(string code, string query)
		{
			Dictionary<string, string> dict;
			// Returns false for an unknown code; the substring test ignores case.
			return names.Value.TryGetValue(code, out dict) && dict.Values.Any(value => value.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);
		}

		private sealed class CatalogEntry
		{
			public string Key { get; set; }
			public Dictionary<string, string> names { get; set; }
		}

		private sealed class CatalogFile
		{
			public List<CatalogEntry> items { get; set; }
		}
	}
}
