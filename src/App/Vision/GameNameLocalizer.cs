using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace App.Vision;

/// <summary>
/// Game names by canonical (English) name and language code, read from GameNames.json beside the
/// program. A missing file, name or language gives the canonical name back.
/// </summary>
internal static class GameNameLocalizer
{
    static readonly Lazy<Dictionary<string, Dictionary<string, string>>> names = new Lazy<Dictionary<string, Dictionary<string, string>>>(() => {
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GameNames.json");
        var map = File.Exists(path) ? new JavaScriptSerializer().Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path)) : null;
        return new Dictionary<string, Dictionary<string, string>>(map ?? new Dictionary<string, Dictionary<string, string>>(), StringComparer.Ordinal);
    });

    internal static string GetLocalizedName(string canonical, string lang)
    {
        Dictionary<string, string> byLang; string value;
        return canonical != null && names.Value.TryGetValue(canonical, out byLang) && lang != null && byLang.TryGetValue(lang, out value) && !string.IsNullOrEmpty(value) ? value : canonical;
    }

    // Any language counts, as with the catalogue names.
    internal static bool HasNameContaining(string option, string query)
    {
        Dictionary<string, string> byLang;
        return option != null && names.Value.TryGetValue(option, out byLang) && byLang.Values.Any(value => value != null && value.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    internal static void SelfTest()
    {
        if (names.Value.Count == 0) throw new Exception("Game names missing");
        foreach (var entry in names.Value)
        {
            if (GetLocalizedName(entry.Key, "en") != entry.Key) throw new Exception("Game name en: " + entry.Key);
            foreach (var name in entry.Value)
                if (string.IsNullOrWhiteSpace(name.Value) || GetLocalizedName(entry.Key, name.Key) != name.Value || !HasNameContaining(entry.Key, name.Value)) throw new Exception("Game name " + name.Key + ": " + entry.Key);
        }
        if (GetLocalizedName("Unknown item", "ru") != "Unknown item") throw new Exception("Game name fallback");
    }
}
